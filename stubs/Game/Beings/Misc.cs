/* Stand-ins for smaller game parts around creatures: Skills (skill levels by type, 0..100), Floating and LiquidType
   (liquid surface levels: the liquid volumes that exist, none by default), Ragdoll (the body left by a death that
   keeps the loot and drops it when it goes), CharacterDrop (a creature's loot table, dropped on death), Aoe (an area
   that damages what stands in it every interval) and Projectile.FindHitObject. */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Ride = 110, All = 999,
    }

    public Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public void Awake() => m_levels = new Dictionary<SkillType, float>(m_levels);

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;
    public float GetSkillFactor(SkillType skill) => Mathf.Clamp01(GetSkillLevel(skill) / 100f);
    public void SetSkillLevel(SkillType skill, float level) => m_levels[skill] = Mathf.Clamp(level, 0f, 100f);
    public void RaiseSkill(SkillType skill, float value = 1f) => SetSkillLevel(skill, GetSkillLevel(skill) + value);
}

public enum LiquidType { Water, Tar, All = 10 }

/// <summary>Stand-in only: a box of liquid (water or tar) whose top is the liquid's surface.</summary>
public partial class LiquidVolume : MonoBehaviour
{
    public static readonly List<LiquidVolume> s_volumes = new List<LiquidVolume>();
    public LiquidType m_liquidType = LiquidType.Water;
    public Vector3 m_size = new Vector3(10f, 2f, 10f);

    public void Awake() { if (!s_volumes.Contains(this)) s_volumes.Add(this); }
    public void OnDestroy() => s_volumes.Remove(this);

    public float Surface => transform.position.y + m_size.y / 2f;

    public bool Covers(Vector3 p) =>
        Mathf.Abs(p.x - transform.position.x) <= m_size.x / 2f && Mathf.Abs(p.z - transform.position.z) <= m_size.z / 2f
        && p.y >= transform.position.y - m_size.y / 2f - 0.01f;
}

public partial class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;
    public Collider m_collider;

    /// <summary>The highest surface of the liquid volumes of that type over the point, or -10000 when none.</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        float level = -10000f;
        foreach (LiquidVolume volume in LiquidVolume.s_volumes)
            if (volume != null && (type == LiquidType.All || volume.m_liquidType == type) && volume.Covers(p))
                level = Mathf.Max(level, volume.Surface);
        return level;
    }

    /// <summary>Whether the object stands in tar.</summary>
    public bool IsInTar() => GetLiquidLevel(transform.position, 1f, LiquidType.Tar) > transform.position.y;
}

/// <summary>Stand-in for the game's Projectile: only the lookup of what a collider belongs to.</summary>
public partial class Projectile : MonoBehaviour
{
    /// <summary>The object that takes damage for the collider (its IDestructible's object), else the collider's own.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null) return null;
        var destructible = collider.GetComponentInParent<IDestructible>();
        if (destructible is Component component) return component.gameObject;
        return collider.gameObject;
    }
}

public partial class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();

    public Character m_character;
    public bool m_dropsEnabled = true;

    public void Awake()
    {
        m_character = GetComponent<Character>();
        m_drops = new List<Drop>(m_drops);
    }

    public void Start()
    {
        if (m_character != null) m_character.m_onDeath += OnDeath;
    }

    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;

    /// <summary>Drops the loot at the body's centre (unless a ragdoll took it).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        List<KeyValuePair<GameObject, int>> drops = GenerateDropList();
        Vector3 centerPos = (m_character != null ? m_character.GetCenterPoint() : transform.position) + m_spawnOffset;
        DropItems(drops, centerPos, 0.5f);
    }

    /// <summary>Each drop by its chance, an amount between its min and max, times the level when it scales.</summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? Mathf.Max(1, m_character.GetLevel()) : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null) continue;
            float chance = drop.m_chance;
            if (drop.m_levelMultiplier) chance *= level;
            if (UnityEngine.Random.value > chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= level;
            if (drop.m_onePerPlayer) amount = 1;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    /// <summary>Puts the drops into the world around the centre, within the drop area.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
            for (int i = 0; i < drop.Value; i++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * dropArea;
                GameObject go = Instantiate(drop.Key, centerPos + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
                if (go.TryGetComponent(out ItemDrop item))
                {
                    item.m_itemData.m_stack = 1;
                    item.Save();
                }
            }
    }
}

public partial class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public bool m_dropItems = true;
    public ZNetView m_nview;
    public float m_time;
    public bool m_looted;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Takes over the dead body's loot (kept in the ZDO as the game does).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop)
    {
        if (m_nview == null || !m_nview.IsValid() || characterDrop == null || !m_dropItems) return;
        List<KeyValuePair<GameObject, int>> drops = characterDrop.GenerateDropList();
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_drops, drops.Count);
        for (int i = 0; i < drops.Count; i++)
        {
            zdo.Set("drop_hash" + i, drops[i].Key.name.GetStableHashCode());
            zdo.Set("drop_amount" + i, drops[i].Value);
        }
    }

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_looted) return;
        m_time += Time.deltaTime;
        if (m_time < m_ttl) return;
        m_looted = true;
        SpawnLoot(transform.position);
        m_nview.Destroy();
    }

    /// <summary>Drops the loot it kept around the centre.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnLoot(Vector3 center)
    {
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt(ZDOVars.s_drops, 0);
        if (count <= 0) return;
        var drops = new List<KeyValuePair<GameObject, int>>();
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetInt("drop_hash" + i, 0)) : null;
            if (prefab != null) drops.Add(new KeyValuePair<GameObject, int>(prefab, zdo.GetInt("drop_amount" + i, 0)));
        }
        CharacterDrop.DropItems(drops, center + Vector3.up * 0.75f, 0.5f);
    }
}

public partial class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;
    public float m_hitInterval = 1f;
    public float m_ttl = 4f;
    public bool m_hitOwner;
    public bool m_hitSame;
    public Character m_owner;
    public float m_hitTimer;
    public float m_time;

    public void Update()
    {
        m_hitTimer -= Time.deltaTime;
        if (m_hitTimer > 0f) return;
        m_hitTimer = m_hitInterval;
        CheckHits();
    }

    /// <summary>Damages each damageable thing (once) whose collider is within the radius.</summary>
    public void CheckHits()
    {
        var hitObjects = new HashSet<GameObject>();
        foreach (Collider collider in Physics.OverlapSphere(transform.position, m_radius))
        {
            if (!ShouldHit(collider)) continue;
            GameObject go = Projectile.FindHitObject(collider);
            if (go == null || !hitObjects.Add(go)) continue;
            var hit = new HitData
            {
                m_damage = m_damage,
                m_point = collider.ClosestPoint(transform.position),
                m_dir = (go.transform.position - transform.position).normalized,
                m_hitCollider = collider,
                m_hitType = HitData.HitType.Burning,
            };
            hit.SetAttacker(m_owner);
            go.GetComponent<IDestructible>()?.Damage(hit);
        }
    }

    /// <summary>Whether the collider belongs to something the area damages: something damageable, not the area itself nor its owner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ShouldHit(Collider collider)
    {
        GameObject go = Projectile.FindHitObject(collider);
        if (go == null || go == gameObject || go.GetComponent<IDestructible>() == null) return false;
        if (!m_hitOwner && m_owner != null && go == m_owner.gameObject) return false;
        for (Transform t = go.transform; t != null; t = t.parent)
            if (!m_hitSame && t == transform) return false;
        return true;
    }
}
