/*
 * Validates task definitions in two layers. The collection wrapper hands each definition to
 * TaskDefinitionValidator, which checks that definition's own fields and then applies the custom
 * property and status validators to its nested lists.
 */
using FluentValidation;
using TelvoLia.SDK.DTO.Tasks;

namespace TelvoLia.SDK.ApiGW.Validators
{
    public class TaskDefinitionsValidator : AbstractValidator<TaskDefinitionsDTO>
    {
        public TaskDefinitionsValidator()
        {
            When(t => t.TaskDefinitions != null, () =>
            {
                RuleForEach(_ => _.TaskDefinitions).SetValidator(new TaskDefinitionValidator());
            });
        }
    }

    public class TaskDefinitionValidator : AbstractValidator<TaskDefinitionDTO>
    {
        public TaskDefinitionValidator()
        {
            RuleFor(_ => _.Title)
            .NotEmpty();

            RuleFor(_ => _.ResponsiblePartiesPermissions)
            .NotNull();


            // CustomProperties is optional: null or empty passes, and only the entries present are
            // checked.
            When(t => t.CustomProperties != null, () =>
            {
                RuleForEach(_ => _.CustomProperties).SetValidator(new TaskDefinitionCustomPropertyValidator());
            });

            RuleFor(_ => _.ContactManager)
            .NotNull();

            // Unlike custom properties, at least one status is required, so null or empty fails
            // here.
            RuleFor(_ => _.Statuses)
            .NotEmpty();

            When(t => t.Statuses != null, () =>
            {
                RuleForEach(_ => _.Statuses).SetValidator(new TaskStatusValidator());
            });
        }
    }
}
