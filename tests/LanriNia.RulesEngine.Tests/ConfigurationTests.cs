/*
 * Checks how RulesPersistenceConfigurationResolver picks a provider and connection strings from
 * configuration and secret lookups, and how ConfiguredRuleSetCollectionStoreResolver builds and
 * caches stores from the result. Settings are written as compact "key=value|key=value" text and
 * secrets come from lookup functions, so each case controls every source.
 */
using LanriNia.RulesEngine.Persistence;
using Microsoft.Extensions.Configuration;

namespace LanriNia.RulesEngine.Tests;

public class ConfigurationTests
{
    /// <summary>
    /// Entries are split on '|' with empty ones dropped, then on the first '=' only, so "A=b=c"
    /// gives A the value "b=c" and "A= " keeps a single space.
    /// </summary>
    private static IConfiguration Configuration(string settings) => new ConfigurationBuilder()
        .AddInMemoryCollection(settings.Split('|', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .Select(pair => new KeyValuePair<string, string?>(pair[0], pair[1])))
        .Build();

    /// <summary>
    /// One lookup serves both providers and answers only the two default secret names; any renamed
    /// secret gets null.
    /// </summary>
    private static Func<string, string?> Secrets(string? value) =>
        name => name is "MartenDB-ConnectionString" or "PolecatDB-ConnectionString" ? value : null;

    /// <summary>
    /// From the rows: Marten takes its own setting, then the secret (a one-space setting counts as
    /// missing), then ConnectionStrings:marten. Polecat takes the secret before its setting, then
    /// the string named by PolecatConnectionStringName, then "{environment}-polecat-sqldb", then
    /// "polecat-sqldb", and under Staging a Production-prefixed entry is ignored. Provider names
    /// match in any case.
    /// </summary>
    [Theory]
    [InlineData("RulesPersistence:MartenConnectionString=setting|ConnectionStrings:marten=named", "secret", "setting")]
    [InlineData("RulesPersistence:MartenConnectionString= |ConnectionStrings:marten=named", "secret", "secret")]
    [InlineData("ConnectionStrings:marten=named", null, "named")]
    [InlineData("RulesPersistence:Provider=polecat|RulesPersistence:PolecatConnectionString=setting", "vault", "vault")]
    [InlineData("RulesPersistence:Provider=Polecat|RulesPersistence:PolecatConnectionString=setting|RulesPersistence:PolecatConnectionStringName=custom|ConnectionStrings:custom=named", null, "setting")]
    [InlineData("RulesPersistence:Provider=Polecat|RulesPersistence:PolecatConnectionStringName=custom|ConnectionStrings:custom=named|ConnectionStrings:Staging-polecat-sqldb=env", null, "named")]
    [InlineData("RulesPersistence:Provider=Polecat|ConnectionStrings:Staging-polecat-sqldb=env|ConnectionStrings:polecat-sqldb=plain", null, "env")]
    [InlineData("RulesPersistence:Provider=Polecat|ConnectionStrings:polecat-sqldb=plain|ConnectionStrings:Production-polecat-sqldb=production", null, "plain")]
    public void Resolver_takes_the_first_connection_string_in_precedence_order(string settings, string? secret, string expected)
    {
        var resolved = RulesPersistenceConfigurationResolver.Resolve(Configuration(settings), "Staging", Secrets(secret), Secrets(secret));

        // Only the chosen provider's connection string is compared.
        Assert.Equal(expected, resolved.Provider == RulesPersistenceProvider.Marten ? resolved.MartenConnectionString : resolved.PolecatConnectionString);
    }

    [Fact]
    public void Resolver_reads_provider_names_and_flags_and_fails_when_nothing_resolves()
    {
        // A one-space environment name still finds the Production-prefixed string, and the Marten
        // string stays empty although ConnectionStrings:marten is set.
        var polecat = RulesPersistenceConfigurationResolver.Resolve(
            Configuration("RulesPersistence:Provider=POLECAT|RulesPersistence:PolecatUseNativeJsonType=true|ConnectionStrings:Production-polecat-sqldb=production|ConnectionStrings:marten=m"),
            " ");
        Assert.Equal(new ResolvedRulesPersistenceOptions(RulesPersistenceProvider.Polecat, string.Empty, "production", true), polecat);

        // Oracle is no known provider and gives Marten; the lookup throws for any name but the one
        // in MartenVaultSecretName, so passing proves only that name was asked for.
        var marten = RulesPersistenceConfigurationResolver.Resolve(
            Configuration("RulesPersistence:Provider=Oracle|RulesPersistence:MartenVaultSecretName=custom-secret|ConnectionStrings:marten=named"),
            "Test",
            martenSecretValueResolver: name => name == "custom-secret" ? "custom" : throw new InvalidOperationException());
        Assert.Equal(new ResolvedRulesPersistenceOptions(RulesPersistenceProvider.Marten, "custom", null!, false), marten);
        // A throwing secret lookup doesn't fail resolution; the named connection string is used
        // instead.
        Assert.Equal("named", RulesPersistenceConfigurationResolver.Resolve(
            Configuration("ConnectionStrings:marten=named"), "Test", martenSecretValueResolver: _ => throw new InvalidOperationException()).MartenConnectionString);

        // With no provider set, Marten is chosen, and a Polecat-only string leaves it with
        // nothing.
        Assert.Throws<InvalidOperationException>(() => RulesPersistenceConfigurationResolver.Resolve(Configuration("ConnectionStrings:polecat-sqldb=p"), "Test"));
        // With PolecatVaultSecretName empty, the "vault" value under the default name is not used,
        // and the Marten string doesn't count for Polecat.
        Assert.Throws<InvalidOperationException>(() => RulesPersistenceConfigurationResolver.Resolve(
            Configuration("RulesPersistence:Provider=Polecat|RulesPersistence:PolecatVaultSecretName=|ConnectionStrings:marten=m"), "Test", Secrets("vault")));
        Assert.Throws<ArgumentNullException>(() => RulesPersistenceConfigurationResolver.Resolve(null!, "Test"));
    }

    [Fact]
    public async Task Configured_resolver_hands_out_one_store_per_type_pair_and_disposes_only_what_it_built()
    {
        var polecat = new ConfiguredRuleSetCollectionStoreResolver(
            new ResolvedRulesPersistenceOptions(RulesPersistenceProvider.Polecat, string.Empty, "Server=resolver-" + Guid.NewGuid(), false));
        // Stores are cached per type pair: the same pair returns the same instance, and another
        // pair gets its own store over the same DocumentStore.
        var store = Assert.IsType<PolecatRuleSetCollectionStore<Person, int>>(polecat.GetStore<Person, int>());
        Assert.Same(store, polecat.GetStore<Person, int>());
        Assert.IsType<PolecatRuleSetCollectionStore<Person, string>>(polecat.GetStore<Person, string>());
        Assert.Same(store.DocumentStore, ((PolecatRuleSetCollectionStore<Person, string>)polecat.GetStore<Person, string>()).DocumentStore);
        Assert.IsType<PolecatRuleSetCollectionHistoryStore<Person, int>>(polecat.GetHistoryStore<Person, int>());
        Assert.Same(polecat.GetHistoryStore<Person, int>(), polecat.GetHistoryStore<Person, int>());
        polecat.Dispose();

        // The Polecat connection string is empty: building its document store would throw.
        await using var marten = new ConfiguredRuleSetCollectionStoreResolver(
            new ResolvedRulesPersistenceOptions(RulesPersistenceProvider.Marten, TestDatabase.Marten, string.Empty, false));
        var martenStore = Assert.IsType<MartenRuleSetCollectionStore<Person, int>>(marten.GetStore<Person, int>());
        Assert.Same(martenStore.DocumentStore, ((MartenRuleSetCollectionStore<Person, string>)marten.GetStore<Person, string>()).DocumentStore);
        Assert.IsType<MartenRuleSetCollectionHistoryStore<Person, int>>(marten.GetHistoryStore<Person, int>());

        // A one-space Polecat string fails only when a store is first requested, not when the
        // resolver is built.
        using var emptyPolecat = new ConfiguredRuleSetCollectionStoreResolver(
            new ResolvedRulesPersistenceOptions(RulesPersistenceProvider.Polecat, TestDatabase.Marten, " ", false));
        Assert.Throws<InvalidOperationException>(() => emptyPolecat.GetStore<Person, int>());
        Assert.Throws<ArgumentNullException>(() => new ConfiguredRuleSetCollectionStoreResolver(null!));
    }
}
