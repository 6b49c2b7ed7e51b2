/*
 * Validates one form: it needs a positive Id, non-empty Title and Version, and non-null Settings.
 * Each resource and data model entry is also validated when those collections are present.
 */
using FluentValidation;
using TelvoLia.SDK.DTO.Forms;
using TelvoLia.SDK.DTO.SharedResources;

namespace TelvoLia.SDK.ApiGW.Validators
{
    public class FormValidator : AbstractValidator<FormDTO>
    {
        public FormValidator()
        {
            // NotEmpty already rejects 0, so GreaterThan(0) adds only the rejection of negative
            // ids.
            RuleFor(_ => _.Id).NotEmpty().GreaterThan(0);
            RuleFor(_ => _.Title)
                .NotEmpty();
            RuleFor(_ => _.Version)
                .NotEmpty();
            RuleFor(_ => _.Settings)
                .NotNull();

            // resources
            RuleForEach(_ => _.Resources)
                .SetValidator(new ResourceValidatior())
                .When(t => t.Resources != null);

            // models
            RuleForEach(_ => _.Models)
                .SetValidator(new DataModelMetaValidator())
                .When(t => t.Models != null);
        }
    }
}
