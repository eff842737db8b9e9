// A user's view of the library: persistence resolved from environment variables, a rule
// collection stored and loaded back, and a customer from the command line evaluated against it.
// Run: dotnet run --project example -- <country> <age>
using LanriNia.RulesEngine;
using LanriNia.RulesEngine.Diagnostics;
using LanriNia.RulesEngine.Persistence;
using LanriNia.RulesEngine.Rules;
using Microsoft.Extensions.Configuration;

var configuration = new ConfigurationBuilder().AddEnvironmentVariables().Build();
var options = RulesPersistenceConfigurationResolver.Resolve(configuration, "Development");
await using var resolver = new ConfiguredRuleSetCollectionStoreResolver(options);
var engine = new RulesEngine(resolver);

// A fixed Id makes each run replace the stored collection instead of adding another.
var shipping = new RuleSetCollection<Customer, int> { Id = new Guid("5a1e5c0d-0000-4000-8000-000000000001"), Name = "shipping" };
shipping.AddVariable("homeCountry", "NL");
shipping.AddRuleSet([Rule<Customer>.CreateWithVariable("Country", "==", "homeCountry")], 1);
shipping.AddRuleSet([new Rule<Customer> { Field = "Country", Operator = "IS IN", Value = "BE,DE,FR,LU" }], 2);
shipping.AddRuleSet([new Rule<Customer> { Field = "Age", Operator = ">=", Value = 18 }], 3);
engine.AddCollection(shipping);

engine.LoadCollections<Customer, int>();
var loaded = engine.GetCollection<Customer, int>("shipping")!;
var customer = new Customer { Country = args.ElementAtOrDefault(0) ?? "NL", Age = int.Parse(args.ElementAtOrDefault(1) ?? "30") };

Console.WriteLine($"Provider: {options.Provider}; shipping zone for {customer.Country}, {customer.Age}: {loaded.EvaluateFirst(customer)} (0: none)");
foreach (var set in RuleDiagnostics.EvaluateCollection(loaded, customer).RuleSetResults)
{
    foreach (var rule in set.RuleResults)
    {
        Console.WriteLine($"  zone {set.ResultLabel}: {rule.TargetName} {rule.Operator} {rule.ExpectedDisplay} on {rule.ActualDisplay}: {(rule.Passed ? "passed" : rule.FailureReason)}");
    }
}

public class Customer
{
    public string Country { get; set; } = string.Empty;
    public int Age { get; set; }
}
