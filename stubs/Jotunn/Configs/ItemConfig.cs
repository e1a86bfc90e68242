/* Stand-in for Jotunn's ItemConfig: the name and description tokens of a custom item and its recipe (crafting
   station by prefab name, minimum station level, requirements). */
using UnityEngine;

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        /// <summary>Writes the name and description into the item's shared data.</summary>
        internal void Apply(GameObject prefab)
        {
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
        }

        /// <summary>A recipe for the item when it has requirements; station and ingredients are filled on registration.</summary>
        internal Recipe CreateRecipe(ItemDrop item)
        {
            if (Requirements == null || Requirements.Length == 0) return null;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.name;
            recipe.m_item = item;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_minStationLevel = MinStationLevel;
            return recipe;
        }
    }
}
