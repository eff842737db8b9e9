using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace LanriNia.RulesEngine.Persistence;

/// <summary>
/// File system-based implementation of IRuleSetCollectionStore.
/// Persists RuleSetCollections as JSON files in a directory.
/// </summary>
/// <typeparam name="TIn">The input type for rule evaluation.</typeparam>
/// <typeparam name="TOut">The output type of the rule results. Must be IComparable to support priority ordering.</typeparam>
public class FileSystemRuleSetCollectionStore<TIn, TOut> : IRuleSetCollectionStore<TIn, TOut>
    where TOut : IComparable<TOut>
{
    private readonly string _directoryPath;
    /// <summary>
    /// One lock object per collection id, kept for the lifetime of the store. Entries are never
    /// removed, even after a delete.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, object> _fileLocks = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="FileSystemRuleSetCollectionStore{TIn,TOut}"/> class.
    /// </summary>
    /// <param name="directoryPath">The directory path where rule set collection files will be stored.</param>
    public FileSystemRuleSetCollectionStore(string directoryPath)
    {
        _directoryPath = directoryPath ?? throw new ArgumentNullException(nameof(directoryPath));

        // Ensure directory exists
        if (!Directory.Exists(_directoryPath))
        {
            Directory.CreateDirectory(_directoryPath);
        }
    }

    /// <summary>
    /// Each collection lives in "&lt;id&gt;.json", so the id is the only key on disk and names are
    /// found by a full scan.
    /// </summary>
    private string GetFilePath(Guid id) => Path.Combine(_directoryPath, $"{id}.json");

    private object GetLockObject(Guid id) => _fileLocks.GetOrAdd(id, _ => new object());

    /// <inheritdoc/>
    public async Task<IEnumerable<RuleSetCollection<TIn, TOut>>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var collections = new List<RuleSetCollection<TIn, TOut>>();

        if (!Directory.Exists(_directoryPath))
        {
            return collections;
        }

        // The filter matches only ".json" files, so leftover ".tmp" files from interrupted writes
        // are not read.
        var files = Directory.GetFiles(_directoryPath, "*.json");

        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var json = await ReadFileAsync(file, cancellationToken);
                var collection = RuleSetCollectionJsonSerializer.Deserialize<TIn, TOut>(json);

                if (collection != null)
                {
                    collections.Add(collection);
                }
            }
            catch (JsonException)
            {
                // Skip non-JSON or malformed collection files
                continue;
            }
        }

        return collections;
    }

    /// <inheritdoc/>
    public async Task<RuleSetCollection<TIn, TOut>?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var filePath = GetFilePath(id);

        if (!File.Exists(filePath))
        {
            return null;
        }

        var json = await ReadFileAsync(filePath, cancellationToken);
        return RuleSetCollectionJsonSerializer.Deserialize<TIn, TOut>(json);
    }

    /// <inheritdoc/>
    public async Task<RuleSetCollection<TIn, TOut>?> GetByNameAsync(string name, CancellationToken cancellationToken = default)
    {
        // Loads and deserializes every file on each call. If two collections share a name ignoring
        // case, the first one in directory order wins.
        var all = await GetAllAsync(cancellationToken);
        return all.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <inheritdoc/>
    public async Task<RuleSetCollection<TIn, TOut>> SaveAsync(RuleSetCollection<TIn, TOut> collection, CancellationToken cancellationToken = default)
    {
        if (collection == null)
        {
            throw new ArgumentNullException(nameof(collection));
        }

        // Assign ID if not set
        if (collection.Id == Guid.Empty)
        {
            collection.Id = Guid.NewGuid();
        }

        var filePath = GetFilePath(collection.Id);
        var json = RuleSetCollectionJsonSerializer.Serialize(collection);

        // Use a lock to prevent concurrent writes to the same file
        await WriteFileAsync(filePath, json, collection.Id, cancellationToken);

        return collection;
    }

    /// <inheritdoc/>
    public Task<bool> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var filePath = GetFilePath(id);

        // This unlocked check is a fast path only. The check is repeated under the lock, because
        // another thread may delete the file in between.
        if (!File.Exists(filePath))
        {
            return Task.FromResult(false);
        }

        lock (GetLockObject(id))
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                return Task.FromResult(true);
            }
        }

        return Task.FromResult(false);
    }

    /// <inheritdoc/>
    public Task<bool> ExistsAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var filePath = GetFilePath(id);
        return Task.FromResult(File.Exists(filePath));
    }

    /// <inheritdoc/>
    public async Task<int> ImportFromStoreAsync(IRuleSetCollectionStore<TIn, TOut> sourceStore, bool overwrite = false, CancellationToken cancellationToken = default)
    {
        var collections = await sourceStore.GetAllAsync(cancellationToken);
        var count = 0;

        foreach (var collection in collections)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // With overwrite false, collections whose id already exists here are left untouched
            // and are not counted.
            if (!overwrite)
            {
                var exists = await ExistsAsync(collection.Id, cancellationToken);
                if (exists)
                {
                    continue;
                }
            }

            await SaveAsync(collection, cancellationToken);
            count++;
        }

        return count;
    }

    /// <inheritdoc/>
    public async Task<int> ExportToStoreAsync(IRuleSetCollectionStore<TIn, TOut> targetStore, bool overwrite = false, CancellationToken cancellationToken = default)
    {
        var collections = await GetAllAsync(cancellationToken);
        var count = 0;

        foreach (var collection in collections)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The returned count covers only collections actually saved to the target, not those
            // skipped as already present.
            if (!overwrite)
            {
                var exists = await targetStore.ExistsAsync(collection.Id, cancellationToken);
                if (exists)
                {
                    continue;
                }
            }

            await targetStore.SaveAsync(collection, cancellationToken);
            count++;
        }

        return count;
    }

    /// <summary>
    /// Asynchronously reads the full text of a collection file from the specified path, observing cancellation.
    /// </summary>
    /// <param name="path">The path to the file to be read. Cannot be null or empty.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the asynchronous operation.</param>
    /// <returns>A task that represents the asynchronous read operation. The task result contains the contents of the file as a
    /// string.</returns>
    private async Task<string> ReadFileAsync(string path, CancellationToken cancellationToken)
    {
        return await File.ReadAllTextAsync(path, cancellationToken);
    }

    /// <summary>
    /// Writes the specified content to the given file path in a thread-safe manner for the specified collection ID.
    /// </summary>
    /// <param name="path">The path of the file to write. The file will be created if it does not exist and replaced if it already exists.
    /// Cannot be null or empty.</param>
    /// <param name="content">The content to write to the file. Cannot be null.</param>
    /// <param name="id">The unique identifier of the rule set collection associated with the file. Used to coordinate concurrent write
    /// operations.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the asynchronous operation.</param>
    /// <returns>A task that represents the asynchronous write operation.</returns>
    private async Task WriteFileAsync(string path, string content, Guid id, CancellationToken cancellationToken)
    {
        // The lock is synchronous, so the write is blocking despite the async signature. A lock
        // statement cannot contain an await anyway.
        lock (GetLockObject(id))
        {
            // Write to temp file first, then move to final location
            var tempPath = path + ".tmp";
            File.WriteAllText(tempPath, content);

            // The move replaces the old file in one step, so readers never see the collection
            // as missing.
            File.Move(tempPath, path, overwrite: true);
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Gets the directory path used for storing files.
    /// </summary>
    public string DirectoryPath => _directoryPath;

    /// <summary>
    /// Clears all rule set collections from the directory.
    /// </summary>
    public void ClearAll()
    {
        // Only ".json" files are deleted. Stray ".tmp" files and the lock entries are kept.
        var files = Directory.GetFiles(_directoryPath, "*.json");
        foreach (var file in files)
        {
            File.Delete(file);
        }
    }
}
