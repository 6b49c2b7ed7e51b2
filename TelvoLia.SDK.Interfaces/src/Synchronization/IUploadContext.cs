namespace TelvoLia.SDK.Interfaces.Synchronization
{
    /// <summary>
    /// Key tells contexts apart; only one of the three callbacks is expected to be invoked per
    /// upload.
    /// </summary>
    public interface IUploadContext<TEntity>
    {
        /// <summary>
        /// Unique identifier for any context
        /// </summary>
        string Key { get; }

        /// <summary>
        /// Entity being uploaded in the context
        /// </summary>
        TEntity Entity { get; }

        /// <summary>
        /// Cancellation for entire context's operation
        /// </summary>
        CancellationTokenSource CancellationTokenSource { get; }

        /// <summary>
        /// Delegate being invoked upon successful upload in context
        /// </summary>
        Action<TEntity> OnUploadSuccess { get; }

        /// <summary>
        /// Delegate being invoked upon unsucessfull upload in context
        /// </summary>
        Action OnUploadFailed { get; }

        /// <summary>
        /// Delegate being invoked upon cancellation upload in context
        /// </summary>
        Action OnUploadCancelled { get; }

        /// <summary>
        /// Cancels all async operations underlying context
        /// </summary>
        void Cancel();
    }
}
