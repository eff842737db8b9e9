/*
 * Shared checks that the store tests run any collection store and any history store through.
 * Sample builds a collection with a variable-based rule, a prefix rule and an OR group, and People
 * are evaluated against it after a store round trip and from a history snapshot. Each check uses
 * fresh Guid-suffixed names so entries left by earlier runs do not interfere.
 */
using LanriNia.RulesEngine.Persistence;
using LanriNia.RulesEngine.Rules;

namespace LanriNia.RulesEngine.Tests;

/// <summary>The operations every collection store and history store offers, run against one of them.</summary>
internal static class StoreChecks
{
    // Expected results of Sample: 2, 1, 0.
    public static readonly Person[] People =
    [
        new() { Name = "Anna", Age = 30, Tier = Tier.Bronze },
        new() { Name = "Bob", Age = 30, Balance = 500m },
        new() { Name = "Al", Age = 10, Tier = Tier.Silver },
    ];

    public static RuleSetCollection<Person, int> Sample(string name)
    {
        var collection = new RuleSetCollection<Person, int> { Name = name };
        collection.AddVariable("minAge", 18);
        // Rule set 2 needs Age of at least the minAge variable, 18, and a Name starting with A:
        // Anna, 30, passes, Al, 10, fails on age.
        collection.AddRuleSet([Rule<Person>.CreateWithVariable("Age", ">=", "minAge"), new() { Field = "Name", Operator = "STARTS WITH", Value = "A" }], 2);
        // Rule set 1 is an OR group: Bob's unset Tier is not Gold but his Balance of 500 exceeds
        // 100; Al is Silver with no balance, so he matches nothing and gets 0.
        collection.AddRuleSet(
            [new() { LogicOperator = LogicalOperator.OR, SubRules = [new() { Field = "Tier", Operator = "==", Value = "Gold" }, new() { Field = "Balance", Operator = ">", Value = 100 }] }],
            1);
        return collection;
    }

    public static async Task CollectionStoreAsync(IRuleSetCollectionStore<Person, int> store)
    {
        string name = "checks-" + Guid.NewGuid();
        var collection = Sample(name);

        var saved = await store.SaveAsync(collection);
        Assert.NotEqual(Guid.Empty, saved.Id);
        var byId = await store.GetByIdAsync(saved.Id);
        Assert.Equal([2, 1, 0], People.Select(person => byId!.EvaluateFirst(person)));
        Assert.Equal(saved.Id, (await store.GetByNameAsync(name))!.Id);
        Assert.Null(await store.GetByNameAsync("missing-" + Guid.NewGuid()));
        Assert.Contains(await store.GetAllAsync(), c => c.Id == saved.Id && c.Name == name);

        // Saving the same instance again after dropping its first rule set must replace the stored
        // copy under the same Id, not add a second entry.
        collection.RuleSets.RemoveAt(0);
        await store.SaveAsync(collection);
        Assert.Single((await store.GetByIdAsync(saved.Id))!.RuleSets);
        Assert.Single(await store.GetAllAsync(), c => c.Id == saved.Id);

        Assert.True(await store.ExistsAsync(saved.Id));
        // DeleteAsync returns true only when it removed something, so a second delete of the same
        // Id returns false.
        Assert.True(await store.DeleteAsync(saved.Id));
        Assert.False(await store.DeleteAsync(saved.Id));
        Assert.False(await store.ExistsAsync(saved.Id));
        Assert.Null(await store.GetByIdAsync(saved.Id));
    }

    public static async Task HistoryStoreAsync(IRuleSetCollectionHistoryStore<Person, int> history)
    {
        string name = "history-" + Guid.NewGuid();
        var collection = Sample(name);

        // Giving an expected latest entry Id while the history is still empty is a conflict.
        await Assert.ThrowsAsync<RuleSetCollectionHistoryConflictException>(() =>
            history.AppendAsync(name, collection, RuleSetCollectionHistoryAction.Saved, expectedLatestEntryId: Guid.NewGuid()));
        var first = await history.AppendAsync(name, collection, RuleSetCollectionHistoryAction.Saved, "alice");
        collection.Name = "renamed";
        collection.RuleSets.Clear();
        // Once history exists, appending with no expected Id is a conflict too, and the exception
        // names the key passed in, not the renamed snapshot.
        var conflict = await Assert.ThrowsAsync<RuleSetCollectionHistoryConflictException>(() =>
            history.AppendAsync(name, collection, RuleSetCollectionHistoryAction.Saved));
        Assert.Equal(name, conflict.CollectionName);
        // The positional arguments are actor, expected latest entry Id and rollback source Id;
        // this append succeeds because first is the latest entry.
        var second = await history.AppendAsync(name, collection, RuleSetCollectionHistoryAction.RolledBack, "bob", first.Id, first.Id);
        await Assert.ThrowsAsync<RuleSetCollectionHistoryConflictException>(() =>
            history.AppendAsync(name, collection, RuleSetCollectionHistoryAction.Saved, expectedLatestEntryId: first.Id));

        var latest = (await history.GetLatestAsync(name))!;
        Assert.Equal((second.Id, RuleSetCollectionHistoryAction.RolledBack, "bob", first.Id), (latest.Id, latest.Action, latest.Actor, latest.RollbackSourceEntryId));
        // ListAsync returns entries newest first, and take counts from the newest end.
        Assert.Equal([second.Id, first.Id], (await history.ListAsync(name)).Select(entry => entry.Id));
        Assert.Equal([second.Id], (await history.ListAsync(name, take: 1)).Select(entry => entry.Id));

        // The first entry still holds the original name and rule sets although the collection was
        // renamed and cleared afterwards, so an append keeps a snapshot of that moment.
        var stored = (await history.GetByEntryIdAsync(name, first.Id))!;
        Assert.Equal((name, RuleSetCollectionHistoryAction.Saved, "alice", (Guid?)null), (stored.Snapshot.Name, stored.Action, stored.Actor, stored.RollbackSourceEntryId));
        Assert.Equal([2, 1, 0], People.Select(person => stored.Snapshot.EvaluateFirst(person)));
        // Entry lookups are scoped by collection name: a known entry Id under an unknown name
        // gives null.
        Assert.Null(await history.GetByEntryIdAsync("other-" + Guid.NewGuid(), first.Id));
        Assert.Null(await history.GetLatestAsync("other-" + Guid.NewGuid()));
        Assert.Empty(await history.ListAsync("other-" + Guid.NewGuid()));
    }
}
