/*
 * Validates a shared resources bundle and then each listed resource, requiring a version, a
 * non-empty item list and a path on each item checked.
 */
using FluentValidation;
using TelvoLia.SDK.DTO.SharedResources;

namespace TelvoLia.SDK.ApiGW.Validators
{
    public class ResourcesValidatior : AbstractValidator<ResourcesDTO>
    {
        public ResourcesValidatior()
        {
            RuleFor(_ => _.Version)
            .NotEmpty();

            RuleFor(_ => _.Items)
            .NotEmpty();

            // An empty list fails the NotEmpty rule above and leaves nothing for this per-item
            // check.
            When(t => t.Items != null, () =>
            {
                RuleForEach(_ => _.Items).SetValidator(new ResourceValidatior());
            });
        }
    }

    public class ResourceValidatior : AbstractValidator<ResourceDTO>
    {
        public ResourceValidatior()
        {
            RuleFor(_ => _.Path)
            .NotEmpty();
        }
    }
}
