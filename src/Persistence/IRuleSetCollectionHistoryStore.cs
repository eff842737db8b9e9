/*
 * Keeps an ordered history of collection snapshots keyed by collection name. AppendAsync stores a
 * snapshot tagged as saved or rolled back, with an optional actor, and a rollback can name the
 * entry it came from. Callers can fetch the latest entry, list entries with a default limit of 50,
 * or fetch one entry by id.
 */
namespace LanriNia.RulesEngine.Persistence;

public interface IRuleSetCollectionHistoryStore<TIn, TOut> where TOut : IComparable<TOut>
{
    Task<RuleSetCollectionHistoryEntry<TIn, TOut>?> GetLatestAsync(string collectionName, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RuleSetCollectionHistoryEntry<TIn, TOut>>> ListAsync(string collectionName, int take = 50, CancellationToken cancellationToken = default);
    Task<RuleSetCollectionHistoryEntry<TIn, TOut>?> GetByEntryIdAsync(string collectionName, Guid entryId, CancellationToken cancellationToken = default);
    Task<RuleSetCollectionHistoryEntry<TIn, TOut>> AppendAsync(
        string collectionName,
        RuleSetCollection<TIn, TOut> snapshot,
        RuleSetCollectionHistoryAction action,
        string? actor = null,
        Guid? rollbackSourceEntryId = null,
        Guid? expectedLatestEntryId = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// The numeric values are explicit, so stored values keep their meaning if members are reordered.
/// </summary>
public enum RuleSetCollectionHistoryAction
{
    Saved = 0,
    RolledBack = 1
}
