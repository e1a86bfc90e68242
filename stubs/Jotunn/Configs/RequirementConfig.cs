/* Stand-in for Jotunn's RequirementConfig: one ingredient of a recipe or piece, by item prefab name; turned into the
   game's Piece.Requirement once the item exists in ObjectDB. */
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public RequirementConfig() { }

        public RequirementConfig(string item, int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        /// <summary>The game's requirement, with the item looked up in ObjectDB; null when there is no such item.</summary>
        internal Piece.Requirement GetRequirement()
        {
            GameObject prefab = ObjectDB.instance != null && !string.IsNullOrEmpty(Item) ? ObjectDB.instance.GetItemPrefab(Item) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Logger.LogWarning($"Requirement item {Item} not found; the requirement is left out.");
                return null;
            }
            return new Piece.Requirement { m_resItem = drop, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }

        internal static Piece.Requirement[] GetRequirements(RequirementConfig[] requirements)
        {
            var list = new System.Collections.Generic.List<Piece.Requirement>();
            foreach (RequirementConfig config in requirements ?? new RequirementConfig[0])
            {
                Piece.Requirement requirement = config?.GetRequirement();
                if (requirement != null) list.Add(requirement);
            }
            return list.ToArray();
        }
    }
}
