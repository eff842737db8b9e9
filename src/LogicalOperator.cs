/*
 * Combines sub-rule results in a composite rule: AND requires all, OR requires any.
 */
namespace LanriNia.RulesEngine;

public enum LogicalOperator
{
    AND, OR
}
