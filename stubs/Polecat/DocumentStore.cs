// Stand-in for the Polecat package and SQL Server, which can't be had here: documents are kept
// in process, one database per connection string, stored as JSON and read back as copies.
using System.Collections.Concurrent;
using System.Text.Json;

namespace Polecat;

public class StoreOptions
{
    public string ConnectionString { get; set; } = string.Empty;
    public bool UseNativeJsonType { get; set; }
    public JasperFx.AutoCreate AutoCreateSchemaObjects { get; set; }
}

public interface IDocumentStore : IDisposable, IAsyncDisposable
{
    IQuerySession QuerySession();
    IDocumentSession LightweightSession();
}

public interface IQuerySession : IAsyncDisposable
{
    IQueryable<T> Query<T>();
    Task<T?> LoadAsync<T>(Guid id, CancellationToken token = default);
}

public interface IDocumentSession : IQuerySession
{
    void Store<T>(T document);
    void Delete<T>(Guid id);
    Task SaveChangesAsync(CancellationToken token = default);
}

public sealed class DocumentStore : IDocumentStore
{
    // One "database" per connection string: (document type, id) -> JSON.
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<(Type, Guid), string>> Databases = new();

    private readonly ConcurrentDictionary<(Type, Guid), string> _documents;

    /// <summary>
    /// Only ConnectionString is read here. UseNativeJsonType and AutoCreateSchemaObjects have no
    /// effect, while the real Polecat store applies them to its SQL Server schema.
    /// </summary>
    private DocumentStore(StoreOptions options)
    {
        _documents = Databases.GetOrAdd(options.ConnectionString, _ => new());
    }

    public static DocumentStore For(Action<StoreOptions> configure)
    {
        var options = new StoreOptions();
        configure(options);
        return new DocumentStore(options);
    }

    public IQuerySession QuerySession() => new Session(_documents);

    public IDocumentSession LightweightSession() => new Session(_documents);

    public void Dispose()
    {
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private sealed class Session(ConcurrentDictionary<(Type, Guid), string> documents) : IDocumentSession
    {
        private readonly List<Action> _pending = new();

        public IQueryable<T> Query<T>() => documents
            .Where(pair => pair.Key.Item1 == typeof(T))
            .Select(pair => JsonSerializer.Deserialize<T>(pair.Value)!)
            .ToList()
            .AsQueryable();

        public Task<T?> LoadAsync<T>(Guid id, CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();
            return Task.FromResult(documents.TryGetValue((typeof(T), id), out var json)
                ? JsonSerializer.Deserialize<T>(json)
                : default);
        }

        public void Store<T>(T document)
        {
            var id = (Guid)typeof(T).GetProperty("Id")!.GetValue(document)!;
            var json = JsonSerializer.Serialize(document);
            _pending.Add(() => documents[(typeof(T), id)] = json);
        }

        public void Delete<T>(Guid id) => _pending.Add(() => documents.TryRemove((typeof(T), id), out _));

        public Task SaveChangesAsync(CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();
            lock (documents)
            {
                _pending.ForEach(change => change());
            }

            _pending.Clear();
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
