/* Stand-in for the game's ObjectDB (the item database: item prefabs, recipes, status effects, looked up by name
   or name hash) and for Recipe (what an item is crafted from, and where). */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    private int m_registeredCount = -1;

    static ObjectDB() { EngineLoop.OnReset += () => instance = null; }

    /// <summary>Takes the host's item prefabs (those with an ItemDrop) and the items' status effects, and registers them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (GameHost.ItemPrefabs != null)
            foreach (GameObject prefab in GameHost.ItemPrefabs)
                if (prefab != null && prefab.GetComponent<ItemDrop>() != null && !m_items.Contains(prefab)) m_items.Add(prefab);
        foreach (StatusEffect effect in ItemPrefabs.StatusEffects)
            if (effect != null && !m_StatusEffects.Contains(effect)) m_StatusEffects.Add(effect);
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Copies the items, recipes and status effects of another database into this one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    /// <summary>Rebuilds the name-hash lookup from m_items; each item prefab's data learns its own prefab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject prefab in m_items)
        {
            if (prefab == null) continue;
            m_itemByHash[prefab.name.GetStableHashCode()] = prefab;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop != null) drop.m_itemData.m_dropPrefab = prefab;
        }
        m_registeredCount = m_items.Count;
    }

    private void Refresh()
    {
        if (m_registeredCount != m_items.Count) UpdateRegisters();
    }

    public GameObject GetItemPrefab(string name) => name == null ? null : GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        Refresh();
        return m_itemByHash.TryGetValue(hash, out GameObject prefab) && prefab != null ? prefab : null;
    }

    /// <summary>The status effect whose name hash is given, or null.</summary>
    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_StatusEffects)
            if (effect != null && effect.NameHash() == nameHash) return effect;
        return null;
    }

    /// <summary>The enabled recipe that makes this item (matched by the item's shared name), or null.</summary>
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        if (item == null) return null;
        foreach (Recipe recipe in m_recipes)
            if (recipe != null && recipe.m_enabled && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)
                return recipe;
        return null;
    }
}

/// <summary>What an item is crafted from (m_resources, their amounts per quality level), how many it makes and at
/// which station and level.</summary>
public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
