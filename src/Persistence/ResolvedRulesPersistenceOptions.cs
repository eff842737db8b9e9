namespace LanriNia.RulesEngine.Persistence;

/// <summary>
/// Immutable snapshot of resolved configuration used to register rules persistence services.
/// </summary>
/// <param name="Provider">Active persistence backend.</param>
/// <param name="MartenConnectionString">Effective Marten/PostgreSQL connection string.</param>
/// <param name="PolecatConnectionString">Effective Polecat/SQL Server connection string.</param>
/// <param name="PolecatUseNativeJsonType">
/// When <c>true</c>, the Polecat integration uses the native JSON column type
/// instead of <c>nvarchar(max)</c>.
/// </param>
public sealed record ResolvedRulesPersistenceOptions(
    RulesPersistenceProvider Provider,
    string MartenConnectionString,
    string PolecatConnectionString,
    bool PolecatUseNativeJsonType);
