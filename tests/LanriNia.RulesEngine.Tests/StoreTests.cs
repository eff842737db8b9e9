/*
 * Runs the shared store checks against the in-memory and file system stores, then covers what each
 * adds: seeding, counting and clearing in memory, case-insensitive name lookups, round-tripping
 * environment and date-range rules through files, skipping unreadable files, and import and export
 * with and without overwrite. The last test checks that the factory returns the store type its
 * arguments select and names the argument it refuses.
 */
using LanriNia.RulesEngine.Persistence;
using LanriNia.RulesEngine.Rules;

namespace LanriNia.RulesEngine.Tests;

public class StoreTests
{
    [Fact]
    public async Task In_memory_stores_keep_collections_and_history()
    {
        var store = RuleSetCollectionStoreFactory.CreateInMemoryStore<Person, int>();
        await StoreChecks.CollectionStoreAsync(store);

        var seeded = new RuleSetCollection<Person, int> { Name = "Seeded" };
        store.Seed(seeded, new RuleSetCollection<Person, int> { Name = "Other" });
        // Seed gives an Id to a collection that has none and keeps the same instance, so a lookup
        // by the name in another case returns it.
        Assert.NotEqual(Guid.Empty, seeded.Id);
        Assert.Equal(2, store.Count);
        Assert.Same(seeded, await store.GetByNameAsync("SEEDED"));
        store.Clear();
        Assert.Equal(0, store.Count);
        Assert.Empty(await store.GetAllAsync());

        var history = new InMemoryRuleSetCollectionHistoryStore<Person, int>();
        await StoreChecks.HistoryStoreAsync(history);
        var entry = await history.AppendAsync("Rules", StoreChecks.Sample("Rules"), RuleSetCollectionHistoryAction.Saved);
        // History keys also match regardless of case.
        Assert.Equal(entry.Id, (await history.GetLatestAsync("RULES"))!.Id);
    }

