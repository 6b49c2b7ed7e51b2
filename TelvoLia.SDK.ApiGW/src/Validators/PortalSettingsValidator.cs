/*
 * Checks a portal settings payload with FluentValidation. Required sections must be present, and
 * fields inside a section are checked only when that section exists. A missing parent therefore
 * gives one failure rather than a null dereference while its children are evaluated.
 */
using FluentValidation;
using TelvoLia.SDK.DTO.Settings;

namespace TelvoLia.SDK.ApiGW.Validators
{
    public class PortalSettingsValidator : AbstractValidator<PortalSettingsDTO>
    {
        public PortalSettingsValidator()
        {
            RuleFor(_ => _.Languages)
            .NotNull();

            // This guard keeps the nested property access from throwing; with Languages null, only
            // the NotNull failure above is reported.
            When(t => t.Languages != null, () =>
            {
                RuleFor(_ => _.Languages.Account)
                .NotEmpty();
            });

            When(t => t.Languages != null, () =>
            {
                RuleFor(_ => _.Languages.DefaultLanguage)
                .NotEmpty();
            });

            When(t => t.Languages != null, () =>
            {
                RuleFor(_ => _.Languages.SupportedLanguages)
                .NotEmpty();
            });

            RuleFor(_ => _.GC)
            .NotNull();

            // NotEmpty is stricter than NotNull, because it also rejects empty or default values.
            RuleFor(_ => _.NativeAppColor)
            .NotEmpty();

            RuleFor(_ => _.Sync)
            .NotNull();

            When(t => t.Sync != null, () =>
            {
                RuleFor(_ => _.Sync.Version)
                .NotNull();
            });

            RuleFor(_ => _.Tabs)
            .NotNull();

            When(t => t.Tabs != null, () =>
            {
                RuleFor(_ => _.Tabs.Forms)
                .NotNull();
            });

            // Both levels are tested here: with Tabs present but Forms null, the Forms NotNull
            // rule fails and this Name rule is skipped.
            When(t => t.Tabs != null && t.Tabs.Forms != null, () =>
            {
                RuleFor(_ => _.Tabs.Forms.Name)
                .NotEmpty();
            });

            When(t => t.Tabs != null, () =>
            {
                RuleFor(_ => _.Tabs.Tasks)
                .NotNull();
            });

            When(t => t.Tabs != null && t.Tabs.Tasks != null, () =>
            {
                RuleFor(_ => _.Tabs.Tasks.Name)
                .NotEmpty();
            });
        }
    }
}
