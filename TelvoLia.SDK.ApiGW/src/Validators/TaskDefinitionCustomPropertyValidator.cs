/*
 * Requires a title on a task definition custom property; TaskDefinitionValidator applies it to
 * each element.
 */
using FluentValidation;
using TelvoLia.SDK.DTO.Tasks;

namespace TelvoLia.SDK.ApiGW.Validators
{
    public class TaskDefinitionCustomPropertyValidator : AbstractValidator<TaskDefinitionCustomPropertyDTO>
    {
        public TaskDefinitionCustomPropertyValidator()
        {
            RuleFor(_ => _.Title)
            .NotEmpty();
        }
    }
}
