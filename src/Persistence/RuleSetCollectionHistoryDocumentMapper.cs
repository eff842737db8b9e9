/*
 * Converts between history entries and their stored documents. Each new document gets a fresh id,
 * the current UTC time, the snapshot as JSON and the type names of TIn and TOut. Reading back
 * returns null instead of an entry when those type names differ from the requested pair or when
 * the payload deserializes to null, and callers treat that null as not found.
 */
namespace LanriNia.RulesEngine.Persistence;

internal static class RuleSetCollectionHistoryDocumentMapper
{
    public static PersistedRuleSetCollectionHistoryDocument ToDocument<TIn, TOut>(
        string collectionName,
        RuleSetCollection<TIn, TOut> snapshot,
        RuleSetCollectionHistoryAction action,
        string? actor,
        Guid? rollbackSourceEntryId)
        where TOut : IComparable<TOut>
    {
        return new PersistedRuleSetCollectionHistoryDocument
        {
            Id = Guid.NewGuid(),
            CollectionName = collectionName,
            InputTypeName = RuleSetCollectionTypeName.For(typeof(TIn)),
            OutputTypeName = RuleSetCollectionTypeName.For(typeof(TOut)),
            Action = action,
            OccurredAtUtc = DateTime.UtcNow,
            Actor = actor,
            RollbackSourceEntryId = rollbackSourceEntryId,
            PayloadJson = RuleSetCollectionJsonSerializer.Serialize(snapshot),
        };
    }

    public static RuleSetCollectionHistoryEntry<TIn, TOut>? FromDocument<TIn, TOut>(
        PersistedRuleSetCollectionHistoryDocument document)
        where TOut : IComparable<TOut>
    {
        // The check runs before deserializing, so a payload written for another type pair is never
        // parsed as this one.
        if (!MatchesTypePair<TIn, TOut>(document))
        {
            return null;
        }

        var snapshot = RuleSetCollectionJsonSerializer.Deserialize<TIn, TOut>(document.PayloadJson);
        if (snapshot is null)
        {
            return null;
        }

        return new RuleSetCollectionHistoryEntry<TIn, TOut>
        {
            Id = document.Id,
            CollectionName = document.CollectionName,
            Action = document.Action,
            OccurredAtUtc = document.OccurredAtUtc,
            Actor = document.Actor,
            RollbackSourceEntryId = document.RollbackSourceEntryId,
            Snapshot = snapshot,
        };
    }

    /// <summary>
    /// Both names must be equal under exact ordinal string comparison.
    /// </summary>
    public static bool MatchesTypePair<TIn, TOut>(PersistedRuleSetCollectionHistoryDocument document)
        where TOut : IComparable<TOut>
    {
        return document.InputTypeName == RuleSetCollectionTypeName.For(typeof(TIn))
            && document.OutputTypeName == RuleSetCollectionTypeName.For(typeof(TOut));
    }
}
