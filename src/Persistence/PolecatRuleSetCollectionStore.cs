/*
 * Stores the current version of each rule collection as one Polecat document holding its name, the
 * type names of TIn and TOut, and the collection serialized to JSON. Reads, existence checks and
 * deletes only see documents whose type names match this store's TIn and TOut, so stores for other
 * type pairs sharing the document table do not see each other's collections. Each method opens its
 * own session: query sessions for reads and lightweight sessions for writes. Payloads that
 * deserialize to null are skipped in lists and returned as null from single lookups.
 */
using Polecat;
using Polecat.Linq;

namespace LanriNia.RulesEngine.Persistence;

/// <summary>
/// <see cref="IRuleSetCollectionStore{TIn, TOut}"/> implementation backed by
/// <see cref="PersistedRuleSetCollectionDocument"/>.
/// </summary>
public class PolecatRuleSetCollectionStore<TIn, TOut> : IRuleSetCollectionStore<TIn, TOut>
    where TOut : IComparable<TOut>
{
    private readonly IDocumentStore _documentStore;

    public PolecatRuleSetCollectionStore(IDocumentStore documentStore)
    {
        _documentStore = documentStore ?? throw new ArgumentNullException(nameof(documentStore));
    }

    public async Task<IEnumerable<RuleSetCollection<TIn, TOut>>> GetAllAsync(
        CancellationToken cancellationToken = default)
    {
        string inputTypeName = RuleSetCollectionTypeName.For(typeof(TIn));
        string outputTypeName = RuleSetCollectionTypeName.For(typeof(TOut));

        await using var session = _documentStore.QuerySession();
        var documents = await session.Query<PersistedRuleSetCollectionDocument>()
            .Where(document => document.InputTypeName == inputTypeName
                && document.OutputTypeName == outputTypeName)
            .ToListAsync(cancellationToken);

        // Deserialization happens after the rows are loaded, so null payloads can only be filtered
        // here. The result is materialized, so enumerating it again does not re-run
        // deserialization.
        return documents
            .Select(document => RuleSetCollectionJsonSerializer.Deserialize<TIn, TOut>(document.PayloadJson))
            .Where(static collection => collection is not null)
            .Select(static collection => collection!)
            .ToList();
    }

    public async Task<RuleSetCollection<TIn, TOut>?> GetByIdAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        await using var session = _documentStore.QuerySession();
        var document = await session.LoadAsync<PersistedRuleSetCollectionDocument>(id, cancellationToken);
        // LoadAsync fetches by id regardless of type pair, so MatchesTypePair turns a document
        // written by a store for another TIn/TOut pair into a not-found result.
        if (document is null || !MatchesTypePair(document))
        {
            return null;
        }

        return RuleSetCollectionJsonSerializer.Deserialize<TIn, TOut>(document.PayloadJson);
    }

    public async Task<RuleSetCollection<TIn, TOut>?> GetByNameAsync(
        string name,
        CancellationToken cancellationToken = default)
    {
        string inputTypeName = RuleSetCollectionTypeName.For(typeof(TIn));
        string outputTypeName = RuleSetCollectionTypeName.For(typeof(TOut));

        await using var session = _documentStore.QuerySession();
        // Name and both type names must all match exactly; no ordering is applied before taking
        // the first match.
        var document = await session.Query<PersistedRuleSetCollectionDocument>()
            .Where(document => document.Name == name
                && document.InputTypeName == inputTypeName
                && document.OutputTypeName == outputTypeName)
            .FirstOrDefaultAsync(cancellationToken);

        return document is null
            ? null
            : RuleSetCollectionJsonSerializer.Deserialize<TIn, TOut>(document.PayloadJson);
    }

    public async Task<RuleSetCollection<TIn, TOut>> SaveAsync(
        RuleSetCollection<TIn, TOut> collection,
        CancellationToken cancellationToken = default)
    {
        if (collection is null)
        {
            throw new ArgumentNullException(nameof(collection));
        }

        // An empty Id gets a fresh Guid written onto the caller's own object, which is also the
        // return value, so the caller learns the new id. A non-empty Id is kept, so a later save
        // addresses the same document id.
        if (collection.Id == Guid.Empty)
        {
            collection.Id = Guid.NewGuid();
        }

        await using var session = _documentStore.LightweightSession();
        session.Store(ToDocument(collection));
        await session.SaveChangesAsync(cancellationToken);
        return collection;
    }

    public async Task<bool> DeleteAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        // The type-scoped existence check runs first, so a document with this id stored under
        // another type pair is neither deleted nor reported as deleted. The check uses its own
        // query session, separate from the delete session below.
        if (!await ExistsAsync(id, cancellationToken))
        {
            return false;
        }

        await using var session = _documentStore.LightweightSession();
        session.Delete<PersistedRuleSetCollectionDocument>(id);
        await session.SaveChangesAsync(cancellationToken);
        return true;
    }

    public async Task<bool> ExistsAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        string inputTypeName = RuleSetCollectionTypeName.For(typeof(TIn));
        string outputTypeName = RuleSetCollectionTypeName.For(typeof(TOut));

        await using var session = _documentStore.QuerySession();
        return await session.Query<PersistedRuleSetCollectionDocument>()
            .AnyAsync(
                document => document.Id == id
                    && document.InputTypeName == inputTypeName
                    && document.OutputTypeName == outputTypeName,
                cancellationToken);
    }

    /// <summary>
    /// Exposes the underlying document store for callers that need direct session access
    /// (e.g. for bulk loads or custom queries).
    /// </summary>
    public IDocumentStore DocumentStore => _documentStore;

    /// <summary>
    /// The type names are recomputed from TIn and TOut on every save; they are the values the read
    /// methods filter on to find this document again.
    /// </summary>
    private static PersistedRuleSetCollectionDocument ToDocument(RuleSetCollection<TIn, TOut> collection)
    {
        return new PersistedRuleSetCollectionDocument
        {
            Id = collection.Id,
            Name = collection.Name,
            InputTypeName = RuleSetCollectionTypeName.For(typeof(TIn)),
            OutputTypeName = RuleSetCollectionTypeName.For(typeof(TOut)),
            PayloadJson = RuleSetCollectionJsonSerializer.Serialize(collection),
        };
    }

    /// <summary>
    /// Applies the same exact type-name comparison as the queries, but in memory to a document
    /// already loaded by id.
    /// </summary>
    private static bool MatchesTypePair(PersistedRuleSetCollectionDocument document)
    {
        return document.InputTypeName == RuleSetCollectionTypeName.For(typeof(TIn))
            && document.OutputTypeName == RuleSetCollectionTypeName.For(typeof(TOut));
    }
}
