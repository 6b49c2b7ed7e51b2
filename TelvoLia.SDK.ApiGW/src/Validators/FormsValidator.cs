/*
 * Applies the single-form rules to every item of a forms list; a null Items list passes with no
 * errors.
 */
using FluentValidation;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Forms;

namespace TelvoLia.SDK.ApiGW.Validators
{
    public class FormsValidator : AbstractValidator<FormsDTO>
    {
        public FormsValidator()
        {
            RuleForEach(_ => _.Items)
                .SetValidator(new FormValidator())
                .When(t => t.Items != null);
        }
    }
}
