/*
 * Base class whose only state is a settable EntityType value.
 */
namespace LanriNia.RulesEngine
{
    public class MartenDBEntity
    {
        public EntityType EntityType { get; set; }
    }
}
