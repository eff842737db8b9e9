// Stand-in for the Polecat package and SQL Server, which can't be had here: the async LINQ
// operators run over the in-process documents that IQuerySession.Query returns.
using System.Linq.Expressions;

namespace Polecat.Linq;

public static class QueryableExtensions
{
    public static Task<IReadOnlyList<T>> ToListAsync<T>(this IQueryable<T> queryable, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<T>>(queryable.ToList());
    }

    public static Task<T?> FirstOrDefaultAsync<T>(this IQueryable<T> queryable, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        return Task.FromResult(queryable.FirstOrDefault());
    }

    public static Task<bool> AnyAsync<T>(this IQueryable<T> queryable, Expression<Func<T, bool>> predicate, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        return Task.FromResult(queryable.Any(predicate));
    }
}
