/*
 * Tracks one form's sync progress and publishes its completion. DataModels holds the data models
 * still awaited. A matching DataModelSyncContext event is stored via DataModels.UpdateDataModel
 * and removed, and emptying the dictionary sets DataModelsLoaded. Shared resources are copied into
 * the form's file storage before SharedResourcesLoaded is set, while ResourcesLoaded has a public
 * setter and is not set here. Both internal paths then call CheckAndNotifyFormStatus, and a sync
 * stage change unsubscribes all three handlers.
 */
using LanguageExt;
using Serilog;
using System.Collections.Concurrent;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Synchronization;
using static LanguageExt.Prelude;
using TelvoLia.SDK.DTO.Entities.SharedResources;

namespace TelvoLia.SDK.Synchronization.DataFlow;

public class FormSyncContext
{
    public ISyncContext SyncContext { get; set; }
    public ILogger Logger { get; set; }

    public Form Form { get; set; }

    public long Id
    {
        get => Form.FormId;
    }
    
    public string Version 
    { 
        get => (Form.Version);
    }
    public FormResource[] Resources { get; set; }

    public FormResponse[] Responses { get; set; }

    public FormAttachment[] Attachments { get; set; }

    public ConcurrentDictionary<FormDataModel, FormDataModel> DataModels { get; set; }

    public required IEnumerable<IDataModelSyncContext> LoadedModels { get; set; }

    public bool SharedResourcesLoaded { get; private set; } = false;
    public bool ResourcesLoaded { get; set; } = false;

    public bool DataModelsLoaded { get; private set; } = false;

    public IFileManager FileManager { get; set; }

    public bool IsANewVersionOfExisting { get; set; } = false;

    public void NotifyFormDataModelsLoaded()
    {
        DataModelsLoaded = true;
        SyncContext.EventBus.Publish(new FormDataModelsLoaded(Id, Version));
        CheckAndNotifyFormStatus();
    }

    /// <summary>
    /// Removes all three handlers on the first stage change of any kind.
    /// </summary>
    public void OnSyncStateChanged(SyncStageChanged @event)
    {
        SyncContext.EventBus.Unsubscribe<SyncStageChanged>(OnSyncStateChanged);

        SyncContext.EventBus.Unsubscribe<DataModelSyncContext>(OnDataModelLoaded);
        SyncContext.EventBus.Unsubscribe<SharedResourcesLoaded>(OnSharedResourcesLoaded);
    }
    
    public async Task OnDataModelLoaded(DataModelSyncContext @event)
    {
        // A key with a view needs an equal ViewId and ModelId. A key without one needs an equal
        // ModelId and an event ViewId of 0 or less, so key (7, None) takes event (7, 0) but not
        // (7, 3).
        await DataModels.Find(dmMeta => dmMeta.Key.ViewId.Match(viewId => @event.Model.ViewId == viewId && @event.Model.ModelId == dmMeta.Key.ModelId,
                                                                () => @event.Model.ViewId <= 0 && @event.Model.ModelId == dmMeta.Key.ModelId))
                            .IfSomeAsync(async dmMeta =>
                            {
                                // Copying from existing storage is allowed only when this form is
                                // a new version of an existing one and the event permits it.
                                await TelvoLia.SDK.Synchronization.DataFlow.DataModels.UpdateDataModel(SyncContext, Logger, $"{Id}_{Version}", @event, IsANewVersionOfExisting && @event.MayBeCopiedFromStorage, false);

                                DataModels.TryRemove(dmMeta.Key, out var extractedDM);

                                // Checked after the removal, so the event that takes out the last
                                // pending model triggers the notification; an unmatched event does
                                // nothing.
                                if (DataModels.IsEmpty)
                                {
                                    NotifyFormDataModelsLoaded();
                                }
                            });
    }

    /// <summary>
    /// Async void, so exceptions from the storage update are caught and logged here. The flag is
    /// set only after the copy completes, so a failed copy leaves the form incomplete.
    /// </summary>
    public async void OnSharedResourcesLoaded(SharedResourcesLoaded @event)
    {
        try
        {
            await UpdateSharedResourcesInFormStorage();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Copying shared resources failed for form {FormId}", Id);
            return;
        }

        SharedResourcesLoaded = true;

        CheckAndNotifyFormStatus();
    }

    private async Task UpdateSharedResourcesInFormStorage()
    {
        // Nothing is copied when the form has a newer version; otherwise the copy goes ahead only
        // for a SkipResources sync or an Incomplete form.
        if (Form.NewVersionAvailable) return;
        if (SyncContext.SyncType != DTO.SyncType.SkipResources && Form.Status != FormStatus.Incomplete) return;

        // only add/update files that are already in the db 
        bool isNewVersion(SharedResource resource) => resource.Version == SyncContext.NewSharedResourcesSyncVersion;

        // Each resource of the new shared-resources version is read from the sync's file manager
        // and written to this form's file manager at the same version and path; files that read as
        // none are skipped.
        var sharedResources = await SyncContext.DAL.SharedResources.GetManyAsync(isNewVersion);
        var cancellationToken = new CancellationTokenSource().Token;

        foreach (var resource in sharedResources)
        {
            var data = await SyncContext.FileManager.GetFileAsByteArray(resource.Version, resource.LocalPath, cancellationToken);

            await data.IfSomeAsync(async data => 
                await FileManager.AddOrUpdateFile(resource.Version, resource.LocalPath, data, string.Empty, cancellationToken));
        }
    }

    public Unit CheckAndNotifyFormStatus()
    {
        Logger.Verbose($"DEBUG !!!!! Form id: {Id} => Status: {Form.Status:g}; Shared: {SharedResourcesLoaded}; Resources: {ResourcesLoaded}; DMs: {DataModelsLoaded}");
        // Complete forms publish FormLoadCompleted right away. Incomplete forms publish the
        // internal event only once all three load flags are set. Any other status publishes
        // nothing and returns Unit.Default.
        return Form.Status switch
        {
            FormStatus.Complete => SyncContext.EventBus.Publish(new FormLoadCompleted(Id, Version)),
            FormStatus.Incomplete when SharedResourcesLoaded && ResourcesLoaded && DataModelsLoaded => SyncContext.EventBus.Publish(new FormLoadCompletedInternal(Id, Version)),
            _ => Unit.Default
        };
    }
}
