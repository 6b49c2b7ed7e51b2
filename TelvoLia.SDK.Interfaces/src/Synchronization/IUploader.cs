namespace TelvoLia.SDK.Interfaces.Synchronization
{
    public interface IUploader<TContext, TEntity> 
        where TContext : IUploadContext<TEntity>
    {
        /// <summary>
        /// How many items are currnetly waiting to be uploaded
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Cancel current upload operation that involves <paramref name="entity"/>
        /// </summary>
        /// <param name="entity"></param>
        void Cancel(TEntity entity);

        /// <summary>
        /// Cancel all upload operations
        /// </summary>
        void CancelAll();

        /// <summary>
        /// onUploaded receives the entity and whether the upload succeeded; the returned task
        /// carries the same result.
        /// </summary>
        Task<bool> Enqueue(TContext context, Action<TEntity, bool> onUploaded);

        /// <summary>
        /// If <paramref name="entity"/> is in queue to be uploaded or currently uploaded
        /// </summary>
        /// <param name="entity"></param>
        bool IsUploading(TEntity entity);
    }
}
