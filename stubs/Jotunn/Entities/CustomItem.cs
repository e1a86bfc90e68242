/* Stand-in for Jotunn's CustomItem: a copy of a vanilla item prefab (found in ObjectDB or ZNetScene) under a new
   name, kept inactive in Jotunn's prefab container, with the ItemConfig's name, description and recipe. */
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (ItemPrefab == null) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop == null)
            {
                Logger.LogError($"CustomItem {name}: {basePrefabName} has no ItemDrop.");
                return;
            }
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            Config = itemConfig ?? new ItemConfig();
            Config.Apply(ItemPrefab);
            Recipe = Config.CreateRecipe(ItemDrop);
        }

        public GameObject ItemPrefab { get; set; }
        public ItemDrop ItemDrop { get; set; }
        /// <summary>The item's recipe, null when the config gave no requirements.</summary>
        public Recipe Recipe { get; private set; }
        internal ItemConfig Config { get; }
        /// <summary>The ObjectDB the item was last put into.</summary>
        internal ObjectDB RegisteredIn;

        public override string ToString() => ItemPrefab != null ? ItemPrefab.name : base.ToString();
    }
}
