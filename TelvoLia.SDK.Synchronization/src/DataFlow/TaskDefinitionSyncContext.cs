/*
 * Holds the state passed between task-definition sync steps. TaskDefinitionSyncContext subscribes
 * to SyncStateChanged on construction, scoped to the given sync context. When the sync reaches
 * Succeeded or Failed, it unsubscribes its handlers and sets its references to null, so its
 * properties are null from then on. UpdateContactManager handles DataModelLoadCompleted by
 * updating the loaded data model matching the event's model and view ids.
 */
using Serilog;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.Synchronization;

namespace TelvoLia.SDK.Synchronization.DataFlow;

public class TaskDefinitionsSyncContext
{
    public ISyncContext SyncContext { get; set; }
    public TelvoLia.SDK.DTO.Forms.FormDTO[] Forms { get; set; }
    public TelvoLia.SDK.DTO.Forms.DataModelMetaDTO[] DataModels { get; set; }
    public TelvoLia.SDK.DTO.Tasks.ModelDTO[] ContactManagers { get; set; }
}

public class TaskDefinitionSyncContext
{
    public TaskDefinitionSyncContext(ISyncContext syncContext, TaskDefinition taskDefinition, TaskDefinitionCustomProperty[] customProperties,
        TaskDefinitionFilterColumn[] filterColumns,
        MyTaskStatus[] taskStatuses)
    {
        this.SyncContext = syncContext;
        TaskDefinition = taskDefinition;
        CustomProperties = customProperties;
        FilterColumns = filterColumns;
        TaskStatuses = taskStatuses;
        // The subscription comes after every property is assigned, because the handler reads
        // SyncContext.
        this.SyncContext.EventBus.Subscribe<SyncStateChanged>(OnSyncStateChanged, SDK.DTO.SubscriptionLifetime.Scoped, syncContext);
    }

    private void OnSyncStateChanged(SyncStateChanged @event)
    {
        if (@event.State is SDK.DTO.SyncState.Succeeded or SDK.DTO.SyncState.Failed)
        {
            // Unsubscribing must happen before SyncContext is set to null, since the event bus is
            // reached through it.
            this.SyncContext.EventBus.Unsubscribe<SyncStateChanged>(OnSyncStateChanged);
            this.SyncContext.EventBus.Unsubscribe<DataModelLoadCompleted>(UpdateContactManager);
            this.SyncContext = null;
            TaskDefinition = null;
            CustomProperties = null;
            FilterColumns = null;
            TaskStatuses = null;
        }
    }

    public ISyncContext SyncContext { get; private set; }

    public TaskDefinition TaskDefinition { get; private set; }

    public TaskDefinitionCustomProperty[] CustomProperties { get; private set; }

    public TaskDefinitionFilterColumn[] FilterColumns { get; private set; }

    public MyTaskStatus[] TaskStatuses { get; private set; }


    public async Task UpdateContactManager(DataModelLoadCompleted @event)
    {
        // update ContactManager
        var dataModel = this.SyncContext.LoadedDataModels.Find(dm => dm.Model.ModelId == @event.ModelId && dm.Model.ViewId == @event.ViewId);

        // When no loaded model matches both ids, nothing is updated. Otherwise the match is
        // updated under the task definition id, formatted as a string.
        await dataModel.IfSomeAsync(async (dm) =>
        {
            await DataModels.UpdateDataModel(this.SyncContext, this.SyncContext.Logger, $"{this.TaskDefinition.TaskDefinitionId}", dm, false, false);
        });
    }
}

public class TaskSyncContext
{
    public TelvoLia.SDK.DTO.Tasks.TaskDTO TaskDTO { get; set; }
    public TaskDefinition TaskDefinition { get; set; }
}
