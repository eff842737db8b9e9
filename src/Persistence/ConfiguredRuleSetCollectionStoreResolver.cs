/*
 * Hands out rule set collection stores and history stores for each pair of input and output types,
 * backed by a Polecat or Marten document store chosen from the resolved options. Each kind of
 * store is built once per type pair and cached, and all of them share the one document store of
 * the chosen provider. That document store is created only when a store factory first needs it,
 * and disposing the resolver disposes only document stores that were actually created.
 */
using System.Collections.Concurrent;
using Marten;

namespace LanriNia.RulesEngine.Persistence;

public sealed class ConfiguredRuleSetCollectionStoreResolver : IRuleSetCollectionStoreResolver, IDisposable, IAsyncDisposable
{
    private readonly ResolvedRulesPersistenceOptions _options;
    private readonly Lazy<IDocumentStore> _martenDocumentStore;
    private readonly Lazy<Polecat.IDocumentStore> _polecatDocumentStore;
    /// <summary>
    /// Keyed by the type pair, so GetStore&lt;A, B&gt; and GetStore&lt;B, A&gt; get separate
    /// instances; the value is typed as object because the generic types differ per key.
    /// </summary>
    private readonly ConcurrentDictionary<(Type TIn, Type TOut), object> _stores = new();
    private readonly ConcurrentDictionary<(Type TIn, Type TOut), object> _historyStores = new();

    public ConfiguredRuleSetCollectionStoreResolver(ResolvedRulesPersistenceOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // ExecutionAndPublication builds at most one document store per provider even when several
        // threads ask at once; a factory exception, such as the empty Polecat connection string,
        // is cached and rethrown on every later access.
        _martenDocumentStore = new Lazy<IDocumentStore>(CreateMartenStore, LazyThreadSafetyMode.ExecutionAndPublication);
        _polecatDocumentStore = new Lazy<Polecat.IDocumentStore>(
            CreatePolecatStore,
            LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public IRuleSetCollectionStore<TIn, TOut> GetStore<TIn, TOut>()
        where TOut : IComparable<TOut>
    {
        // The cast holds because the value under a key was made by CreateStore with the same two
        // type arguments; under a race the factory may run twice, but only one result is kept.
        return (IRuleSetCollectionStore<TIn, TOut>)_stores.GetOrAdd(
            (typeof(TIn), typeof(TOut)),
            _ => CreateStore<TIn, TOut>());
    }

    public IRuleSetCollectionHistoryStore<TIn, TOut> GetHistoryStore<TIn, TOut>()
        where TOut : IComparable<TOut>
    {
        return (IRuleSetCollectionHistoryStore<TIn, TOut>)_historyStores.GetOrAdd(
            (typeof(TIn), typeof(TOut)),
            _ => CreateHistoryStore<TIn, TOut>());
    }

    public void Dispose()
    {
        // Checking IsValueCreated avoids building a document store, and for Polecat running the
        // connection string check, just to dispose it.
        if (_martenDocumentStore.IsValueCreated)
        {
            _martenDocumentStore.Value.Dispose();
        }

        if (_polecatDocumentStore.IsValueCreated)
        {
            _polecatDocumentStore.Value.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_martenDocumentStore.IsValueCreated)
        {
            await _martenDocumentStore.Value.DisposeAsync();
        }

        if (_polecatDocumentStore.IsValueCreated)
        {
            await _polecatDocumentStore.Value.DisposeAsync();
        }
    }

    private IRuleSetCollectionStore<TIn, TOut> CreateStore<TIn, TOut>()
        where TOut : IComparable<TOut>
    {
        // Any provider value other than Polecat, including ones not listed here, falls through to
        // Marten.
        return _options.Provider switch
        {
            RulesPersistenceProvider.Polecat => new PolecatRuleSetCollectionStore<TIn, TOut>(_polecatDocumentStore.Value),
            _ => new MartenRuleSetCollectionStore<TIn, TOut>(_martenDocumentStore.Value)
        };
    }

    private IRuleSetCollectionHistoryStore<TIn, TOut> CreateHistoryStore<TIn, TOut>()
        where TOut : IComparable<TOut>
    {
        return _options.Provider switch
        {
            RulesPersistenceProvider.Polecat => new PolecatRuleSetCollectionHistoryStore<TIn, TOut>(_polecatDocumentStore.Value),
            _ => new MartenRuleSetCollectionHistoryStore<TIn, TOut>(_martenDocumentStore.Value)
        };
    }

    private IDocumentStore CreateMartenStore()
    {
        return DocumentStore.For(options =>
        {
            options.Connection(_options.MartenConnectionString);
            options.UseSystemTextJsonForSerialization();
            options.AutoCreateSchemaObjects = JasperFx.AutoCreate.CreateOrUpdate;
            options.DisableNpgsqlLogging = true;
        });
    }

    private Polecat.IDocumentStore CreatePolecatStore()
    {
        if (string.IsNullOrWhiteSpace(_options.PolecatConnectionString))
        {
            throw new InvalidOperationException(
                "Polecat persistence was selected, but the resolved Polecat connection string is empty.");
        }

        return Polecat.DocumentStore.For(options =>
        {
            options.ConnectionString = _options.PolecatConnectionString;
            options.UseNativeJsonType = _options.PolecatUseNativeJsonType;
            options.AutoCreateSchemaObjects = JasperFx.AutoCreate.CreateOrUpdate;
        });
    }
}
