/*
 * Records one action on a named collection, with its serialized payload, type names, UTC time, an
 * optional actor and an optional rollback source entry id.
 */
namespace LanriNia.RulesEngine.Persistence;

public sealed class PersistedRuleSetCollectionHistoryDocument
{
	public Guid Id { get; set; }

	public string CollectionName { get; set; } = string.Empty;

	public string InputTypeName { get; set; } = string.Empty;

	public string OutputTypeName { get; set; } = string.Empty;

	public string PayloadJson { get; set; } = string.Empty;

	public RuleSetCollectionHistoryAction Action { get; set; }

	public DateTime OccurredAtUtc { get; set; }

	public string? Actor { get; set; }

	public Guid? RollbackSourceEntryId { get; set; }
}
