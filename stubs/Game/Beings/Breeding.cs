/* Stand-in for the game's Procreation, EggGrow and Growup: on their own timers (as the game's InvokeRepeating),
   Procreation lets a fed, calm tame with a partner of its kind nearby gather love points, become pregnant and give
   birth to its offspring prefab after the pregnancy; an egg (EggGrow, on an item drop) hatches its grown prefab once
   its grow time has passed; a young creature (Growup) turns into its grown prefab once old enough. The state lives
   in the ZDO as in the game. */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    public int m_minOffspringLevel;
    public float m_spawnOffset = 2f;
    public EffectList m_birthEffects = new EffectList();
    public EffectList m_loveEffects = new EffectList();

    public ZNetView m_nview;
    public Character m_character;
    public BaseAI m_baseAI;
    public Tameable m_tameable;
    public float m_timer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_baseAI = GetComponent<BaseAI>();
        m_tameable = GetComponent<Tameable>();
    }

    public void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < m_updateInterval) return;
        m_timer -= m_updateInterval;
        Procreate();
    }

    /// <summary>Gives birth when due; otherwise may gain a love point (a partner within range, not too many of the kind around).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Procreate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || !m_character.IsTamed() || m_offspring == null) return;
        if (IsPregnant())
        {
            if (!IsDue()) return;
            ResetPregnancy();
            GameObject child = Instantiate(m_offspring, transform.position - transform.forward * m_spawnOffset, Quaternion.LookRotation(-transform.forward));
            if (child.TryGetComponent(out Character young))
            {
                young.SetTamed(m_character.IsTamed());
                young.SetLevel(Mathf.Max(m_minOffspringLevel, m_character.GetLevel()));
            }
            m_birthEffects.Create(child.transform.position, Quaternion.identity);
            return;
        }
        if (UnityEngine.Random.value <= m_pregnancyChance) return;
        if ((m_baseAI != null && m_baseAI.IsAlerted()) || (m_tameable != null && m_tameable.IsHungry())) return;
        string kind = Utils.GetPrefabName(gameObject), young2 = Utils.GetPrefabName(m_offspring);
        if (Count(kind, m_totalCheckRange, false) + Count(young2, m_totalCheckRange, false) >= m_maxCreatures) return;
        if (Count(kind, m_partnerCheckRange, true) < 2) return;
        m_loveEffects.Create(transform.position, Quaternion.identity);
        int love = m_nview.GetZDO().GetInt(ZDOVars.s_lovePoints, 0) + 1;
        m_nview.GetZDO().Set(ZDOVars.s_lovePoints, love);
        if (love < m_requiredLovePoints) return;
        m_nview.GetZDO().Set(ZDOVars.s_lovePoints, 0);
        MakePregnant();
    }

    /// <summary>How many live characters of the prefab are within range (with a Procreation, when asked).</summary>
    public int Count(string prefab, float range, bool procreating)
    {
        int count = 0;
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && Utils.GetPrefabName(c.gameObject) == prefab && Vector3.Distance(c.transform.position, transform.position) <= range
                && (!procreating || c.GetComponent<Procreation>() != null)) count++;
        foreach (ItemDrop drop in ItemDrop.s_instances)
            if (drop != null && Utils.GetPrefabName(drop.gameObject) == prefab && Vector3.Distance(drop.transform.position, transform.position) <= range) count++;
        return count;
    }

    public bool IsPregnant() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L;

    public bool IsDue()
    {
        long since = m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L);
        return since != 0L && (ZNet.instance.GetTime() - new DateTime(since)).TotalSeconds > m_pregnancyDuration;
    }

    public void MakePregnant() => m_nview.GetZDO().Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
    public void ResetPregnancy() => m_nview.GetZDO().Set(ZDOVars.s_pregnant, 0L);
}

public partial class EggGrow : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    public bool m_tamed;
    public float m_updateInterval = 5f;
    public EffectList m_hatchEffect = new EffectList();

    public ZNetView m_nview;
    public ItemDrop m_item;
    public float m_timer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_item = GetComponent<ItemDrop>();
    }

    public void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < m_updateInterval) return;
        m_timer -= m_updateInterval;
        GrowUpdate();
    }

    /// <summary>A single egg starts growing; once m_growTime has passed it hatches into its grown prefab and is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_grownPrefab == null) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_item != null && m_item.m_itemData.m_stack > 1) { zdo.Set(ZDOVars.s_growStart, 0f); return; }
        double now = ZNet.instance.GetTime().Ticks / (double)TimeSpan.TicksPerSecond;
        float start = zdo.GetFloat(ZDOVars.s_growStart, 0f);
        if (start <= 0f)
        {
            zdo.Set(ZDOVars.s_growStart, (float)now);
            return;
        }
        if (now <= start + m_growTime) return;
        GameObject hatched = Instantiate(m_grownPrefab, transform.position, transform.rotation);
        m_hatchEffect.Create(transform.position, transform.rotation);
        if (hatched.TryGetComponent(out Character character))
        {
            character.SetTamed(m_tamed);
            character.SetLevel(m_item != null ? Mathf.Max(1, m_item.m_itemData.m_quality) : 1);
        }
        m_nview.Destroy();
    }
}

public partial class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public bool m_inheritTame = true;
    public GameObject m_grownPrefab;
    public float m_updateInterval = 10f;

    public ZNetView m_nview;
    public BaseAI m_baseAI;
    public float m_timer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
    }

    public void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < m_updateInterval) return;
        m_timer -= m_updateInterval;
        GrowUpdate();
    }

    /// <summary>Past its grow time the young one is replaced by its grown prefab, keeping tameness and level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_baseAI == null || m_grownPrefab == null) return;
        if (m_baseAI.GetTimeSinceSpawned().TotalSeconds <= m_growTime) return;
        Character young = GetComponent<Character>();
        GameObject grown = Instantiate(m_grownPrefab, transform.position, transform.rotation);
        if (young != null && grown.TryGetComponent(out Character adult))
        {
            if (m_inheritTame) adult.SetTamed(young.IsTamed());
            adult.SetLevel(young.GetLevel());
        }
        m_nview.Destroy();
    }
}
