/*
 * Builds the settings-sync steps as delegates, each made by a factory that captures a logger, the
 * shared ISyncContext or a cancellation token. Their input and output types fit one chain:
 * GetSettingsFromApi fetches portal settings and user info, SetNewSyncVersion records the server's
 * sync version, TransformSeetingsDTOsToEntity turns the DTO pair into a SettingsSyncContext,
 * CheckAndUpdateLanguage reconciles the local language, and SaveSyncSettingsToDB replaces the
 * stored settings and custom links. The ISyncContext carries the state shared between steps: sync
 * version, sync type, settings service, API gateway, event bus and data access layer.
 */
using LanguageExt;
using Serilog;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Settings;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.Synchronization;

namespace TelvoLia.SDK.Synchronization.DataFlow;

public static class SyncSetting
{
    /// <summary>
    /// Stores the server's version before checking whether a full sync is needed, then passes the
    /// same tuple on. Only a Required value of exactly true switches the sync type to Full.
    /// Exceptions are logged and rethrown, so the chain stops at this step.
    /// </summary>
    public static Func<Tuple<PortalSettingsDTO, UserDTO>, Tuple<PortalSettingsDTO, UserDTO>>
        SetNewSyncVersion(ILogger logger, ISyncContext context) => (dtos) =>
    {
        try
        {
            context.SetNewSyncVersion(dtos.Item1.Sync.Version);
            logger.Information("SetNewSyncVersion successfully finished");

            if (dtos.Item1.Sync.Required == true && context.SyncType != SyncType.Full)
            {
                context.SyncType = SyncType.Full;
                logger.Information("SyncType is set to Full");
            }

            return dtos;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "An exception occured");
            throw;
        }
    };


    public static Func<Tuple<PortalSettingsDTO, UserDTO>, SettingsSyncContext>
        TransformSeetingsDTOsToEntity(ILogger logger) => (dtos) =>
    {
        try
        {
            // The current local time in ticks goes to the conversion as the timestamp for the new
            // settings entity.
            var transormedDtos =
                DTOTransformations.DTOsToSyncSettings(dtos.Item1, dtos.Item2, DateTimeOffset.Now.Ticks);
            logger.Information("TransformDTOsToEntity successfully finished");
            return transormedDtos;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "An exception occured");
            throw;
        }
    };

    /// <summary>
    /// Example with supported "en,de": local "de" and account "en" sets the account to "de" on the
    /// server and rebuilds the settings. Local "fr" instead becomes the account language if
    /// supported, otherwise the default. Matching is exact and case-sensitive. An empty list always
    /// takes the second path.
    /// </summary>
    public static Func<SettingsSyncContext, Task<SettingsSyncContext>> CheckAndUpdateLanguage(ISyncContext context, CancellationToken cancellationToken)
    {
        return async settingsContext =>
        {
            var accountLang = settingsContext.Settings.AccountLanguage;
            var defaultLang = settingsContext.Settings.DefaultLanguage;
            // RemoveEmptyEntries drops the blank entries produced by stray or trailing commas.
            var supportedLanguages = settingsContext.Settings.SupportedLanguages.Split([","],
                StringSplitOptions.RemoveEmptyEntries);

            var settings = await context.SettingsService.GetSettingsAsync();

            static bool checkSupportedLang(string[] langs, string langToCheck)
            {
                return langs.Any(lang => lang == langToCheck);
            }

            if (checkSupportedLang(supportedLanguages, settings.Language) == true)
            {
                if (settings.Language != accountLang)
                {
                    await context.ApiGW.SetUserLanguageAsync(context.Logger, settings.Language, cancellationToken);
                    settingsContext.Settings.AccountLanguage = settings.Language;
                    context.EventBus.Publish(new LanguageChanging(settings.Language));
                    // Portal settings and user info are fetched again after the language change so
                    // the rebuilt settings reflect it.
                    var newPortalSettings = await context.ApiGW.GetUserPortalSettingsAsync(context.Logger, context.CurrentSync.SyncVersion, cancellationToken);
                    var newUsersMe = await context.ApiGW.GetUserInfoAsync(context.Logger, cancellationToken);
                    // Only the Settings member of the rebuilt context replaces the current one;
                    // the custom links already in settingsContext are kept.
                    settingsContext.Settings = DTOTransformations.DTOsToSyncSettings(newPortalSettings, newUsersMe, DateTimeOffset.Now.Ticks).Settings;
                }
            }
            else
            {
                var updatedSettings = settings with { Language = checkSupportedLang(supportedLanguages, accountLang) ? accountLang : defaultLang };
                await context.SettingsService.UpdateSettings(updatedSettings);
                context.EventBus.Publish(new LanguageChanging(updatedSettings.Language));
            }

            return settingsContext;
        };
    }

    /// <summary>
    /// Each table is cleared before it is filled, so stored rows from earlier syncs do not remain
    /// beside the new ones.
    /// </summary>
    public static Func<SettingsSyncContext, Task<SyncSettings>>
        SaveSyncSettingsToDB(ILogger logger, ISyncContext context) => async (settingsContext) =>
    {
        await context.TryToCallAsync(logger, context.DAL.SyncSettings.DeleteAllAsync());

        var syncSettings = settingsContext.Settings;
        var id = await context.TryToCallAsync(logger, context.DAL.SyncSettings.InsertAsync(settingsContext.Settings));
        // The generated id is written onto the settings object that was inserted.
        syncSettings.Id = id;
        var settings = await context.SettingsService.GetSettingsAsync();
        // Only a value of false lets the server's autosave setting override the local one; a
        // user's own choice is left alone.
        if (settings.AutosaveIsSetByUser == false)
        {
            await context.SettingsService.UpdateSettings(settings with { Autosave = settingsContext.Settings.AutosaveResponses });
        }
        await context.TryToCallAsync(logger, context.DAL.CustomLinks.DeleteAllAsync());
        // Each insert is awaited in turn, so all links are stored before the translations are
        // replaced and the method returns.
        foreach (var link in settingsContext.CustomLinks)
            await context.DAL.CustomLinks.InsertAsync(link);
        await context.TryToCallAsync(logger, context.DAL.CustomLinksTranslations.DeleteAllAsync());
        await context.TryToCallAsync(logger,
            context.DAL.CustomLinksTranslations.InsertManyAsync(settingsContext.CustomLinksTranslations));

        logger.Information("Settings successfully saved to DB");

        return settingsContext.Settings;
    };

    /// <summary>
    /// Reads CurrentSync.SyncVersion as it stands before SetNewSyncVersion records the server's new
    /// version.
    /// </summary>
    public static Func<ISyncContext, Task<Tuple<PortalSettingsDTO, UserDTO>>> GetSettingsFromApi(ILogger logger,
        CancellationToken cancellationToken) => async (syncContext) =>
    {
        var portalSettings = await syncContext.ApiGW.GetUserPortalSettingsAsync(logger,
            syncContext.CurrentSync.SyncVersion, cancellationToken);
        var userSettings = await syncContext.ApiGW.GetUserInfoAsync(logger, cancellationToken);
        return new Tuple<PortalSettingsDTO, UserDTO>(portalSettings, userSettings);
    };
}
