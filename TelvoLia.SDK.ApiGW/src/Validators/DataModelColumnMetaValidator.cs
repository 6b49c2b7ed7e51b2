/*
 * Validates lists of data model columns: each item needs a Name that is not null, empty or
 * whitespace. The per-item rules run only when Items exists, so a null list passes.
 */
using FluentValidation;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Forms;

namespace TelvoLia.SDK.ApiGW.Validators
{
    public class DataModelColumnMetaValidator : AbstractValidator<DataModelColumnMetaDTO>
    {
        public DataModelColumnMetaValidator()
        {
            RuleFor(_ => _.Name)
                .NotEmpty();
        }
    }

    public class DataModelColumnsValidator : AbstractValidator<DataModelColumnsDTO>
    {
        public DataModelColumnsValidator()
        {
            RuleForEach(_ => _.Items)
                .SetValidator(new DataModelColumnMetaValidator())
                .When(t => t.Items != null);
        }
    }
}
