/*
 * Keeps one BinaryStorageFileManager per storage id in a thread-safe dictionary, all created under
 * the same root with the shared logger and data protection. The constructor registers the storages
 * already found under the root. AddStorage returns the manager registered for an id or creates
 * one. RemoveStorage takes a manager out of the dictionary, closes it and deletes its file, while
 * CloseAllStorages only closes managers and leaves them registered.
 */
using System.Collections.Concurrent;

using LanguageExt;

using Serilog;

using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces.DAL;

using static LanguageExt.Prelude;

namespace TelvoLia.SDK.DAL.FileManager;

public class StorageManager : IStorageManager<IFileManager>
{
    #region Fields

    private readonly string _storageRoot;
    private readonly ILogger _logger;
    private readonly ProtectData _protectData;

    /// <summary>
    /// Keyed by storage id; adds and removals go through GetOrAdd, TryAdd and TryRemove.
    /// </summary>
    private readonly ConcurrentDictionary<string, IFileManager> _storages = new ConcurrentDictionary<string, IFileManager>();

    #endregion Fields

    #region Constructors

    public StorageManager(FormsStorageRoot storageRoot, ILogger logger, ProtectData protectData)
    {
        _storageRoot = storageRoot.Value;
        _logger = logger;
        _protectData = protectData;

        // Runs before any AddStorage call, so AddStorage for an id that was already loaded returns
        // that manager instead of creating a new one.
        LoadExistingStorages();
    }

    #endregion Constructors

    #region Public Methods

    public Option<IFileManager> AddStorage(Some<string> storageId)
    {
        try
        {
            return
                Some(_storages.GetOrAdd((string)storageId,
                    key =>
                        new BinaryStorageFileManager(_storageRoot, $"{storageId}", _logger,
                                                     _protectData)
                    ));
        }
        catch (Exception ex)
        {
            // Exceptions raised while getting or creating the manager are logged and give None
            // instead of propagating.
            _logger.Fatal(ex, $"An error occured when trying to add new storage: {ex.Message}");

            return None;
        }
    }

    /// <summary>
    /// Managers stay in the dictionary after closing, so GetStorage still returns them in their
    /// closed state.
    /// </summary>
    public void CloseAllStorages() => _storages.Iter(_ => _.Value.CloseStorage());

    /// <summary>
    /// Both getters return array snapshots, so later adds or removals do not change a result
    /// already handed out.
    /// </summary>
    public IEnumerable<string> GetAllStorageKeys() => _storages.Keys.ToArray();

    public IEnumerable<IFileManager> GetAllStorages() => _storages.Values.ToArray();

    public Option<IFileManager> GetStorage(Some<string> storageId) => _storages.TryGetValue((string)storageId, out var manager) ? Some(manager) : None;

    /// <summary>
    /// Iterates over a copied key array, so RemoveStorage can take entries out of the dictionary
    /// during the loop.
    /// </summary>
    public void RemoveAllStorages() => _storages.Keys.ToArray().Iter(storageId => RemoveStorage(storageId));

    public void RemoveStorage(Some<string> storageId) => GetStorage(storageId).IfSome(storage =>
                                                             {
                                                                 // Only the caller whose TryRemove succeeds closes
                                                                 // and deletes, so two concurrent removals of one id
                                                                 // do not both act. Closing comes first because
                                                                 // DeleteStorage leaves an open storage's file in
                                                                 // place.
                                                                 if (_storages.TryRemove((string)storageId, out var f))
                                                                 {
                                                                     storage.CloseStorage();
                                                                     storage.DeleteStorage();
                                                                 }
                                                             });

    #endregion Public Methods

    #region Private Methods

    /// <summary>
    /// Each directory directly under the root whose name matches *.dat is registered under its name
    /// without extension, so abc.dat becomes abc. Its manager is built from the path with .dat
    /// removed, and TryAdd keeps the first manager for a key.
    /// </summary>
    private void LoadExistingStorages() => Directory.GetDirectories(_storageRoot, "*.dat").Map(file => new
                                                                                                      KeyValuePair
                                                                                                      <string,
                                                                                                          IFileManager
                                                                                                      >(
                                                                                                          Path
                                                                                                              .GetFileNameWithoutExtension
                                                                                                              (file),
                                                                                                          new
                                                                                                              BinaryStorageFileManager
                                                                                                              (
                                                                                                               _storageRoot,
                                                                                                               file.Replace(
                                                                                                                   ".dat",
                                                                                                                   string
                                                                                                                       .Empty),
                                                                                                               _logger,
                                                                                                               _protectData))).Iter(pair => _storages.TryAdd(pair.Key, pair.Value));

    #endregion Private Methods
}
