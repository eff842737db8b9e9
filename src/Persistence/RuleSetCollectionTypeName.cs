/*
 * Names a type by its assembly-qualified, else full, else simple name.
 */
namespace LanriNia.RulesEngine.Persistence;

internal static class RuleSetCollectionTypeName
{
    public static string For(Type type)
        => type.AssemblyQualifiedName ?? type.FullName ?? type.Name;
}
