/* Stand-in for Jotunn's PrefabManager: the OnVanillaPrefabsAvailable event, and the cloning of vanilla prefabs for
   custom items and pieces (the copies live, inactive, under the "Jotunn_PrefabContainer" object). Stand-in only:
   the host calls Instance.RaiseVanillaPrefabsAvailable() once ZNetScene and ObjectDB are awake; it raises the event
   and then registers every custom item, piece, status effect and translation with the game. An engine reset drops
   the handlers and the container. */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager _instance;
        private static GameObject _container;

        static PrefabManager()
        {
            EngineLoop.OnReset += () => { OnVanillaPrefabsAvailable = null; _instance = null; _container = null; };
        }

        public static PrefabManager Instance => _instance ??= new PrefabManager();

        /// <summary>Raised once the vanilla prefabs can be found and copied.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Stand-in only: raises OnVanillaPrefabsAvailable (each handler on its own, as Jotunn does), then
        /// puts every custom item, status effect and piece into the live ObjectDB/ZNetScene and piece tables.</summary>
        public void RaiseVanillaPrefabsAvailable()
        {
            Raising = true;
            try
            {
                foreach (Delegate handler in OnVanillaPrefabsAvailable?.GetInvocationList() ?? new Delegate[0])
                {
                    try { ((Action)handler)(); }
                    catch (Exception e) { Logger.LogWarning($"Exception thrown at event OnVanillaPrefabsAvailable in {handler.Method.DeclaringType}.{handler.Method.Name}:\n{e}"); }
                }
            }
            finally { Raising = false; }
            ItemManager.Instance.Register();
            PieceManager.Instance.Register();
            LocalizationManager.Instance.PushToGame();
        }

        /// <summary>True while the event's handlers run: what they add is registered after all of them ran.</summary>
        internal static bool Raising { get; private set; }

        /// <summary>The inactive object that holds the copies, so that none of them wakes.</summary>
        internal static Transform Container
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("Jotunn_PrefabContainer");
                    _container.SetActive(false);
                    Object.DontDestroyOnLoad(_container);
                }
                return _container.transform;
            }
        }

        /// <summary>A vanilla (or already registered custom) prefab by name: ObjectDB's items first, then ZNetScene.</summary>
        internal GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject found = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (found == null && ZNetScene.instance != null) found = ZNetScene.instance.GetPrefab(name);
            return found;
        }

        /// <summary>A copy of the named prefab under a new name, inactive in the container; null when there is no such prefab.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                Logger.LogWarning($"Failed to clone {baseName} as {name}: the prefab was not found.");
                return null;
            }
            GameObject clone = Object.Instantiate(source, Container);
            clone.name = name;
            return clone;
        }

        /// <summary>Puts a prefab into ZNetScene's lists by name, unless it is there already.</summary>
        internal static void AddToZNetScene(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs.Contains(prefab)) return;
            int hash = prefab.name.GetStableHashCode();
            if (scene.m_namedPrefabs.TryGetValue(hash, out GameObject other) && other != null && other != prefab)
            {
                Logger.LogWarning($"Prefab {prefab.name} already exists in ZNetScene; the custom one is not added.");
                return;
            }
            scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[hash] = prefab;
        }

        /// <summary>A crafting station by its prefab name, e.g. "piece_workbench"; null for none or an unknown name.</summary>
        internal static CraftingStation GetCraftingStation(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            CraftingStation station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            if (station == null) Logger.LogWarning($"Crafting station {name} not found.");
            return station;
        }
    }
}
