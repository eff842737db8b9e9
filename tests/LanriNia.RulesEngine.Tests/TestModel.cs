/*
 * Defines the Person model and Tier enum that rules are evaluated against, and reads the
 * PostgreSQL connection string for the database tests from an environment variable.
 */
namespace LanriNia.RulesEngine.Tests;

public enum Tier
{
    /// <summary>
    /// Tier starts at 1, so an unset Tier is 0 and equals no named member.
    /// </summary>
    Bronze = 1,
    Silver = 2,
    Gold = 3
}

public class Person
{
    public string Name { get; set; } = string.Empty;
    public int Age { get; set; }
    public int? Score { get; set; }
    public decimal Balance { get; set; }
    public DateTime JoinedOn { get; set; }
    public bool IsMember { get; set; }
    public Tier Tier { get; set; }
}

public static class TestDatabase
{
    /// <summary>The PostgreSQL server that .ci/run starts, or one already up (see README).</summary>
    public static string Marten => Environment.GetEnvironmentVariable("ConnectionStrings__marten")
        ?? throw new InvalidOperationException("Set ConnectionStrings__marten to a PostgreSQL connection string.");
}
