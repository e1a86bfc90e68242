/* Stand-in for the game's ItemDrop: an item lying in the world (stack, quality and durability kept on its ZDO),
   its ItemData (one stack of an item) and the SharedData that every stack of the same item shares. */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>Every item lying in the world.</summary>
    public static List<ItemDrop> s_instances = new List<ItemDrop>();

    private static readonly int StackKey = "stack".GetStableHashCode();
    private static readonly int QualityKey = "quality".GetStableHashCode();
    private static readonly int DurabilityKey = "durability".GetStableHashCode();
    private static readonly int VariantKey = "variant".GetStableHashCode();

    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    static ItemDrop() { EngineLoop.OnReset += () => s_instances.Clear(); }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
        // The drop knows the item prefab it is a copy of, as the game does.
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        if (m_nview != null && m_nview.IsValid())
        {
            if (m_nview.GetZDO().GetInt(StackKey, 0) > 0) Load();
            else Save();
        }
    }

    private void OnDestroy() => s_instances.Remove(this);

    /// <summary>Writes the stack, quality, durability and variant to the ZDO (owner only).</summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(StackKey, m_itemData.m_stack);
        zdo.Set(QualityKey, m_itemData.m_quality);
        zdo.Set(DurabilityKey, m_itemData.m_durability);
        zdo.Set(VariantKey, m_itemData.m_variant);
    }

    /// <summary>Reads what Save wrote.</summary>
    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = Mathf.Max(1, zdo.GetInt(StackKey, m_itemData.m_stack));
        m_itemData.m_quality = Mathf.Max(1, zdo.GetInt(QualityKey, m_itemData.m_quality));
        m_itemData.m_durability = zdo.GetFloat(DurabilityKey, m_itemData.m_durability);
        m_itemData.m_variant = zdo.GetInt(VariantKey, m_itemData.m_variant);
    }

    /// <summary>True when this machine may pick the item up: it owns the item's ZDO (or the item has none).</summary>
    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (m_nview == null || !m_nview.IsValid()) return true;
        return m_nview.IsOwner();
    }

    /// <summary>Asks for ownership of the item's ZDO; on one machine it is taken at once.</summary>
    public void RequestOwn()
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.IsOwner()) return;
        m_nview.ClaimOwnership();
    }

    /// <summary>Moves the item into the user's inventory and removes it from the world; false when it doesn't fit.</summary>
    public bool Pickup(Humanoid user)
    {
        if (user == null || !CanPickup()) return false;
        Inventory inventory = user.GetInventory();
        if (inventory == null || !inventory.CanAddItem(m_itemData) || !inventory.AddItem(m_itemData.Clone())) return false;
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
        return true;
    }

    public string GetHoverText()
    {
        string text = m_itemData.m_shared.m_name;
        if (m_itemData.m_quality > 1) text += "[" + m_itemData.m_quality.ToString(CultureInfo.InvariantCulture) + "]";
        if (m_itemData.m_stack > 1) text += " x" + m_itemData.m_stack.ToString(CultureInfo.InvariantCulture);
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    public string GetHoverName() => m_itemData.m_shared.m_name;

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && Pickup(user);

    public bool UseItem(Humanoid user, ItemData item) => false;

    /// <summary>Puts a copy of the item into the world as its drop prefab, with the given amount (the item's own
    /// stack when amount is 0 or less).</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    /// <summary>One stack of an item: how many, which quality, its wear and where it sits in an inventory.</summary>
    [Serializable]
    public partial class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public float m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos = Vector2i.zero;
        public GameObject m_dropPrefab;
        public float m_lastAttackTime;

        /// <summary>A copy of this stack; the SharedData stays shared, as in the game.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public float GetArmor() => GetArmor(m_quality);
        public float GetArmor(int quality) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);

        /// <summary>The item's tooltip text (unlocalised $ tokens): description, then its numbers at the given
        /// quality.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool shortTooltip = false)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            SharedData s = item.m_shared;
            StringBuilder text = new StringBuilder();
            text.Append(s.m_description);
            if (shortTooltip) return text.ToString();
            text.Append('\n');
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (s.m_maxStackSize > 1)
                text.Append("\n$item_weight: <color=orange>").Append((s.m_weight * stack).ToString("0.0", c)).Append("</color>");
            else
                text.Append("\n$item_weight: <color=orange>").Append(s.m_weight.ToString("0.0", c)).Append("</color>");
            if (s.m_maxQuality > 1 && !crafting)
                text.Append("\n$item_quality: <color=orange>").Append(qualityLevel.ToString(c)).Append("</color>");
            if (s.m_useDurability)
            {
                float max = item.GetMaxDurability(qualityLevel);
                float current = crafting ? max : item.m_durability;
                text.Append("\n$item_durability: <color=orange>").Append(Mathf.CeilToInt(current).ToString(c)).Append('/')
                    .Append(Mathf.CeilToInt(max).ToString(c)).Append("</color>");
            }
            if (s.m_food > 0f || s.m_foodStamina > 0f)
            {
                text.Append("\n$item_food_health: <color=orange>").Append(s.m_food.ToString("0", c)).Append("</color>");
                text.Append("\n$item_food_stamina: <color=orange>").Append(s.m_foodStamina.ToString("0", c)).Append("</color>");
                text.Append("\n$item_food_duration: <color=orange>").Append((s.m_foodBurnTime / 60f).ToString("0", c)).Append("m</color>");
                text.Append("\n$item_food_regen: <color=orange>").Append(s.m_foodRegen.ToString("0", c)).Append(" hp/tick</color>");
            }
            float armor = item.GetArmor(qualityLevel);
            if (armor > 0f)
                text.Append("\n$item_armor: <color=orange>").Append(armor.ToString("0", c)).Append("</color>");
            if (s.m_movementModifier != 0f)
                text.Append("\n$item_movement_modifier: <color=orange>").Append((s.m_movementModifier * 100f).ToString("+0;-0", c)).Append("%</color>");
            if (s.m_fullAdrenalineSE != null)
                text.Append("\n$item_fulladrenaline: <color=orange>").Append(s.m_maxAdrenaline.ToString("0", c)).Append("</color>");
            return text.ToString();
        }

        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9,
            Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17,
            Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }

        public enum AiTarget { Enemy, FriendHurt, Friend }

        /// <summary>What every stack of one item has in common: name, type, icons and stats.</summary>
        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public HitData.DamageTypes m_damages;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public float m_movementModifier;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_fullAdrenalineSE;
            public float m_maxAdrenaline;
            public float m_food;
            public float m_foodStamina;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public AiTarget m_aiTargetType = AiTarget.Enemy;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
            public bool m_aiInvertAngleCheck;
            /// <summary>The pieces a building tool (the hammer) builds.</summary>
            public PieceTable m_buildPieces;
        }
    }
}
