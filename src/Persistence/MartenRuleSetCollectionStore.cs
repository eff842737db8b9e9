/*
 * Stores and reads generic rule set collections as Marten documents. Each method opens its own
 * session and disposes it on return: query sessions for reads, lightweight ReadCommitted sessions
 * for writes. SaveAsync gives an empty Id a new Guid before storing. DeleteAsync first calls
 * ExistsAsync, which runs in a separate session, so the check and the delete are not one
 * transaction.
 */
using Marten;
using System.Data;

namespace LanriNia.RulesEngine.Persistence;

public class MartenRuleSetCollectionStore<TIn, TOut> : IRuleSetCollectionStore<TIn, TOut>
	where TOut : IComparable<TOut>
{
	private readonly IDocumentStore _documentStore;

	public MartenRuleSetCollectionStore(IDocumentStore documentStore)
	{
		_documentStore = documentStore ?? throw new ArgumentNullException(nameof(documentStore));
	}

	public async Task<IEnumerable<RuleSetCollection<TIn, TOut>>> GetAllAsync(CancellationToken cancellationToken = default)
	{
		await using var session = _documentStore.QuerySession();
		return await session
			.Query<RuleSetCollection<TIn, TOut>>()
			.ToListAsync(cancellationToken);
	}

	public async Task<RuleSetCollection<TIn, TOut>?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
	{
		await using var session = _documentStore.QuerySession();
		return await session.LoadAsync<RuleSetCollection<TIn, TOut>>(id, cancellationToken);
	}

	/// <summary>
	/// Returns the first collection whose Name matches exactly, or null. The query has no ordering,
	/// so if several share a name, which one comes back is not fixed.
	/// </summary>
	public async Task<RuleSetCollection<TIn, TOut>?> GetByNameAsync(string name, CancellationToken cancellationToken = default)
	{
		await using var session = _documentStore.QuerySession();
		return await session
			.Query<RuleSetCollection<TIn, TOut>>()
			.FirstOrDefaultAsync(c => c.Name == name, cancellationToken);
	}

	public async Task<RuleSetCollection<TIn, TOut>> SaveAsync(RuleSetCollection<TIn, TOut> collection, CancellationToken cancellationToken = default)
	{
		if (collection == null)
		{
			throw new ArgumentNullException(nameof(collection));
		}

		// The caller's object is changed in place, so the returned instance and the argument carry
		// the same newly assigned Id.
		if (collection.Id == Guid.Empty)
		{
			collection.Id = Guid.NewGuid();
		}

		await using var session = _documentStore.LightweightSession(IsolationLevel.ReadCommitted);
		// Marten's Store is an upsert keyed by Id, so saving an existing Id replaces that
		// document.
		session.Store(collection);
		await session.SaveChangesAsync(cancellationToken);
		return collection;
	}

	public async Task<bool> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
	{
		// When no document has this id, the method returns false without opening a write session.
		if (!await ExistsAsync(id, cancellationToken))
		{
			return false;
		}

		await using var session = _documentStore.LightweightSession(IsolationLevel.ReadCommitted);
		session.Delete<RuleSetCollection<TIn, TOut>>(id);
		await session.SaveChangesAsync(cancellationToken);
		return true;
	}

	public async Task<bool> ExistsAsync(Guid id, CancellationToken cancellationToken = default)
	{
		await using var session = _documentStore.QuerySession();
		return await session
			.Query<RuleSetCollection<TIn, TOut>>()
			.AnyAsync(c => c.Id == id, cancellationToken);
	}

	/// <summary>
	/// Exposes the injected store, which the constructor guarantees is not null.
	/// </summary>
	public IDocumentStore DocumentStore => _documentStore;
}
