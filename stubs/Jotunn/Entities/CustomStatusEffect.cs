/* Stand-in for Jotunn's CustomStatusEffect: a status effect made by a mod, handed to ObjectDB's status effects by
   the item manager. */
namespace Jotunn.Entities
{
    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }

        public StatusEffect StatusEffect { get; set; }
        public bool FixReference { get; set; }

        public override string ToString() => StatusEffect != null ? StatusEffect.name : base.ToString();
    }
}
