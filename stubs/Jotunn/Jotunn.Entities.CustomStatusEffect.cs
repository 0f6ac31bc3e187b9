// Stand-in for Jotunn (mod library): Jotunn.Entities.CustomStatusEffect, with only the members the mod uses.

namespace Jotunn.Entities
{
    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { StatusEffect = statusEffect; }
        public StatusEffect StatusEffect { get; }
    }
}
