/*
 * Requires each task status to carry a non-empty title; TaskDefinitionValidator applies it to each
 * element.
 */
using FluentValidation;
using TelvoLia.SDK.DTO.Tasks;

namespace TelvoLia.SDK.ApiGW.Validators
{
    public class TaskStatusValidator : AbstractValidator<TaskStatusDTO>
    {
        public TaskStatusValidator()
        {
            RuleFor(_ => _.Title)
            .NotEmpty();
        }
    }
}
