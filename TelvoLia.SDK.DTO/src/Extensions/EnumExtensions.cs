using System;

namespace TelvoLia.SDK.DTO.Extensions
{
    /// <summary>
    /// The prefix and the full filename share one switch, so every key starts with its prefix and
    /// prefix matching finds all files of a context.
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// Returns a filename key according to the storage file key rules, 
        /// 1. For the RESPNSE context it returns {NAME}_{FRM}_{OFF}_{KEY}
        /// 2. For FORM context it returns {NAME}_{FRM}_{KEY}
        /// 3. For USER context it returns {NAME}_{KEY}
        /// There are rules for the values of {KEY} which depends on the type of response
        /// and if files should be downloaded if exists or uploaded if any.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="key"></param>
        /// <param name="formId"></param>
        /// <param name="responseOfflineId"></param>
        /// <returns></returns>
        public static string GetFilenameForFileStorage(this FileStorageContext context, string key, long formId, string responseOfflineId) =>
            context.GetPrefixForFileStorage(formId, responseOfflineId) + "_" + key;

        /// <summary>
        /// Returns a prefix for filename according to the storage file key rules, 
        /// 1. For the RESPNSE context it returns {NAME}_{FRM}_{OFF}_
        /// 2. For FORM context it returns {NAME}_{FRM}_
        /// 3. For USER context it returns {NAME}_
        /// </summary>
        /// <param name="context"></param>
        /// <param name="formId"></param>
        /// <param name="responseOfflineId"></param>
        /// <returns></returns>
        /// <exception cref="NotSupportedException"></exception>
        public static string GetPrefixForFileStorage(this FileStorageContext context, long formId, string responseOfflineId) =>
            context switch
            {
                FileStorageContext.USER => $"{context}_",
                FileStorageContext.FORM => $"{context}_{formId}_",
                FileStorageContext.RESPONSE => $"{context}_{formId}_{responseOfflineId}_",
                _ => throw new NotSupportedException($"Unsupported context type: {context}"),
            };
    }
}
