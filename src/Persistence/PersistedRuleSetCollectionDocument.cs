/*
 * Holds a rule set collection as serialized JSON, labelled with its name and input and output type
 * names.
 */
namespace LanriNia.RulesEngine.Persistence;

public class PersistedRuleSetCollectionDocument
{
	public Guid Id { get; set; }

	public string Name { get; set; } = string.Empty;

	public string InputTypeName { get; set; } = string.Empty;

	public string OutputTypeName { get; set; } = string.Empty;

	public string PayloadJson { get; set; } = string.Empty;
}
