/*
 * FluentValidation rules for TaskDTO: a task fails validation when its Summary is null.
 */
using FluentValidation;
using TelvoLia.SDK.DTO.Tasks;

namespace TelvoLia.SDK.ApiGW.Validators;

public class TaskValidator : AbstractValidator<TaskDTO>
{
	public TaskValidator()
	{
		RuleFor(@_ => @_.Summary)
			.NotNull();
	}
}
