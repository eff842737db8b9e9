namespace LanriNia.RulesEngine.Persistence;

/// <summary>
/// Thrown when an optimistic-concurrency check fails while appending a history entry,
/// typically because another writer advanced the head version since the caller loaded it.
/// </summary>
public sealed class RuleSetCollectionHistoryConflictException(string collectionName)
    : InvalidOperationException($"The rule collection '{collectionName}' changed since it was loaded. Reload before saving or rolling back.")
{
    /// <summary>
    /// The collection name is kept so callers can reload that collection after a conflict.
    /// </summary>
    public string CollectionName { get; } = collectionName;
}
