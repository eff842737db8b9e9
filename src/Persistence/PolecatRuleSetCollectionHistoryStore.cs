/*
 * Keeps an append-only version history of rule collections in a Polecat document store, scoping
 * reads by collection name and by the type names derived from TIn and TOut. Each read opens its
 * own query session and orders entries newest first by OccurredAtUtc, then by Id, so
 * GetLatestAsync and ListAsync agree on which entry is the head. AppendAsync reads that head,
 * compares it with the caller's expected id, then writes a new document built by the mapper in a
 * separate lightweight session.
 */
using Polecat;
using Polecat.Linq;

namespace LanriNia.RulesEngine.Persistence;

/// <summary>
/// <see cref="IRuleSetCollectionHistoryStore{TIn, TOut}"/> implementation backed by
/// <see cref="PersistedRuleSetCollectionHistoryDocument"/>.
/// </summary>
public sealed class PolecatRuleSetCollectionHistoryStore<TIn, TOut> : IRuleSetCollectionHistoryStore<TIn, TOut>
    where TOut : IComparable<TOut>
{
    private readonly IDocumentStore _documentStore;

    public PolecatRuleSetCollectionHistoryStore(IDocumentStore documentStore)
    {
        _documentStore = documentStore ?? throw new ArgumentNullException(nameof(documentStore));
    }

    public async Task<RuleSetCollectionHistoryEntry<TIn, TOut>?> GetLatestAsync(
        string collectionName,
        CancellationToken cancellationToken = default)
    {
        // The type names are compared exactly in the query, so entries written for another
        // TIn/TOut pair under the same collection name stay invisible here.
        string inputTypeName = RuleSetCollectionTypeName.For(typeof(TIn));
        string outputTypeName = RuleSetCollectionTypeName.For(typeof(TOut));

        await using var session = _documentStore.QuerySession();
        var document = await session.Query<PersistedRuleSetCollectionHistoryDocument>()
            .Where(doc => doc.CollectionName == collectionName
                && doc.InputTypeName == inputTypeName
                && doc.OutputTypeName == outputTypeName)
            .OrderByDescending(doc => doc.OccurredAtUtc)
            .ThenByDescending(doc => doc.Id)
            .FirstOrDefaultAsync(cancellationToken);

        // The mapper can still return null when the payload deserializes to null, so a matching
        // row may yield no entry.
        return document is null ? null : RuleSetCollectionHistoryDocumentMapper.FromDocument<TIn, TOut>(document);
    }

    public async Task<IReadOnlyList<RuleSetCollectionHistoryEntry<TIn, TOut>>> ListAsync(
        string collectionName,
        int take = 50,
        CancellationToken cancellationToken = default)
    {
        string inputTypeName = RuleSetCollectionTypeName.For(typeof(TIn));
        string outputTypeName = RuleSetCollectionTypeName.For(typeof(TOut));

        await using var session = _documentStore.QuerySession();
        var documents = await session.Query<PersistedRuleSetCollectionHistoryDocument>()
            .Where(doc => doc.CollectionName == collectionName
                && doc.InputTypeName == inputTypeName
                && doc.OutputTypeName == outputTypeName)
            .OrderByDescending(doc => doc.OccurredAtUtc)
            .ThenByDescending(doc => doc.Id)
            .Take(take)
            .ToListAsync(cancellationToken);

        // Rows the mapper rejects are dropped after Take, so the list can hold fewer than take
        // entries even when more rows exist.
        return documents
            .Select(RuleSetCollectionHistoryDocumentMapper.FromDocument<TIn, TOut>)
            .Where(static entry => entry is not null)
            .Select(static entry => entry!)
            .ToList();
    }

    public async Task<RuleSetCollectionHistoryEntry<TIn, TOut>?> GetByEntryIdAsync(
        string collectionName,
        Guid entryId,
        CancellationToken cancellationToken = default)
    {
        await using var session = _documentStore.QuerySession();
        // LoadAsync finds the document by id alone, so the name check below and the mapper's
        // type-pair check do the scoping; this name comparison ignores case, unlike the exact
        // match in the query methods.
        var document = await session.LoadAsync<PersistedRuleSetCollectionHistoryDocument>(entryId, cancellationToken);

        if (document is null || !string.Equals(document.CollectionName, collectionName, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return RuleSetCollectionHistoryDocumentMapper.FromDocument<TIn, TOut>(document);
    }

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
        // The expected id must equal the current head's id, and must be null when there is no
        // history. Head A with expected A passes, and no head with expected null passes; head A
        // with expected null, or no head with expected B, throws.
        if ((latest is null && expectedLatestEntryId.HasValue)
            || (latest is not null && latest.Id != expectedLatestEntryId))
        {
            throw new RuleSetCollectionHistoryConflictException(collectionName);
        }

        var document = RuleSetCollectionHistoryDocumentMapper.ToDocument(
            collectionName,
            snapshot,
            action,
            actor,
            rollbackSourceEntryId);

        await using var session = _documentStore.LightweightSession();
        session.Store(document);
        await session.SaveChangesAsync(cancellationToken);

        // The entry is rebuilt from the document just stored, so the returned Id and OccurredAtUtc
        // are the values the mapper generated.
        return RuleSetCollectionHistoryDocumentMapper.FromDocument<TIn, TOut>(document)
            ?? throw new InvalidOperationException($"Failed to deserialize history entry for '{collectionName}'.");
    }
}
