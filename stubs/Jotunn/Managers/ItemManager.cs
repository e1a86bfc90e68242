/* Stand-in for Jotunn's ItemManager: keeps the custom items and status effects that mods add and puts them into the
   game's ObjectDB (items, recipes with their station and ingredients looked up by name, status effects) and the item
   prefabs into ZNetScene, at once when ObjectDB is awake and again whenever the vanilla prefabs become available. */
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private static ItemManager _instance;

        static ItemManager() { UnityEngine.EngineLoop.OnReset += () => _instance = null; }

        public static ItemManager Instance => _instance ??= new ItemManager();

        internal readonly List<CustomItem> Items = new List<CustomItem>();
        internal readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || customItem.ItemPrefab == null || customItem.ItemDrop == null)
            {
                Logger.LogError($"Custom item {customItem} has no prefab or no ItemDrop; it is not added.");
                return false;
            }
            if (Items.Exists(i => i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                Logger.LogWarning($"Custom item {customItem} was already added.");
                return false;
            }
            Items.Add(customItem);
            if (ObjectDB.instance != null && !PrefabManager.Raising) Register();
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect?.StatusEffect == null)
            {
                Logger.LogError("Custom status effect has no StatusEffect; it is not added.");
                return false;
            }
            if (StatusEffects.Exists(s => s.StatusEffect.name == customStatusEffect.StatusEffect.name))
            {
                Logger.LogWarning($"Custom status effect {customStatusEffect} was already added.");
                return false;
            }
            StatusEffects.Add(customStatusEffect);
            if (ObjectDB.instance != null && !PrefabManager.Raising) Register();
            return true;
        }

        /// <summary>Puts the items not yet in the live ObjectDB into it and ZNetScene; their recipes are filled after
        /// all of them are in, so one item's recipe can ask for another.</summary>
        internal void Register()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            List<CustomItem> fresh = Items.FindAll(i => i.RegisteredIn != db);
            foreach (CustomItem item in fresh)
            {
                if (!db.m_items.Contains(item.ItemPrefab))
                {
                    if (db.GetItemPrefab(item.ItemPrefab.name) != null)
                        Logger.LogWarning($"An item called {item.ItemPrefab.name} already exists in ObjectDB; the custom one is not added.");
                    else
                        db.m_items.Add(item.ItemPrefab);
                }
                PrefabManager.AddToZNetScene(item.ItemPrefab);
            }
            foreach (CustomItem item in fresh)
            {
                item.RegisteredIn = db;
                if (item.Recipe == null) continue;
                item.Recipe.m_craftingStation = PrefabManager.GetCraftingStation(item.Config.CraftingStation);
                item.Recipe.m_resources = Configs.RequirementConfig.GetRequirements(item.Config.Requirements);
                if (!db.m_recipes.Contains(item.Recipe)) db.m_recipes.Add(item.Recipe);
            }
            foreach (CustomStatusEffect effect in StatusEffects)
                if (!db.m_StatusEffects.Contains(effect.StatusEffect)) db.m_StatusEffects.Add(effect.StatusEffect);
        }
    }
}
