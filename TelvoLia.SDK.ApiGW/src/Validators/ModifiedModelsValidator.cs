/*
 * Validates lists of modified models, checking each item for a Label and a ModelVersion; a null
 * Items list passes.
 */
using FluentValidation;
using TelvoLia.SDK.DTO.DataModels;

namespace TelvoLia.SDK.ApiGW.Validators
{
    public class ModifiedModelsValidator : AbstractValidator<ModifiedModelsDTO>
    {
        public ModifiedModelsValidator()
        {
            RuleForEach(_ => _.Items)
                .SetValidator(new ModifiedModelValidator())
                .When(t => t.Items != null);
        }
    }

    public class ModifiedModelValidator : AbstractValidator<ModifiedModelDTO>
    {
        public ModifiedModelValidator()
        {
            RuleFor(_ => _.Label)
                .NotEmpty();
            RuleFor(_ => _.ViewVersion)
                .NotEmpty().When(t => t.ViewId.HasValue && t.ViewId.Value > 0);
            RuleFor(_ => _.ModelVersion)
                .NotEmpty();
        }
    }
}
