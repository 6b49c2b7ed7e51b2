/*
 * FluentValidation rules for auth settings; the only check is that Type is not null.
 */
using FluentValidation;
using System;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Auth;

namespace TelvoLia.SDK.ApiGW.Validators
{
    public class AuthSettingsValidator : AbstractValidator<AuthSettingsDTO>
    {
        public AuthSettingsValidator()
        {
            RuleFor(_ => _.Type).NotNull();
        }
    }
}
