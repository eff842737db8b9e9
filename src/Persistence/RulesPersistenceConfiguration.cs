using Microsoft.Extensions.Configuration;

namespace LanriNia.RulesEngine.Persistence;

/// <summary>
/// Configuration options for rules persistence.
/// </summary>
public sealed class RulesPersistenceOptions
{
    /// <summary>
    /// Gets or sets the rules persistence backend to use.
    /// </summary>
    public RulesPersistenceProvider Provider { get; set; } = RulesPersistenceProvider.Marten;

    /// <summary>
    /// Gets or sets the Marten connection string.
    /// </summary>
    public string MartenConnectionString { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the Vault secret name used for Marten connection string lookup.
    /// </summary>
    public string MartenVaultSecretName { get; set; } = "MartenDB-ConnectionString";

    /// <summary>
    /// Gets or sets an explicit Polecat connection string.
    /// </summary>
    public string PolecatConnectionString { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the Vault secret name used for Polecat connection string lookup.
    /// </summary>
    public string PolecatVaultSecretName { get; set; } = "PolecatDB-ConnectionString";

    /// <summary>
    /// Gets or sets an explicit connection string name override for Polecat resolution.
    /// </summary>
    public string? PolecatConnectionStringName { get; set; }

    /// <summary>
    /// Gets or sets whether Polecat should use the native JSON type.
    /// </summary>
    public bool PolecatUseNativeJsonType { get; set; }
}

/// <summary>
/// Resolves rules persistence options from configuration and secret sources.
/// </summary>
public static class RulesPersistenceConfigurationResolver
{
    /// <summary>
    /// Resolves the effective rules persistence configuration.
    /// </summary>
    /// <param name="configuration">The application configuration.</param>
    /// <param name="environmentName">The current environment name.</param>
    /// <param name="vaultValueResolver">Optional resolver for Vault-backed secrets by secret name.</param>
    /// <param name="martenSecretValueResolver">Optional resolver for Marten secrets by secret name.</param>
    /// <returns>The resolved rules persistence configuration.</returns>
    public static ResolvedRulesPersistenceOptions Resolve(
        IConfiguration configuration,
        string environmentName,
        Func<string, string?>? vaultValueResolver = null,
        Func<string, string?>? martenSecretValueResolver = null)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // The options are read fresh from the "RulesPersistence" section on each call, with unset
        // keys keeping the class defaults.
        var options = BuildOptions(configuration);
        // Only the active provider's connection string is resolved, so a missing string for the
        // unused provider never throws.
        var resolvedMartenConnectionString = options.Provider == RulesPersistenceProvider.Marten
            ? ResolveMartenConnectionString(configuration, options, martenSecretValueResolver)
            : string.Empty;

        // Polecat gets null when inactive, while Marten gets an empty string.
        var resolvedPolecatConnectionString = options.Provider == RulesPersistenceProvider.Polecat
            ? ResolvePolecatConnectionString(configuration, environmentName, options, vaultValueResolver)
            : null;

        return new ResolvedRulesPersistenceOptions(
            options.Provider,
            resolvedMartenConnectionString,
            resolvedPolecatConnectionString,
            options.PolecatUseNativeJsonType);
    }

    private static RulesPersistenceOptions BuildOptions(IConfiguration configuration)
    {
        var options = new RulesPersistenceOptions();

        var section = configuration.GetSection("RulesPersistence");
        var providerValue = section["Provider"];
        // An unknown or blank Provider value is silently ignored and leaves the default, Marten,
        // in place.
        if (!string.IsNullOrWhiteSpace(providerValue) &&
            Enum.TryParse<RulesPersistenceProvider>(providerValue, ignoreCase: true, out var parsedProvider))
        {
            options.Provider = parsedProvider;
        }

        options.MartenConnectionString = section["MartenConnectionString"] ?? string.Empty;
        // The secret names keep their defaults when the key is absent, but an empty string in
        // configuration replaces them and turns off the vault lookup.
        options.MartenVaultSecretName = section["MartenVaultSecretName"] ?? options.MartenVaultSecretName;
        options.PolecatConnectionString = section["PolecatConnectionString"] ?? string.Empty;
        options.PolecatVaultSecretName = section["PolecatVaultSecretName"] ?? options.PolecatVaultSecretName;
        options.PolecatConnectionStringName = section["PolecatConnectionStringName"];
        // An unparsable value, such as "yes", keeps the default of false instead of failing.
        options.PolecatUseNativeJsonType = bool.TryParse(section["PolecatUseNativeJsonType"], out var useNativeJsonType)
            ? useNativeJsonType
            : options.PolecatUseNativeJsonType;

        return options;
    }

    private static string ResolveMartenConnectionString(
        IConfiguration configuration,
        RulesPersistenceOptions options,
        Func<string, string?>? secretValueResolver)
    {
        // Precedence for Marten: explicit setting first, then the secret, then
        // ConnectionStrings:marten.
        var connectionString = FirstNonEmpty(
            options.MartenConnectionString,
            TryResolveSecretValue(secretValueResolver, options.MartenVaultSecretName),
            configuration.GetConnectionString("marten"));

        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new InvalidOperationException(
                "Rules persistence is configured for Marten, but no Marten connection string could be resolved.");
        }

        return connectionString;
    }

    private static string ResolvePolecatConnectionString(
        IConfiguration configuration,
        string environmentName,
        RulesPersistenceOptions options,
        Func<string, string?>? vaultValueResolver)
    {
        // Polecat uses a different order from Marten: the vault secret wins over the explicit
        // setting, then a named override, then "{environment}-polecat-sqldb", then
        // "polecat-sqldb".
        var connectionString = FirstNonEmpty(
            TryResolveSecretValue(vaultValueResolver, options.PolecatVaultSecretName),
            options.PolecatConnectionString,
            ResolveConfiguredConnectionString(configuration, options.PolecatConnectionStringName),
            ResolveConfiguredConnectionString(configuration, BuildPolecatConnectionStringName(environmentName)),
            ResolveConfiguredConnectionString(configuration, "polecat-sqldb"));

        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new InvalidOperationException(
                "Rules persistence is configured for Polecat, but no Polecat connection string could be resolved from vault or configuration.");
        }

        return connectionString;
    }

    private static string? ResolveConfiguredConnectionString(IConfiguration configuration, string? connectionStringName)
    {
        if (string.IsNullOrWhiteSpace(connectionStringName))
        {
            return null;
        }

        return configuration.GetConnectionString(connectionStringName);
    }

    private static string BuildPolecatConnectionStringName(string environmentName)
        => $"{(string.IsNullOrWhiteSpace(environmentName) ? "Production" : environmentName)}-polecat-sqldb";

    private static string? TryResolveSecretValue(Func<string, string?>? secretValueResolver, string? secretName)
    {
        if (secretValueResolver is null || string.IsNullOrWhiteSpace(secretName))
        {
            return null;
        }

        // Any resolver exception is swallowed and treated as no value, so lookup moves on to the
        // next source; the error itself is lost.
        try
        {
            return secretValueResolver(secretName);
        }
        catch
        {
            return null;
        }
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            // Whitespace-only values count as empty and are skipped.
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }
}
