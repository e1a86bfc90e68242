/* Stand-in for the game's Character class: a creature or player body. Health, max health, level and the tamed flag
   live in its ZDO as in the game; damage comes by the local "Damage" RPC (RPC_Damage → ApplyDamage), death is checked
   each physics frame (CheckDeath → OnDeath: death effects / ragdoll, the on-death callbacks, then the body is
   destroyed). Movement is a direct step along the move direction at the walk, jog or run speed; a jump rises and
   falls back to the height it left from. No animation, no path-finding. */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss,
        MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy,
    }

    /// <summary>Every live character, as the game keeps them.</summary>
    public static readonly List<Character> s_characters = new List<Character>();

    /// <summary>
    /// Whenever the engine loop resets, this clears the shared lists of characters, AIs, liquid
    /// volumes and effect areas; the game's class has no such hook.
    /// </summary>
    static Character()
    {
        EngineLoop.OnReset += () =>
        {
            s_characters.Clear();
            BaseAI.m_instances.Clear();
            LiquidVolume.s_volumes.Clear();
            EffectArea.s_allAreas.Clear();
        };
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_hideHud;
    public bool m_aiSkipTarget;
    public float m_health = 10f;
    public float m_regenAllHPTime = 3600f;
    public HitData.DamageModifiers m_damageModifiers;
    public float m_staggerDamageFactor;
    public float m_crouchSpeed = 2f;
    public float m_walkSpeed = 5f;
    public float m_speed = 10f;
    public float m_turnSpeed = 300f;
    public float m_runSpeed = 20f;
    public float m_runTurnSpeed = 300f;
    public float m_acceleration = 1f;
    public float m_jumpForce = 10f;
    public bool m_canSwim = true;
    public float m_swimDepth = 2f;
    public float m_swimSpeed = 2f;
    public bool m_flying;
    public bool m_tolerateWater = true;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_tamedEffect = new EffectList();

    public ZNetView m_nview;
    public SEMan m_seman;
    public BaseAI m_baseAI;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public ZSyncAnimation m_zanim;
    public HitData m_lastHit;
    public float m_backstabTime = -99999f;
    public int m_level = 1;
    public Vector3 m_moveDir = Vector3.zero;
    public Vector3 m_lookDir = Vector3.forward;
    public bool m_run;
    public bool m_walk;
    public Vector3 m_currentVel = Vector3.zero;
    public float m_lastAttackTime = -99999f;
    public float m_staggerDamage;
    public float m_staggerUntil = -1f;
    public bool m_onGround = true;
    public float m_groundHeight;
    public float m_verticalSpeed;
    public bool m_dead;
    public Action m_onDeath;
    public Action<float, Character> m_onDamaged;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        m_groundHeight = transform.position.y;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level);
        m_nview.Register<HitData>("Damage", RPC_Damage);
        m_nview.Register<float, bool>("Heal", RPC_Heal);
        m_nview.Register<bool>("SetTamed", RPC_SetTamed);
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, 0f) <= 0f) SetupMaxHealth();
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    /// <summary>The game's per-physics-frame work for the body this machine owns: status effects, movement, death check.</summary>
    public virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        float dt = Time.fixedDeltaTime;
        m_seman?.Update(dt);
        if (!m_nview.IsOwner()) return;
        UpdateMotion(dt);
        CheckDeath();
    }

    /// <summary>One direct step along the move direction, turning toward the look direction, with a fall back to the ground height after a jump.</summary>
    public virtual void UpdateMotion(float dt)
    {
        if (IsDead()) return;
        Vector3 dir = m_moveDir;
        dir.y = 0f;
        float speed = GetMoveSpeed();
        Vector3 pos = transform.position;
        if (dir.sqrMagnitude > 0.0001f) pos += dir.normalized * Mathf.Min(dir.magnitude, 1f) * speed * dt;
        if (!m_onGround)
        {
            pos += new Vector3(m_currentVel.x, 0f, m_currentVel.z) * dt;
            m_verticalSpeed -= 20f * dt;
            pos.y += m_verticalSpeed * dt;
            if (pos.y <= m_groundHeight) { pos.y = m_groundHeight; m_onGround = true; m_verticalSpeed = 0f; m_currentVel = Vector3.zero; }
        }
        else m_currentVel = dir.sqrMagnitude > 0.0001f ? dir.normalized * speed : Vector3.zero;
        transform.position = pos;
        Vector3 look = m_lookDir;
        look.y = 0f;
        if (look.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(look.normalized);
    }

    /// <summary>Walk, jog or run speed, the jog and run scaled by their factors.</summary>
    public float GetMoveSpeed()
    {
        if (IsSwimming()) return m_swimSpeed;
        if (m_walk) return m_walkSpeed;
        if (m_run) return m_runSpeed * GetRunSpeedFactor();
        return m_speed * GetJogSpeedFactor();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetJogSpeedFactor()
    {
        float factor = 1f;
        m_seman?.ApplySpeedModifiers(ref factor);
        return factor;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRunSpeedFactor()
    {
        float factor = 1f;
        m_seman?.ApplySpeedModifiers(ref factor);
        return factor;
    }

    // ---- health ----

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : GetMaxHealth();

    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Min(health, GetMaxHealth()));
    }

    public float GetMaxHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health * m_level) : m_health * m_level;

    public void SetMaxHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;

    /// <summary>The body's base health times its level, as the game sets it up for creatures.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetupMaxHealth() => SetMaxHealth(m_health * m_level);

    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level);
        SetupMaxHealth();
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) RPC_Heal(0L, hp, showText);
        else m_nview.InvokeRPC("Heal", hp, showText);
    }

    /// <summary>
    /// showText is ignored here; in the game, a heal with showText set shows the healed amount as
    /// floating text.
    /// </summary>
    public void RPC_Heal(long sender, float hp, bool showText)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        float health = GetHealth();
        if (health <= 0f) return;
        SetHealth(Mathf.Min(health + hp, GetMaxHealth()));
    }

    // ---- damage and death ----

    /// <summary>Sends the hit to the body's owner (delivered locally), as the game's Damage does.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.InvokeRPC("Damage", hit);
    }

    /// <summary>The owner's side of a hit: backstab, stagger, resistances, then ApplyDamage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner() || GetHealth() <= 0f || IsDead() || IsTeleporting()) return;
        Character attacker = hit.GetAttacker();
        m_seman.OnDamaged(hit, attacker);
        if (m_baseAI != null && !m_baseAI.IsAlerted() && hit.m_backstabBonus > 1f && Time.time - m_backstabTime > 300f)
        {
            m_backstabTime = Time.time;
            hit.ApplyModifier(hit.m_backstabBonus);
        }
        if (IsStaggering() && !IsPlayer()) hit.ApplyModifier(2f);
        AddStaggerDamage(hit.m_damage.GetTotalPhysicalDamage() * hit.m_staggerMultiplier);
        hit.ApplyResistance(GetDamageModifiers());
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    public virtual HitData.DamageModifiers GetDamageModifiers() => m_damageModifiers;

    /// <summary>Takes the hit's total damage off the health and remembers the hit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead() || IsTeleporting() || m_nview == null || !m_nview.IsValid()) return;
        float health = GetHealth();
        if (health <= 0f) return;
        float total = hit.GetTotalDamage();
        m_lastHit = hit;
        if (total <= 0f) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, health - total);
        if (triggerEffects) m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        if (m_baseAI != null) m_baseAI.OnDamaged(total, hit.GetAttacker());
        m_onDamaged?.Invoke(total, hit.GetAttacker());
    }

    public void AddStaggerDamage(float damage)
    {
        if (m_staggerDamageFactor <= 0f || damage <= 0f) return;
        m_staggerDamage += damage;
        if (m_staggerDamage >= m_staggerDamageFactor * GetMaxHealth())
        {
            m_staggerDamage = 0f;
            m_staggerUntil = Time.time + 1f;
        }
    }

    public bool IsStaggering() => Time.time < m_staggerUntil;

    /// <summary>A body at no health dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckDeath()
    {
        if (IsDead() || GetHealth() > 0f) return;
        OnDeath();
    }

    /// <summary>Death effects (a ragdoll gets the CharacterDrop's loot), the on-death callbacks, then the body goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        m_dead = true;
        GameObject[] effects = m_deathEffects.Create(transform.position, transform.rotation, transform);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (effects != null)
            foreach (GameObject effect in effects)
            {
                Ragdoll ragdoll = effect != null ? effect.GetComponent<Ragdoll>() : null;
                if (ragdoll == null) continue;
                ragdoll.Setup(m_currentVel, 0f, 0f, 0f, drop);
                if (drop != null) drop.SetDropsEnabled(false);
            }
        m_onDeath?.Invoke();
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
    }

    public bool IsDead() => m_dead;

    // ---- identity ----

    public virtual bool IsPlayer() => false;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Faction GetFaction() => m_faction;
    public string GetGroup() => m_group;
    public bool IsBoss() => m_boss;
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;
    public virtual Skills GetSkills() => GetComponent<Skills>();
    public float GetSkillFactor(Skills.SkillType skill) => GetSkills() != null ? GetSkills().GetSkillFactor(skill) : 0f;

    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed, false);

    public void SetTamed(bool tamed)
    {
        if (m_nview == null || !m_nview.IsValid() || IsTamed() == tamed) return;
        m_nview.InvokeRPC("SetTamed", tamed);
    }

    public void RPC_SetTamed(long sender, bool tamed)
    {
        if (!m_nview.IsOwner() || IsTamed() == tamed) return;
        m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText()
    {
        Tameable tameable = GetComponent<Tameable>();
        return tameable != null ? tameable.GetHoverText() : "";
    }

    public virtual string GetHoverName()
    {
        Tameable tameable = GetComponent<Tameable>();
        return tameable != null ? tameable.GetHoverName() : Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    /// <summary>A message shown to this character; only a player shows it (Player overrides).</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    /// <summary>Adrenaline only players keep; creatures take it in and nothing more.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void AddAdrenaline(float v) { }

    // ---- body ----

    public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;
    public float GetHeight() => m_collider != null ? Mathf.Max(m_collider.height, m_collider.radius * 2f) : 2f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (GetHeight() * 0.5f);
    public Vector3 GetTopPoint() => transform.position + Vector3.up * GetHeight();
    public Vector3 GetVelocity() => m_currentVel + Vector3.up * m_verticalSpeed;
    public bool IsOnGround() => m_onGround;
    /// <summary>In water deeper than the swim depth.</summary>
    public bool IsSwimming() => m_canSwim && Floating.GetLiquidLevel(transform.position, 1f, LiquidType.Water) - transform.position.y > m_swimDepth;
    public virtual bool IsAttached() => false;
    public virtual bool IsTeleporting() => false;
    public virtual bool InAttack() => false;
    public float GetTimeSinceLastAttack() => Time.time - m_lastAttackTime;
    /// <summary>
    /// This always gives null; in the game it gives the ship the character is standing on, if there
    /// is one.
    /// </summary>
    public Ship GetStandingOnShip() => null;

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetRun(bool run) => m_run = run;
    public void SetWalk(bool walk) => m_walk = walk;
    public bool IsRunning() => m_run && m_moveDir.sqrMagnitude > 0.0001f;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude > 0.0001f) m_lookDir = dir.normalized;
    }
    public Vector3 GetLookDir() => m_lookDir;

    /// <summary>Leaves the ground with the jump force (when on the ground or forced).</summary>
    public void Jump(bool force = false)
    {
        if (!force && !m_onGround) return;
        if (m_onGround) m_groundHeight = transform.position.y;
        m_onGround = false;
        m_verticalSpeed = m_jumpForce;
        m_currentVel = new Vector3(m_moveDir.x, 0f, m_moveDir.z) * GetMoveSpeed();
    }

    /// <summary>Leaves the ground with the given velocity.</summary>
    public void ForceJump(Vector3 vel, bool resetVelocity = true)
    {
        if (m_onGround) m_groundHeight = transform.position.y;
        m_onGround = false;
        if (resetVelocity) { m_currentVel = new Vector3(vel.x, 0f, vel.z); m_verticalSpeed = vel.y; }
        else { m_currentVel += new Vector3(vel.x, 0f, vel.z); m_verticalSpeed += vel.y; }
    }
}
