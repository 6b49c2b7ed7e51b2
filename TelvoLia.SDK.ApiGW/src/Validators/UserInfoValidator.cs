using FluentValidation;
using TelvoLia.SDK.DTO.Settings;


namespace TelvoLia.SDK.ApiGW.Validators;

/// <summary>
/// Garantiza la consistencia del objeto <see cref="UserDTO"/>.
/// </summary>
public class UserInfoValidator : AbstractValidator<UserDTO>
{
	public UserInfoValidator()
	{
		// NotEmpty rejects null, empty and whitespace-only values for all three fields.
		this.RuleFor(@_ => @_.Email)
			.NotEmpty();
		this.RuleFor(@_ => @_.Lang)
			.NotEmpty();
		this.RuleFor(@_ => @_.Login)
			.NotEmpty();
	}
}