    [Fact]
    public async Task File_store_round_trips_collections_and_imports_and_exports()
    {
        string directory = Path.Combine(Path.GetTempPath(), "rules-" + Guid.NewGuid());
        try
        {
            // The cast reaches ClearAll and DirectoryPath, which the end of the test uses.
            var store = (FileSystemRuleSetCollectionStore<Person, int>)RuleSetCollectionStoreFactory.CreateFileSystemStore<Person, int>(directory);
            await StoreChecks.CollectionStoreAsync(store);

            var environment = new RuleEnvironment();
            environment.Register("Region", "EU");
            environment.Register("Today", new DateTime(2024, 6, 15));
            var collection = StoreChecks.Sample("Full");
            collection.AddVariable("seasonEnd", new DateTime(2024, 8, 31));
            collection.AddVariable("tier", Tier.Silver);
            // Rule set 0 needs the environment Region to be EU and Tier to equal the tier
            // variable, Silver.
            collection.AddRuleSet([Rule<Person>.CreateWithEnvironment("Region", "==", "EU"), Rule<Person>.CreateWithVariable("Tier", "==", "tier")], 0);
            // Rule set 3 needs Today, 2024-06-15, between 2024-06-01 and the seasonEnd variable,
            // 2024-08-31, and JoinedOn outside Today to 2024-12-31.
            collection.AddRuleSet([Rule<Person>.CreateEnvironmentWithDateRange("Today", "BETWEEN", RuleDateRange.FromLiteralAndVariable(new DateTime(2024, 6, 1), "seasonEnd")),
                Rule<Person>.CreateWithDateRange("JoinedOn", "NOT BETWEEN", RuleDateRange.FromEnvironmentToLiteral("Today", new DateTime(2024, 12, 31)))], 3);
            Person[] people = [.. StoreChecks.People, new() { Age = 5, JoinedOn = new DateTime(2024, 1, 1) }, new() { Age = 5, JoinedOn = new DateTime(2024, 7, 1) }];
            var expected = people.Select(person => collection.EvaluateAll(person, environment).ToList()).ToList();
            // EvaluateAll lists the value of every matching set in order: Anna gives 2 and 3, Bob
            // 1 and 3, Al fails on age but is Silver in the EU so gives 0 and 3, the person joined
            // on 2024-01-01 gives 3, and the one joined on 2024-07-01 falls in the excluded range
            // and gets none.
            Assert.Equal([[2, 3], [1, 3], [0, 3], [3], []], expected);

            var reloaded = await store.GetByIdAsync((await store.SaveAsync(collection)).Id);
            Assert.Equal(expected, people.Select(person => reloaded!.EvaluateAll(person, environment).ToList()));
            // Besides matching results, the date-range rules' text form must come back unchanged
            // from the store.
            Assert.Equal(collection.RuleSets[3].Rules.Select(rule => rule.ToString()), reloaded!.RuleSets[3].Rules.Select(rule => rule.ToString()));

            // None of these three files, malformed JSON, a JSON array and an object carrying a
            // $type entry, may show up in GetAllAsync; only the saved collection does.
            File.WriteAllText(Path.Combine(directory, "broken.json"), "{ not json");
            File.WriteAllText(Path.Combine(directory, "list.json"), "[1, 2]");
            File.WriteAllText(Path.Combine(directory, "typed.json"), """{ "Variables": [{ "Value": { "$type": "System.Collections.Generic.List`1[[System.String, System.Private.CoreLib]], System.Private.CoreLib", "$values": ["a"] } }] }""");
            Assert.Equal([collection.Id], (await store.GetAllAsync()).Select(c => c.Id));

            var source = RuleSetCollectionStoreFactory.CreateInMemoryStore<Person, int>();
            // The source holds a collection sharing Full's Id plus a new one: without overwrite
            // only the new one is counted and Full keeps its name, with overwrite both count and
            // Full is replaced.
            source.Seed(new RuleSetCollection<Person, int> { Id = collection.Id, Name = "Replacement" }, new RuleSetCollection<Person, int> { Name = "New" });
            Assert.Equal(1, await store.ImportFromStoreAsync(source));
            Assert.Equal("Full", (await store.GetByIdAsync(collection.Id))!.Name);
            Assert.Equal(2, await store.ImportFromStoreAsync(source, overwrite: true));
            Assert.Equal("Replacement", (await store.GetByIdAsync(collection.Id))!.Name);

            var target = RuleSetCollectionStoreFactory.CreateInMemoryStore<Person, int>();
            // Export mirrors import: the target's own copy under that Id stays unless overwrite is
            // set.
            target.Seed(new RuleSetCollection<Person, int> { Id = collection.Id, Name = "Kept" });
            Assert.Equal(1, await store.ExportToStoreAsync(target));
            Assert.Equal("Kept", (await target.GetByIdAsync(collection.Id))!.Name);
            Assert.Equal(2, await store.ExportToStoreAsync(target, overwrite: true));
            Assert.Equal(["New", "Replacement"], (await target.GetAllAsync()).Select(c => c.Name).Order());

            store.ClearAll();
            Assert.Empty(await store.GetAllAsync());
            Assert.Equal(directory, store.DirectoryPath);
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    [Fact]
    public void Factory_creates_each_kind_of_store_and_refuses_missing_arguments()
    {
        string directory = Path.Combine(Path.GetTempPath(), "rules-" + Guid.NewGuid());
        try
        {
            Assert.IsType<FileSystemRuleSetCollectionStore<Person, int>>(
                RuleSetCollectionStoreFactory.CreateStore<Person, int>(fileSystemPath: directory, useFileSystem: true));
            // Asking for the file system store creates its directory.
            Assert.True(Directory.Exists(directory));
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }

        using var martenDocuments = Marten.DocumentStore.For(TestDatabase.Marten);
        // Without useFileSystem, a Marten document store yields the Marten store even when a path
        // is passed.
        var marten = Assert.IsType<MartenRuleSetCollectionStore<Person, int>>(RuleSetCollectionStoreFactory.CreateStore<Person, int>(martenDocuments, directory));
        Assert.Same(martenDocuments, marten.DocumentStore);
        Assert.Same(martenDocuments, ((MartenRuleSetCollectionStore<Person, int>)RuleSetCollectionStoreFactory.CreateMartenStore<Person, int>(martenDocuments)).DocumentStore);
        using var polecatDocuments = Polecat.DocumentStore.For(options => options.ConnectionString = "Server=factory");
        Assert.Same(polecatDocuments, ((PolecatRuleSetCollectionStore<Person, int>)RuleSetCollectionStoreFactory.CreatePolecatStore<Person, int>(polecatDocuments)).DocumentStore);
        Assert.IsType<InMemoryRuleSetCollectionStore<Person, int>>(RuleSetCollectionStoreFactory.CreateInMemoryStore<Person, int>());

        // With no document store and no file system flag the ArgumentException names
        // documentStore; with the flag and an empty path it names fileSystemPath.
        Assert.Equal("documentStore", Assert.Throws<ArgumentException>(() => RuleSetCollectionStoreFactory.CreateStore<Person, int>(fileSystemPath: directory)).ParamName);
        Assert.Equal("fileSystemPath", Assert.Throws<ArgumentException>(() => RuleSetCollectionStoreFactory.CreateStore<Person, int>(martenDocuments, "", true)).ParamName);
    }
}
