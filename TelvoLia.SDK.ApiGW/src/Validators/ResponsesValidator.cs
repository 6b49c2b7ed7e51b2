/*
 * Validates a batch of form responses item by item; the batch itself has no rules, so a null or
 * empty Items list passes.
 */
using FluentValidation;
using TelvoLia.SDK.DTO.Forms;

namespace TelvoLia.SDK.ApiGW.Validators
{
    public class ResponsesValidator : AbstractValidator<ResponsesDTO>
    {
        public ResponsesValidator()
        {
            When(t => t.Items != null, () =>
            {
                RuleForEach(_ => _.Items).SetValidator(new ResponseValidator());
            });
        }
    }

    public class ResponseValidator : AbstractValidator<ResponseDTO>
    {
        public ResponseValidator()
        {
            // Trace only needs to exist, while Label and OfflineId also fail when empty.
            RuleFor(_ => _.Trace)
            .NotNull();


            RuleFor(_ => _.Label)
            .NotEmpty();

            RuleFor(_ => _.OfflineId)
            .NotEmpty();
        }
    }
}
