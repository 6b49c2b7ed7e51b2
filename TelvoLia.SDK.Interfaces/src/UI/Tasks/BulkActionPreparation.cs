namespace TelvoLia.SDK.Interfaces.UI.Tasks;

// returns None if action should be interrupted
public delegate Task<Option<T>> BulkActionPreparation<T>(IEnumerable<ITaskViewModel> tasks);
