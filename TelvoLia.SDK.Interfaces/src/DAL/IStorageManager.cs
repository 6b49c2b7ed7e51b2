/*
 * Declares a keyed registry of storages of type T, with ids passed as Some<String> and lookups or
 * additions returning Option<T> when nothing results.
 */
using LanguageExt;
using System;
using System.Collections.Generic;

namespace TelvoLia.SDK.Interfaces.DAL
{
    public interface IStorageManager<T>
    {
        IEnumerable<T> GetAllStorages();
        IEnumerable<string> GetAllStorageKeys();
        Option<T> GetStorage(Some<String> storageId);
        Option<T> AddStorage(Some<String> storageId);
        void RemoveStorage(Some<String> storageId);
        void RemoveAllStorages();
        void CloseAllStorages();
    }
}
