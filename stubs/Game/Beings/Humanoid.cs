/* Stand-in for the game's Humanoid class (a Character that carries an inventory and weapons: creatures' attacks are
   items in m_defaultItems, given to the inventory on wake) and for Attack (one swing of the current weapon: its damage
   lands on the enemies in reach in front, at once) and ZSyncAnimation (keeps the triggers and values it is set). */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public EffectList m_consumeItemEffects = new EffectList();
    public EffectList m_equipEffects = new EffectList();
    public ItemDrop.ItemData m_unarmedWeapon;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public Inventory m_inventory;
    public Attack m_currentAttack;
    public Attack m_previousAttack;
    public bool m_defaultItemsGiven;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        GiveDefaultItems();
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_currentAttack != null && m_currentAttack.Update(Time.fixedDeltaTime))
        {
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
        }
    }

    /// <summary>Each default item's data goes into the inventory (the drop prefab kept); armour and shields are put on.</summary>
    public void GiveDefaultItems()
    {
        if (m_defaultItemsGiven) return;
        m_defaultItemsGiven = true;
        foreach (GameObject prefab in m_defaultItems)
        {
            if (prefab == null || !prefab.TryGetComponent(out ItemDrop drop)) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            if (!m_inventory.AddItem(item)) continue;
            if (!IsWeapon(item)) EquipItem(item, false);
        }
    }

    public static bool IsWeapon(ItemDrop.ItemData item) =>
        item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon
            or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.Attach_Atgeir or ItemDrop.ItemData.ItemType.Torch;

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem ?? m_unarmedWeapon;

    /// <summary>
    /// triggerEquipEffects is ignored in this stub and m_equipEffects is never created, unlike the
    /// game's Humanoid, which plays its equip effects when the flag is true.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.GetAllItems().Contains(item)) return false;
        if (IsWeapon(item))
        {
            if (m_rightItem != null) m_rightItem.m_equipped = false;
            m_rightItem = item;
        }
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest)
        {
            if (m_chestItem != null) m_chestItem.m_equipped = false;
            m_chestItem = item;
        }
        else
        {
            if (m_leftItem != null) m_leftItem.m_equipped = false;
            m_leftItem = item;
        }
        item.m_equipped = true;
        return true;
    }

    /// <summary>
    /// triggerEquipEffects is ignored here as in EquipItem, while the game's Humanoid plays its
    /// equip effects on unequip when the flag is true.
    /// </summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        item.m_equipped = false;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (m_rightItem == item || m_leftItem == item || m_chestItem == item);

    public override bool InAttack() => m_currentAttack != null;

    /// <summary>Starts a swing of the current weapon when not already swinging; false when there is none.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        var attack = new Attack();
        if (!attack.Start(this, weapon, target, secondaryAttack)) return false;
        m_currentAttack = attack;
        m_lastAttackTime = Time.time;
        weapon.m_lastAttackTime = Time.time;
        return true;
    }
}

/// <summary>One swing: the weapon's damage to every enemy body whose centre is in reach ahead, then a short recovery.</summary>
public partial class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public float m_attackRange = 2f;
    public float m_attackAngle = 90f;
    public float m_duration = 0.5f;
    public float m_time;
    public List<Character> m_hits = new List<Character>();

    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Character target, bool secondaryAttack)
    {
        m_character = character;
        m_weapon = weapon;
        m_attackRange = Mathf.Max(weapon.m_shared.m_aiAttackRange, 0.5f);
        Vector3 forward = character.transform.forward;
        foreach (Character other in new List<Character>(Character.GetAllCharacters()))
        {
            if (other == null || other == character || other.IsDead() || !BaseAI.IsEnemy(character, other)) continue;
            Vector3 to = other.transform.position - character.transform.position;
            to.y = 0f;
            if (to.magnitude - other.GetRadius() > m_attackRange + character.GetRadius()) continue;
            if (to.sqrMagnitude > 0.0001f && Vector3.Angle(forward, to) > m_attackAngle) continue;
            var hit = new HitData
            {
                m_damage = weapon.m_shared.m_damages,
                m_point = other.GetCenterPoint(),
                m_dir = to.sqrMagnitude > 0.0001f ? to.normalized : forward,
                m_hitType = character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
            };
            hit.SetAttacker(character);
            character.GetSEMan().ModifyAttack(Skills.SkillType.None, ref hit);
            m_hits.Add(other);
            other.Damage(hit);
        }
        return true;
    }

    /// <summary>True once the swing is over.</summary>
    public bool Update(float dt)
    {
        m_time += dt;
        return m_time >= m_duration;
    }
}

/// <summary>Stand-in for the game's animation sync: keeps what it is set.</summary>
public partial class ZSyncAnimation : MonoBehaviour
{
    public Dictionary<string, float> m_values = new Dictionary<string, float>();
    public List<string> m_triggers = new List<string>();

    public void Awake()
    {
        m_values = new Dictionary<string, float>();
        m_triggers = new List<string>();
    }

    /// <summary>
    /// The trigger name is only recorded in this stub, whereas the game's ZSyncAnimation passes
    /// triggers and values on to the Animator.
    /// </summary>
    public void SetTrigger(string name) => m_triggers.Add(name);
    public void SetBool(string name, bool value) => m_values[name] = value ? 1f : 0f;
    public void SetFloat(string name, float value) => m_values[name] = value;
    public void SetSpeed(float speed) => m_values["speed"] = speed;
}
