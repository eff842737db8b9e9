/*
 * Lists the kinds of stored entity; only one exists, with value 0.
 */
namespace LanriNia.RulesEngine;

public enum EntityType
{
    RuleSetCollection = 0
}
