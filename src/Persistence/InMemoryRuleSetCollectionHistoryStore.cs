/*
 * Keeps rule set collection history in memory as one list of entries per collection name, matched
 * case-insensitively. Every read and every append locks the list for that name, and the newest
 * entry is found by timestamp, with the entry id breaking ties. Appending checks an expected
 * latest id for optimistic concurrency and stores a JSON copy of the snapshot.
 */
using System.Collections.Concurrent;

namespace LanriNia.RulesEngine.Persistence;

public sealed class InMemoryRuleSetCollectionHistoryStore<TIn, TOut> : IRuleSetCollectionHistoryStore<TIn, TOut>
    where TOut : IComparable<TOut>
{
    private readonly ConcurrentDictionary<string, List<RuleSetCollectionHistoryEntry<TIn, TOut>>> _historyByCollection =
        new(StringComparer.OrdinalIgnoreCase);

    public Task<RuleSetCollectionHistoryEntry<TIn, TOut>?> GetLatestAsync(string collectionName, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var history = GetHistory(collectionName);

        lock (history)
        {
            // Entries with equal OccurredAtUtc are ordered by Guid, so the pick among them is
            // fixed but unrelated to the order they were appended.
            return Task.FromResult(history
                .OrderByDescending(entry => entry.OccurredAtUtc)
                .ThenByDescending(entry => entry.Id)
                .FirstOrDefault());
        }
    }

    public Task<IReadOnlyList<RuleSetCollectionHistoryEntry<TIn, TOut>>> ListAsync(string collectionName, int take = 50, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var history = GetHistory(collectionName);

        lock (history)
        {
            // A take of zero or less yields an empty list; ToList runs inside the lock, so the
            // caller gets a copy that later appends don't change.
            return Task.FromResult<IReadOnlyList<RuleSetCollectionHistoryEntry<TIn, TOut>>>(history
                .OrderByDescending(entry => entry.OccurredAtUtc)
                .ThenByDescending(entry => entry.Id)
                .Take(take)
                .ToList());
        }
    }

    public Task<RuleSetCollectionHistoryEntry<TIn, TOut>?> GetByEntryIdAsync(string collectionName, Guid entryId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var history = GetHistory(collectionName);

        lock (history)
        {
            return Task.FromResult(history.FirstOrDefault(entry => entry.Id == entryId));
        }
    }

    public Task<RuleSetCollectionHistoryEntry<TIn, TOut>> AppendAsync(
        string collectionName,
        RuleSetCollection<TIn, TOut> snapshot,
        RuleSetCollectionHistoryAction action,
        string? actor = null,
        Guid? rollbackSourceEntryId = null,
        Guid? expectedLatestEntryId = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var history = GetHistory(collectionName);

        lock (history)
        {
            var latest = history
                .OrderByDescending(entry => entry.OccurredAtUtc)
                .ThenByDescending(entry => entry.Id)
                .FirstOrDefault();
            // A null expected id matches only an empty history. Example: with entries A at 10:00
            // and B at 10:05, expecting B appends, while expecting A or null throws the conflict.
            if (latest?.Id != expectedLatestEntryId)
            {
                throw new RuleSetCollectionHistoryConflictException(collectionName);
            }

            // The serialize and deserialize round trip makes a detached copy, so later changes to
            // the caller's snapshot don't alter the stored entry.
            var clonedSnapshot = RuleSetCollectionJsonSerializer.Deserialize<TIn, TOut>(
                RuleSetCollectionJsonSerializer.Serialize(snapshot))
                ?? throw new InvalidOperationException($"Failed to deserialize snapshot for '{collectionName}'.");

            var entry = new RuleSetCollectionHistoryEntry<TIn, TOut>
            {
                Id = Guid.NewGuid(),
                CollectionName = collectionName,
                Action = action,
                OccurredAtUtc = DateTime.UtcNow,
                Actor = actor,
                RollbackSourceEntryId = rollbackSourceEntryId,
                Snapshot = clonedSnapshot
            };

            history.Add(entry);
            return Task.FromResult(entry);
        }
    }

    private List<RuleSetCollectionHistoryEntry<TIn, TOut>> GetHistory(string collectionName)
    {
        // GetOrAdd returns the one list stored for the name, so every caller locks the same
        // object; a read for an unknown name adds an empty list.
        return _historyByCollection.GetOrAdd(
            collectionName,
            _ => new List<RuleSetCollectionHistoryEntry<TIn, TOut>>());
    }
}
