/*
 * Requires a Modified forms collection and, when it is present, applies the per-form rules to its
 * items through FormsValidator.
 */
using FluentValidation;
using TelvoLia.SDK.DTO.Forms;

namespace TelvoLia.SDK.ApiGW.Validators
{
    public class FormsModifiedValidator : AbstractValidator<FormsModifiedDTO>
    {
        public FormsModifiedValidator()
        {
            RuleFor(_ => _.Modified).NotNull();
            RuleFor(_ => _.Modified)
                .SetValidator(new FormsValidator())
                .When(t => t.Modified != null);
        }
    }
}
