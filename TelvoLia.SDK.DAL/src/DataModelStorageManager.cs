/*
 * Keeps one open SQLite connection per storage id in a concurrent map, each over the file
 * "<id>.db" under the storage root. The constructor opens every .db file already in the root, and
 * AddStorage opens further ones on demand. Each connection is opened with the optional password
 * and then gets both formatting functions bound. RemoveStorage closes, disposes and deletes the
 * file, while CloseAllStorages only closes connections and keeps the files.
 */
using System.Collections.Concurrent;
using System.Data;
using LanguageExt;
using LanguageExt.SomeHelp;
using LanguageExt.UnsafeValueAccess;
using System.Data.SQLite;
using TelvoLia.SDK.DAL.SQLBindedFunctions;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.DAL;

namespace TelvoLia.SDK.DAL;

public class DataModelStorageManager : IStorageManager<IDbConnection>
{
    private readonly string _storageRoot;
    private readonly Option<string> _cryptoKey;

    private readonly ConcurrentDictionary<string, IDbConnection> _storages = new();

    public DataModelStorageManager(Some<string> storageRoot, Option<string> cryptoKey)
    {
        _storageRoot = storageRoot;
        _cryptoKey = cryptoKey;

        // Directory.GetFiles throws if the root folder does not exist, so construction then fails.
        LoadExistingStorages();
    }

    public Option<IDbConnection> AddStorage(Some<string> storageId)
    {
        try
        {
            // An id already present returns its existing connection; any exception while opening,
            // such as a bad path or key, becomes None.
            return Option<IDbConnection>.Some(_storages.GetOrAdd(storageId, key => GetDbConnection(storageId)));
        }
        catch (Exception)
        {
            return Option<IDbConnection>.None;
        }
    }

    private SQLiteConnection GetDbConnection(Some<string> storageId)
    {
        var cryptoKey = _cryptoKey.Match(c => $"Password={c}", () => string.Empty);

        // Example: root "data", id "a" and key "k" give "Data Source=data\a.db;Password=k".
        var connectionString = $"Data Source={_storageRoot}\\{storageId}.db;{cryptoKey}";
        var connection = new SQLiteConnection(connectionString);
        connection.Open();
        
        connection.BindFunction(new WaFormatDecimalSQLiteFunction());
        connection.BindFunction(new WaFormatValueSQLiteFunction());
        
        return connection;
    }

    public IEnumerable<IDbConnection> GetAllStorages() => _storages.Values.ToArray();

    public Option<IDbConnection> GetStorage(Some<string> storageId)
    {
        return _storages.TryGetValue(storageId, out var storage) ? Option<IDbConnection>.Some(storage) : Option<IDbConnection>.None;
    }

    public void RemoveAllStorages() => _storages.Keys.ToArray().Iter(storageId => RemoveStorage(storageId));

    public void RemoveStorage(Some<string> storageId)
    {
        GetStorage(storageId).IfSome(storage =>
        {
            // Only the caller whose TryRemove succeeds closes and deletes, and the file is deleted
            // after Dispose so it is no longer held open.
            if (_storages.TryRemove(storageId, out _))
            {
                storage.Close();
                storage.Dispose();

                File.Delete($"{_storageRoot}\\{storageId}.db");
            }
        });
    }

    private void LoadExistingStorages()
    {
        // Keys are file names without extension, the same naming AddStorage uses, so "a.db" maps
        // to id "a".
        Directory.GetFiles(_storageRoot, "*.db")
            .Map(file => new KeyValuePair<string, IDbConnection>(Path.GetFileNameWithoutExtension(file),
                GetDbConnection(Path.GetFileNameWithoutExtension(file))))
            .Iter(pair => _storages.TryAdd(pair.Key, pair.Value));
    }

    public IEnumerable<string> GetAllStorageKeys() => _storages.Keys.ToArray();

    public void CloseAllStorages()
    {
        var storages = _storages.Values.ToArray();
        // The map is emptied before closing, so lookups no longer return the closing connections.
        _storages.Clear();
        storages.Iter(storage => storage.Close());
    }
}
