/*
 * Requires a data model's Label to be non-null, non-empty and not whitespace.
 */
using FluentValidation;
using TelvoLia.SDK.DTO.Forms;

namespace TelvoLia.SDK.ApiGW.Validators
{
    public class DataModelMetaValidator : AbstractValidator<DataModelMetaDTO>
    {
        public DataModelMetaValidator()
        {
            RuleFor(_ => _.Label)
                .NotEmpty();
        }
    }
}
