/*
 * Runs the shared store checks for both providers. It then saves a collection and a history entry
 * for Person with int results, and checks that stores for Person with string results can't see or
 * delete them, nor shadow the latest history entry.
 */
using LanriNia.RulesEngine.Persistence;

namespace LanriNia.RulesEngine.Tests;

/// <summary>
/// Classes in the xUnit collection named PostgreSQL don't run in parallel with one another.
/// </summary>
[Collection("PostgreSQL")]
public class DocumentStoreTests
{
    [Theory]
    [InlineData(RulesPersistenceProvider.Marten)]
    [InlineData(RulesPersistenceProvider.Polecat)]
    public async Task Document_stores_keep_collections_and_history_apart_per_type_pair(RulesPersistenceProvider provider)
    {
        // Both connection strings are given so either provider can build its document store.
        await using var resolver = new ConfiguredRuleSetCollectionStoreResolver(
            new ResolvedRulesPersistenceOptions(provider, TestDatabase.Marten, "Server=documents-" + Guid.NewGuid(), false));
        await StoreChecks.CollectionStoreAsync(resolver.GetStore<Person, int>());
        await StoreChecks.HistoryStoreAsync(resolver.GetHistoryStore<Person, int>());

        // A fresh name keeps this run's documents apart from others in the same database.
        string name = "apart-" + Guid.NewGuid();
        var saved = await resolver.GetStore<Person, int>().SaveAsync(StoreChecks.Sample(name));
        var other = resolver.GetStore<Person, string>();
        Assert.Null(await other.GetByIdAsync(saved.Id));
        Assert.Null(await other.GetByNameAsync(name));
        Assert.False(await other.ExistsAsync(saved.Id));
        Assert.False(await other.DeleteAsync(saved.Id));
        Assert.DoesNotContain(await other.GetAllAsync(), c => c.Id == saved.Id);
        Assert.True(await resolver.GetStore<Person, int>().ExistsAsync(saved.Id));

        var entry = await resolver.GetHistoryStore<Person, int>().AppendAsync(name, saved, RuleSetCollectionHistoryAction.Saved);
        var otherHistory = resolver.GetHistoryStore<Person, string>();
        Assert.Null(await otherHistory.GetLatestAsync(name));
        Assert.Null(await otherHistory.GetByEntryIdAsync(name, entry.Id));
        Assert.Empty(await otherHistory.ListAsync(name));
        // An entry under the same name for the other type pair must not become the latest one for
        // Person with int results.
        await otherHistory.AppendAsync(name, new RuleSetCollection<Person, string> { Name = name }, RuleSetCollectionHistoryAction.Saved);
        Assert.Equal(entry.Id, (await resolver.GetHistoryStore<Person, int>().GetLatestAsync(name))!.Id);
    }
}
