/*
 * Runs the engine end to end against each persistence provider chosen through configuration:
 * collections are added, changed and saved, then loaded by separate engines sharing one store
 * resolver and evaluated after the round trip.
 */
using LanriNia.RulesEngine.Persistence;
using LanriNia.RulesEngine.Rules;
using Microsoft.Extensions.Configuration;

namespace LanriNia.RulesEngine.Tests;

/// <summary>
/// Tests in the PostgreSQL xUnit collection do not run in parallel with each other.
/// </summary>
[Collection("PostgreSQL")]
public class RulesEngineTests
{
    [Theory]
    [InlineData(RulesPersistenceProvider.Marten)]
    [InlineData(RulesPersistenceProvider.Polecat)]
    public async Task Engine_adds_saves_and_loads_collections_through_the_configured_provider(RulesPersistenceProvider provider)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["RulesPersistence:Provider"] = provider.ToString(),
            ["ConnectionStrings:marten"] = TestDatabase.Marten,
            ["ConnectionStrings:polecat-sqldb"] = "Server=engine-" + Guid.NewGuid(),
        }).Build();
        await using var resolver = new ConfiguredRuleSetCollectionStoreResolver(
            RulesPersistenceConfigurationResolver.Resolve(configuration, "Test"));
        var engine = new RulesEngine(resolver);
        string name = "adults-" + Guid.NewGuid();
        string emptyName = "empty-" + Guid.NewGuid();

        // A collection with no name, or a whitespace-only name, is refused by both the sync and
        // async add.
        Assert.Throws<ArgumentException>(() => engine.AddCollection(new RuleSetCollection<Person, int>()));
        await Assert.ThrowsAsync<ArgumentException>(() => engine.AddCollectionAsync(new RuleSetCollection<Person, int> { Name = " " }));

        var collection = new RuleSetCollection<Person, int> { Name = name };
        collection.AddRuleSet([new Rule<Person> { Field = "Age", Operator = ">=", Value = 18 }], 7);
        engine.AddCollection(collection);
        await engine.AddCollectionAsync<Person, int>(emptyName);
        Assert.Same(collection, engine.GetCollection<Person, int>(name));

        // The engine holds the added instance, as the Same check shows, so this second rule set is
        // part of what the following saves write.
        collection.AddRuleSet([new Rule<Person> { Field = "Age", Operator = ">=", Value = 65 }], 3);
        engine.SaveCollection(collection);
        await engine.SaveCollectionAsync(collection);

        // A second engine on the same resolver has no collections in memory until a load method
        // runs.
        var other = new RulesEngine(resolver);
        Assert.Null(other.GetCollection<Person, int>(name));
        var loaded = other.LoadCollections<Person, int>();
        Assert.Single(loaded, c => c.Name == name);
        Assert.Contains(loaded, c => c.Name == emptyName);
        // Loading for another result type leaves the Person, int collections loaded above in
        // place.
        await other.LoadCollectionsAsync<Person, string>();
        var reloaded = other.GetCollection<Person, int>(name)!;
        Assert.Equal(2, reloaded.RuleSets.Count);
        // Age 70 meets both rule sets and the test expects 3, the value of the set added second;
        // age 10 meets neither and yields 0.
        Assert.Equal(3, reloaded.EvaluateFirst(new Person { Age = 70 }));
        Assert.Equal(7, reloaded.EvaluateFirst(new Person { Age = 30 }));
        Assert.Equal(0, reloaded.EvaluateFirst(new Person { Age = 10 }));

        // The collection keeps its Id through saving, so a fresh engine finds it by Id.
        Assert.Contains(await new RulesEngine(resolver).LoadCollectionsAsync<Person, int>(), c => c.Id == collection.Id);
    }
}
