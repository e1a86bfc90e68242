/* Stand-in for the game's BaseAI and MonsterAI: each physics frame the AI of a body this machine owns runs
   UpdateAI(dt) (FixedUpdate → UpdateAI(Time.fixedDeltaTime)), as the game does. Targets are the nearest enemies in
   sight or hearing; movement is a direct step toward a point at walk or run speed (no path-finding); idle wander is a
   random point near the patrol point, spawn point or itself; a tame follows its follow target; a hungry creature walks
   to food on its consume list and eats it (Tameable hears of it through m_onConsumedItem). Patrol point, alert,
   spawn time and the day-despawn/event flags live in the ZDO as in the game. */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    /// <summary>Every live AI, as the game keeps them.</summary>
    public static readonly List<BaseAI> m_instances = new List<BaseAI>();

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public float m_jumpInterval;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public float m_moveMinAngle = 10f;
    public bool m_avoidWater = true;
    public EffectList m_alertedEffects = new EffectList();

    public Character m_character;
    public ZNetView m_nview;
    public Tameable m_tamable;
    public ZSyncAnimation m_animator;
    public float m_jumpTimer;
    public float m_randomMoveUpdateTimer;
    public Vector3 m_randomMoveTarget;
    public float m_regenTimer;
    public float m_timeSinceHurt = 99999f;
    public bool m_takingOff;
    public Vector3 m_spawnPoint;

    public virtual void Awake()
    {
        if (!m_instances.Contains(this)) m_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_tamable = GetComponent<Tameable>();
        m_randomMoveUpdateTimer = m_randomMoveInterval;
        m_randomMoveTarget = transform.position;
        m_animator = GetComponent<ZSyncAnimation>();
        if (m_character != null) m_character.m_baseAI = this;
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetLong(ZDOVars.s_spawnTime, 0L) == 0L) zdo.Set(ZDOVars.s_spawnTime, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.Now.Ticks);
        m_spawnPoint = zdo.GetVec3(ZDOVars.s_spawnPoint, transform.position);
        zdo.Set(ZDOVars.s_spawnPoint, m_spawnPoint);
        m_nview.Register<bool>("SetAlerted", RPC_SetAlerted);
    }

    public virtual void OnDestroy() => m_instances.Remove(this);

    /// <summary>What the AI is after (none for the base AI).</summary>
    public virtual Character GetTargetCreature() => null;

    /// <summary>The frame's AI step, for a body this machine owns.</summary>
    public virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    /// <summary>The base step: the timers every AI keeps. False when this machine doesn't own the body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return false;
        UpdateTakeoffLanding(dt);
        if (m_jumpInterval > 0f) m_jumpTimer += dt;
        if (m_randomMoveUpdateTimer > 0f) m_randomMoveUpdateTimer -= dt;
        UpdateRegeneration(dt);
        m_timeSinceHurt += dt;
        return true;
    }

    /// <summary>Only flying creatures take off and land; a walking one has nothing to do here.</summary>
    public void UpdateTakeoffLanding(float dt)
    {
        if (!m_character.m_flying) m_takingOff = false;
    }

    public bool IsTakingOff() => m_takingOff;

    /// <summary>Every two seconds heals two seconds' share of m_regenAllHPTime (not while a tame is hungry).</summary>
    public void UpdateRegeneration(float dt)
    {
        m_regenTimer += dt;
        if (m_regenTimer <= 2f) return;
        m_regenTimer = 0f;
        if (m_tamable != null && m_character.IsTamed() && m_tamable.IsHungry()) return;
        if (m_character.m_regenAllHPTime <= 0f) return;
        m_character.Heal(m_character.GetMaxHealth() / m_character.m_regenAllHPTime * 2f, m_tamable != null && m_character.IsTamed());
    }

    public virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
    }

    // ---- movement ----

    /// <summary>Wanders to random points around the patrol point (a tame: itself; a wild one: its spawn point).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IdleMovement(float dt)
    {
        Vector3 center = m_character.IsTamed() ? transform.position : m_spawnPoint;
        if (GetPatrolPoint(out Vector3 point)) center = point;
        RandomMovement(dt, center);
    }

    public void RandomMovement(float dt, Vector3 center)
    {
        if (m_randomMoveUpdateTimer <= 0f)
        {
            m_randomMoveUpdateTimer = UnityEngine.Random.Range(m_randomMoveInterval, m_randomMoveInterval + m_randomMoveInterval / 2f);
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float range = UnityEngine.Random.Range(0f, m_randomMoveRange);
            m_randomMoveTarget = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * range;
        }
        MoveTo(dt, m_randomMoveTarget, 0f, IsAlerted());
    }

    public void ResetRandomMovement() => m_randomMoveUpdateTimer = 0f;

    /// <summary>Keeps 3 m from the followed object, running when more than 10 m behind.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Follow(GameObject go, float dt)
    {
        float distance = Vector3.Distance(go.transform.position, transform.position);
        bool run = distance > 10f;
        if (distance < 3f) StopMoving();
        else MoveTo(dt, go.transform.position, 0f, run);
    }

    /// <summary>Steps straight toward the point; true once within dist (flat distance) of it.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        float distance = Utils.DistanceXZ(point, transform.position);
        if (distance < Mathf.Max(dist, 0.5f))
        {
            StopMoving();
            return true;
        }
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        MoveTowards(dir.normalized, run);
        return false;
    }

    /// <summary>Sets the body's move and look direction and its run flag.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveTowards(Vector3 dir, bool run)
    {
        dir = dir.normalized;
        m_character.SetRun(run);
        m_character.SetMoveDir(dir);
        m_character.SetLookDir(dir);
    }

    public void StopMoving()
    {
        m_character.SetMoveDir(Vector3.zero);
        m_character.SetRun(false);
    }

    public void LookAt(Vector3 point)
    {
        Vector3 dir = point - m_character.GetCenterPoint();
        dir.y = 0f;
        m_character.SetLookDir(dir);
    }

    public void LookTowards(Vector3 dir) => m_character.SetLookDir(dir);

    public bool IsLookingAt(Vector3 point, float minAngle, bool inverted = false)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        Vector3 look = m_character.GetLookDir();
        look.y = 0f;
        if (to.sqrMagnitude < 0.0001f) return true;
        bool within = Vector3.Angle(look, to) < minAngle;
        return inverted ? !within : within;
    }

    /// <summary>No path-finding: a straight line always counts as a path.</summary>
    public bool HavePath(Vector3 target) => true;

    // ---- senses ----

    public bool CanSeeTarget(Character target)
    {
        if (target == null) return false;
        Vector3 to = target.GetCenterPoint() - m_character.GetCenterPoint();
        if (to.magnitude > m_viewRange) return false;
        Vector3 flat = new Vector3(to.x, 0f, to.z);
        return flat.sqrMagnitude < 0.0001f || IsAlerted() || Vector3.Angle(transform.forward, flat) <= m_viewAngle / 2f;
    }

    public bool CanHearTarget(Character target) =>
        target != null && Vector3.Distance(target.transform.position, transform.position) <= m_hearRange;

    public bool CanSenseTarget(Character target) => CanSeeTarget(target) || CanHearTarget(target);

    /// <summary>The nearest live enemy this AI senses.</summary>
    public Character FindEnemy()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || other == m_character || other.IsDead() || other.m_aiSkipTarget || !IsEnemy(m_character, other) || !CanSenseTarget(other)) continue;
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance < bestDistance) { bestDistance = distance; best = other; }
        }
        return best;
    }

    /// <summary>Whether two bodies fight: never the same body, the same group or the same faction; tames side with
    /// players and fight every wild creature; players fight everyone but player-spawned allies; wild animals (AnimalsVeg)
    /// and monsters leave each other alone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        string group = a.GetGroup();
        if (!string.IsNullOrEmpty(group) && group == b.GetGroup()) return false;
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        bool aTamed = a.IsTamed(), bTamed = b.IsTamed();
        if (aTamed || bTamed)
        {
            if (aTamed && bTamed) return false;
            if (aTamed && (fb == Character.Faction.Players || fb == Character.Faction.PlayerSpawned)) return false;
            if (bTamed && (fa == Character.Faction.Players || fa == Character.Faction.PlayerSpawned)) return false;
            return true;
        }
        if (fa == fb) return false;
        bool aPlayerSide = fa == Character.Faction.Players || fa == Character.Faction.PlayerSpawned;
        bool bPlayerSide = fb == Character.Faction.Players || fb == Character.Faction.PlayerSpawned;
        if (aPlayerSide && bPlayerSide) return false;
        if (aPlayerSide || bPlayerSide) return true;
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        if (fa == Character.Faction.TrainingDummy || fb == Character.Faction.TrainingDummy) return false;
        return true;
    }

    // ---- state kept in the ZDO ----

    public bool IsAlerted() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_alert, false);

    public void SetAlerted(bool alert)
    {
        if (m_nview == null || !m_nview.IsValid() || IsAlerted() == alert) return;
        if (m_nview.IsOwner()) RPC_SetAlerted(0L, alert);
        else m_nview.InvokeRPC("SetAlerted", alert);
    }

    public void RPC_SetAlerted(long sender, bool alert)
    {
        if (!m_nview.IsOwner() || IsAlerted() == alert) return;
        m_nview.GetZDO().Set(ZDOVars.s_alert, alert);
        if (alert) m_alertedEffects.Create(transform.position, Quaternion.identity);
    }

    public bool GetPatrolPoint(out Vector3 point)
    {
        point = Vector3.zero;
        if (m_nview == null || !m_nview.IsValid() || !m_nview.GetZDO().GetBool(ZDOVars.s_patrol, false)) return false;
        point = m_nview.GetZDO().GetVec3(ZDOVars.s_patrolPoint, Vector3.zero);
        return true;
    }

    public void SetPatrolPoint() => SetPatrolPoint(transform.position);

    public void SetPatrolPoint(Vector3 point)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_patrol, true);
        m_nview.GetZDO().Set(ZDOVars.s_patrolPoint, point);
    }

    public void ResetPatrolPoint()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_patrol, false);
    }

    public TimeSpan GetTimeSinceSpawned()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return TimeSpan.Zero;
        long ticks = m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
        if (ticks == 0L)
        {
            ticks = ZNet.instance.GetTime().Ticks;
            m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ticks);
        }
        return ZNet.instance.GetTime() - new DateTime(ticks);
    }

    public void SetDespawnInDay(bool despawn) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_despawnInDay, despawn); }
    public bool DespawnInDay() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_despawnInDay, false);
    public void SetEventCreature(bool eventCreature) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_eventCreature, eventCreature); }
    public bool IsEventCreature() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_eventCreature, false);

    /// <summary>Whether the AI has a target (kept in the ZDO, as the game does for other machines).</summary>
    public void SetTargetInfo(ZDOID targetID)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_haveTarget, !targetID.IsNone());
    }

    public bool HaveTarget() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_haveTarget, false);

    public virtual bool IsSleeping() => false;
}

/// <summary>A static thing an AI may attack (the game's StaticTarget); only held as a target here.</summary>
public partial class StaticTarget : MonoBehaviour { }
