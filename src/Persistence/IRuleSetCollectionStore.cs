/*
 * Defines storage for rule set collections, addressed by Guid id or by name. The resolver supplies
 * both the current-state store and the history store for a given input and result type pair.
 * RulesPersistenceProvider names the two persistence backends that can be selected.
 */
namespace LanriNia.RulesEngine.Persistence;

public interface IRuleSetCollectionStore<TIn, TOut> where TOut : IComparable<TOut>
{
    Task<IEnumerable<RuleSetCollection<TIn, TOut>>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<RuleSetCollection<TIn, TOut>?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<RuleSetCollection<TIn, TOut>?> GetByNameAsync(string name, CancellationToken cancellationToken = default);
    Task<RuleSetCollection<TIn, TOut>> SaveAsync(RuleSetCollection<TIn, TOut> collection, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    Task<bool> ExistsAsync(Guid id, CancellationToken cancellationToken = default);
}

public interface IRuleSetCollectionStoreResolver
{
    IRuleSetCollectionStore<TIn, TOut> GetStore<TIn, TOut>() where TOut : IComparable<TOut>;
    IRuleSetCollectionHistoryStore<TIn, TOut> GetHistoryStore<TIn, TOut>() where TOut : IComparable<TOut>;
}

public enum RulesPersistenceProvider
{
    Marten,
    Polecat
}
