/*
 * Keeps an append-only history of rule-set collection snapshots as Marten documents, one line of
 * history per collection name plus the type names derived from TIn and TOut. Each read opens a
 * short query session and orders entries newest first by occurrence time, with the document id
 * breaking ties, then converts documents through the history mapper. An append first reads the
 * current latest entry and writes only when its id matches the id the caller expects, using a
 * read-committed lightweight session.
 */
using System.Data;
using Marten;

namespace LanriNia.RulesEngine.Persistence;

/// <summary>
/// Marten-backed append-only history store for rule-set collections.
/// </summary>
public sealed class MartenRuleSetCollectionHistoryStore<TIn, TOut>
    : IRuleSetCollectionHistoryStore<TIn, TOut>
    where TOut : IComparable<TOut>
{
    private readonly IDocumentStore _documentStore;

    public MartenRuleSetCollectionHistoryStore(IDocumentStore documentStore)
    {
        // A null document store fails here at construction instead of at the first query.
        _documentStore = documentStore ?? throw new ArgumentNullException(nameof(documentStore));
    }

    /// <inheritdoc />
    public async Task<RuleSetCollectionHistoryEntry<TIn, TOut>?> GetLatestAsync(
        string collectionName,
        CancellationToken cancellationToken = default)
    {
        // Filtering on both type names keeps stores with different TIn or TOut apart, even when
        // they share a collection name.
        var inputTypeName = RuleSetCollectionTypeName.For(typeof(TIn));
        var outputTypeName = RuleSetCollectionTypeName.For(typeof(TOut));

        await using var session = _documentStore.QuerySession();
        // Ordering by Id after OccurredAtUtc makes the choice of latest entry repeatable when two
        // entries have the same timestamp.
        var document = await session.Query<PersistedRuleSetCollectionHistoryDocument>()
            .Where(doc => doc.CollectionName == collectionName &&
                          doc.InputTypeName == inputTypeName &&
                          doc.OutputTypeName == outputTypeName)
            .OrderByDescending(doc => doc.OccurredAtUtc)
            .ThenByDescending(doc => doc.Id)
            .FirstOrDefaultAsync(cancellationToken);

        return document == null ? null : RuleSetCollectionHistoryDocumentMapper.FromDocument<TIn, TOut>(document);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<RuleSetCollectionHistoryEntry<TIn, TOut>>> ListAsync(
        string collectionName,
        int take = 50,
        CancellationToken cancellationToken = default)
    {
        var inputTypeName = RuleSetCollectionTypeName.For(typeof(TIn));
        var outputTypeName = RuleSetCollectionTypeName.For(typeof(TOut));

        await using var session = _documentStore.QuerySession();
        var documents = await session.Query<PersistedRuleSetCollectionHistoryDocument>()
            .Where(doc => doc.CollectionName == collectionName &&
                          doc.InputTypeName == inputTypeName &&
                          doc.OutputTypeName == outputTypeName)
            .OrderByDescending(doc => doc.OccurredAtUtc)
            .ThenByDescending(doc => doc.Id)
            .Take(take)
            .ToListAsync(cancellationToken);

        // Documents the mapper turns into null are dropped, so the list can be shorter than take
        // even when take documents matched.
        return documents
            .Select(RuleSetCollectionHistoryDocumentMapper.FromDocument<TIn, TOut>)
            .Where(entry => entry != null)
            .Select(entry => entry!)
            .ToList();
    }

    /// <inheritdoc />
    public async Task<RuleSetCollectionHistoryEntry<TIn, TOut>?> GetByEntryIdAsync(
        string collectionName,
        Guid entryId,
        CancellationToken cancellationToken = default)
    {
        await using var session = _documentStore.QuerySession();
        var document = await session.LoadAsync<PersistedRuleSetCollectionHistoryDocument>(entryId, cancellationToken);
        // Loading by id checks neither type name, and the name comparison here ignores case,
        // unlike the exact name match in the two queries above.
        if (document == null || !string.Equals(document.CollectionName, collectionName, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return RuleSetCollectionHistoryDocumentMapper.FromDocument<TIn, TOut>(document);
    }

    /// <inheritdoc />
    public async Task<RuleSetCollectionHistoryEntry<TIn, TOut>> AppendAsync(
        string collectionName,
        RuleSetCollection<TIn, TOut> snapshot,
        RuleSetCollectionHistoryAction action,
        string? actor = null,
        Guid? rollbackSourceEntryId = null,
        Guid? expectedLatestEntryId = null,
        CancellationToken cancellationToken = default)
    {
        var latest = await GetLatestAsync(collectionName, cancellationToken);
        // A null expected id means the caller expects no history yet: null against an empty
        // history passes, but null against an existing entry throws the conflict.
        if (latest?.Id != expectedLatestEntryId)
        {
            throw new RuleSetCollectionHistoryConflictException(collectionName);
        }

        var document = RuleSetCollectionHistoryDocumentMapper.ToDocument(
            collectionName,
            snapshot,
            action,
            actor,
            rollbackSourceEntryId);

        await using var session = _documentStore.LightweightSession(IsolationLevel.ReadCommitted);
        session.Store(document);
        await session.SaveChangesAsync(cancellationToken);

        // The result is mapped back from the document just stored, not from the snapshot passed
        // in.
        return RuleSetCollectionHistoryDocumentMapper.FromDocument<TIn, TOut>(document)
               ?? throw new InvalidOperationException($"Failed to deserialize history entry for '{collectionName}'.");
    }
}
