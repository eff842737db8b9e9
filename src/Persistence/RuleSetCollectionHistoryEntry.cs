namespace LanriNia.RulesEngine.Persistence;

/// <summary>One append-only version of a persisted rule collection.</summary>
/// <typeparam name="TIn">Rule input type.</typeparam>
/// <typeparam name="TOut">Rule output type.</typeparam>
public sealed class RuleSetCollectionHistoryEntry<TIn, TOut>
    where TOut : IComparable<TOut>
{
    /// <summary>Stable version id (history entry id).</summary>
    public Guid Id { get; init; }

    /// <summary>Collection key scoped by type pair.</summary>
    public string CollectionName { get; init; } = string.Empty;

    /// <summary>Lifecycle action that produced this version.</summary>
    public RuleSetCollectionHistoryAction Action { get; init; }

    /// <summary>UTC time this version was appended.</summary>
    public DateTime OccurredAtUtc { get; init; }

    /// <summary>Optional actor attribution.</summary>
    public string? Actor { get; init; }

    /// <summary>
    /// For <see cref="RuleSetCollectionHistoryAction.RolledBack"/> entries: the prior version that
    /// was restored.
    /// </summary>
    public Guid? RollbackSourceEntryId { get; init; }

    /// <summary>Snapshot rule definitions for this version.</summary>
    public RuleSetCollection<TIn, TOut> Snapshot { get; init; } = null!;
}
