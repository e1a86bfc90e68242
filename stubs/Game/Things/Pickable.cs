/* Stand-in for the game's Pickable (something picked by hand: berries, mushrooms, flax; picked state kept on its
   ZDO, regrows after its respawn time) and DropTable (a weighted list of what may drop, rolled with
   UnityEngine.Random). */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Pickable : MonoBehaviour, Hoverable, Interactable
{
    private static readonly int PickedKey = "picked".GetStableHashCode();
    private static readonly int PickedTimeKey = "picked_time".GetStableHashCode();

    public GameObject m_hideWhenPicked;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public float m_spawnOffset = 0.5f;
    public float m_aggravateRange;
    public bool m_tarPreventsPicking;
    public EffectList m_pickEffector = new EffectList();
    /// <summary>0 when picking is switched off.</summary>
    public int m_enabled = 1;
    public bool m_picked;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        SetPicked(m_nview.GetZDO().GetBool(PickedKey, false));
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        bool picked = zdo.GetBool(PickedKey, false);
        if (picked != m_picked) SetPicked(picked);
        // Regrows once its respawn time has passed since it was picked.
        if (m_picked && m_respawnTimeMinutes > 0f && m_nview.IsOwner() && Time.time - zdo.GetFloat(PickedTimeKey, 0f) >= m_respawnTimeMinutes * 60f)
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", false);
    }

    public bool CanBePicked() => m_enabled != 0 && !m_picked && m_nview != null && m_nview.IsValid();

    public string GetHoverName() => !string.IsNullOrEmpty(m_overrideName) ? m_overrideName
        : m_itemPrefab != null && m_itemPrefab.TryGetComponent(out ItemDrop drop) ? drop.m_itemData.m_shared.m_name : name;

    public string GetHoverText()
    {
        if (m_picked || m_enabled == 0) return "";
        return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    /// <summary>Asks the owner to pick it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_nview == null || !m_nview.IsValid() || m_enabled == 0 || m_picked) return false;
        if (m_tarPreventsPicking && TryGetComponent(out Floating floating) && floating.IsInTar())
        {
            if (character is Player player) player.Message(MessageHud.MessageType.Center, "$hud_itemstucktar");
            return true;
        }
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>On the owner: drops the item (scaled like other drops unless m_dontScale) and the extra drops,
    /// plays the pick effect and marks it picked everywhere.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Pick(long sender, int bonus)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_picked) return;
        int amount = m_dontScale ? m_amount : Mathf.Max(m_minAmountScaled, Game.instance != null ? Game.instance.ScaleDrops(m_itemPrefab, m_amount) : m_amount);
        int offset = 0;
        for (int i = 0; i < amount + bonus; i++) Drop(m_itemPrefab, offset++, 1);
        if (!m_extraDrops.IsEmpty())
            foreach (ItemDrop.ItemData extra in m_extraDrops.GetDropListItems())
                Drop(extra.m_dropPrefab, offset++, extra.m_stack);
        m_pickEffector.Create(transform.position, Quaternion.identity);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
    }

    private void RPC_SetPicked(long sender, bool picked) => SetPicked(picked);

    /// <summary>Records the picked state (on the ZDO, by the owner) and hides what shows it unpicked.</summary>
    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        if (picked && !zdo.GetBool(PickedKey, false)) zdo.Set(PickedTimeKey, Time.time);
        zdo.Set(PickedKey, picked);
    }

    /// <summary>Puts a stack of the prefab's item into the world just above the pickable, spread by offset.</summary>
    public void Drop(GameObject prefab, int offset, int stack)
    {
        if (prefab == null) return;
        Vector3 position = transform.position + Vector3.up * m_spawnOffset + new Vector3(0.2f * offset, 0f, 0f);
        GameObject copy = Instantiate(prefab, position, Quaternion.identity);
        ItemDrop drop = copy.GetComponent<ItemDrop>();
        if (drop == null) return;
        drop.m_itemData.m_stack = stack;
        drop.Save();
    }
}

/// <summary>What may drop: each roll picks one entry by weight, with a stack size between its min and max.</summary>
[Serializable]
public partial class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public bool IsEmpty() => m_drops.Count == 0;

    /// <summary>One roll of the table: nothing when the chance fails, otherwise m_dropMin..m_dropMax picks by
    /// weight (each entry once at most when m_oneOfEach), each as a stack of its item.</summary>
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return items;
        List<DropData> left = new List<DropData>(m_drops);
        int count = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < count && left.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData d in left) total += d.m_weight;
            float roll = UnityEngine.Random.Range(0f, total);
            DropData chosen = left[left.Count - 1];
            foreach (DropData d in left)
            {
                if (roll <= d.m_weight) { chosen = d; break; }
                roll -= d.m_weight;
            }
            if (m_oneOfEach) left.Remove(chosen);
            ItemDrop drop = chosen.m_item != null ? chosen.m_item.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = chosen.m_item;
            int min = Mathf.Max(1, chosen.m_stackMin);
            item.m_stack = UnityEngine.Random.Range(min, Mathf.Max(min, chosen.m_stackMax) + 1);
            items.Add(item);
        }
        return items;
    }
}
