using System.Collections.Concurrent;

namespace LanriNia.RulesEngine.Persistence;

/// <summary>
/// Simple in-memory implementation of <see cref="IRuleSetCollectionStore{TIn,TOut}"/>.
/// Useful for tests and development scenarios without a database.
/// </summary>
/// <typeparam name="TIn">Input type for the rule set collections.</typeparam>
/// <typeparam name="TOut">Output type (must implement <see cref="IComparable{T}"/>).</typeparam>
public class InMemoryRuleSetCollectionStore<TIn, TOut> : IRuleSetCollectionStore<TIn, TOut>
    where TOut : IComparable<TOut>
{
    /// <summary>
    /// Keyed by collection Id. Nothing enforces unique names, so two collections may share a name
    /// that differs only in case.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, RuleSetCollection<TIn, TOut>> _collections = new();

    /// <inheritdoc />
    public Task<IEnumerable<RuleSetCollection<TIn, TOut>>> GetAllAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IEnumerable<RuleSetCollection<TIn, TOut>>>(_collections.Values.ToList());

    /// <inheritdoc />
    public Task<RuleSetCollection<TIn, TOut>?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        _collections.TryGetValue(id, out var collection);
        return Task.FromResult<RuleSetCollection<TIn, TOut>?>(collection);
    }

    /// <inheritdoc />
    public Task<RuleSetCollection<TIn, TOut>?> GetByNameAsync(string name, CancellationToken cancellationToken = default)
    {
        // Case-insensitive match. With duplicate names, which one is returned depends on
        // dictionary enumeration order and is not stable.
        var match = _collections.Values.FirstOrDefault(c =>
            c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        return Task.FromResult<RuleSetCollection<TIn, TOut>?>(match);
    }

    /// <inheritdoc />
    public Task<RuleSetCollection<TIn, TOut>> SaveAsync(RuleSetCollection<TIn, TOut> collection, CancellationToken cancellationToken = default)
    {
        if (collection == null)
        {
            throw new ArgumentNullException(nameof(collection));
        }

        // An empty Id is replaced in place, so the caller's object gets the new Id. Any other Id
        // is kept and overwrites whatever is stored under it.
        if (collection.Id == Guid.Empty)
        {
            collection.Id = Guid.NewGuid();
        }

        // Stores the caller's instance itself, so later changes the caller makes to it are visible
        // through the store without another save.
        _collections[collection.Id] = collection;
        return Task.FromResult(collection);
    }

    /// <inheritdoc />
    public Task<bool> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(_collections.TryRemove(id, out _));
    }

    /// <inheritdoc />
    public Task<bool> ExistsAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(_collections.ContainsKey(id));
    }

    /// <summary>
    /// Clears all stored collections.
    /// </summary>
    public void Clear()
    {
        _collections.Clear();
    }

    /// <summary>
    /// Gets the number of stored collections.
    /// </summary>
    public int Count => _collections.Count;

    /// <summary>
    /// Seeds the store with collections. Useful for test setup.
    /// </summary>
    public void Seed(params RuleSetCollection<TIn, TOut>[] collections)
    {
        // Same Id handling as SaveAsync. Seeding an existing Id replaces that entry.
        foreach (var collection in collections)
        {
            if (collection.Id == Guid.Empty)
            {
                collection.Id = Guid.NewGuid();
            }

            _collections[collection.Id] = collection;
        }
    }
}
