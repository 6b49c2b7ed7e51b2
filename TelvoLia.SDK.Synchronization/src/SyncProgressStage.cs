/*
 * Lists the stages a sync run can report progress for.
 */
namespace TelvoLia.SDK.Synchronization;

public enum SyncProgressStage
{
    Upload,
    Settings,
    DataCleaning,
    TaskDefinitions,
    Tasks,
    SharedResources,
    DataModels,
    ContactManagers,
    Forms
}
