/* Stand-in for the game's MonsterAI (see BaseAI.cs): the per-frame step of a creature that hunts, flees while not
   alerted (finding food then, but not walking to it), eats from its consume list, follows or wanders, and attacks
   what it targets with its own weapons. */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public bool m_fleeIfNotAlerted;
    public float m_fleeRange = 25f;
    public float m_interceptTime;
    public float m_minAttackInterval;
    public float m_maxChaseDistance;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;
    public bool m_sleeping;
    public float m_forgetTime = 20f;

    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public GameObject m_follow;
    public ItemDrop m_consumeTarget;
    public float m_consumeSearchTimer;
    public float m_updateTargetTimer;
    public float m_updateWeaponTimer;
    public float m_timeSinceSensedTarget;
    public bool m_charging;
    public System.Action<ItemDrop> m_onConsumedItem;

    public override void Awake()
    {
        base.Awake();
        // A copy made by Instantiate shares the prefab's list; each creature keeps its own, as in the game.
        m_consumeItems = m_consumeItems != null ? new List<ItemDrop>(m_consumeItems) : new List<ItemDrop>();
    }

    /// <summary>The creature's step: riding, targets, fleeing, eating, following or wandering, then fighting.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_tamable != null && m_tamable.m_saddle != null && m_tamable.m_saddle.UpdateRiding(dt)) return true;
        var humanoid = m_character as Humanoid;
        RestoreFollowTarget();
        UpdateTarget(humanoid, dt, out bool canHearTarget, out bool canSeeTarget);

        if ((!IsAlerted() || m_targetCreature == null) && humanoid != null && UpdateConsumeItem(humanoid, dt)) return true;

        if (ShouldFlee())
        {
            Flee(dt, m_targetCreature.transform.position);
            return true;
        }

        ItemDrop.ItemData weapon = humanoid != null ? SelectBestAttack(humanoid, dt) : null;
        if (m_targetCreature == null || weapon == null || !IsAlerted())
        {
            ChargeStop();
            if (m_follow != null) Follow(m_follow, dt);
            else IdleMovement(dt);
            return true;
        }

        Vector3 targetPos = m_targetCreature.transform.position;
        float distance = Vector3.Distance(targetPos, transform.position) - m_targetCreature.GetRadius();
        if (distance > weapon.m_shared.m_aiAttackRange || !(canSeeTarget || canHearTarget))
        {
            MoveTo(dt, targetPos, 0f, true);
            return true;
        }
        StopMoving();
        LookAt(m_targetCreature.GetTopPoint());
        if (Time.time - weapon.m_lastAttackTime > weapon.m_shared.m_aiAttackInterval
            && m_character.GetTimeSinceLastAttack() >= m_minAttackInterval && !m_character.InAttack() && !IsTakingOff()
            && IsLookingAt(targetPos, weapon.m_shared.m_aiAttackMaxAngle, weapon.m_shared.m_aiInvertAngleCheck))
            DoAttack(m_targetCreature, false);
        return true;
    }

    /// <summary>A tame told to follow someone (the player's name in the ZDO) finds that player again.</summary>
    public void RestoreFollowTarget()
    {
        if (m_follow != null || !m_character.IsTamed()) return;
        string name = m_nview.GetZDO().GetString(ZDOVars.s_follow, "");
        if (string.IsNullOrEmpty(name)) return;
        foreach (Player player in Player.GetAllPlayers())
            if (player != null && player.GetPlayerName() == name)
            {
                SetFollowTarget(player.gameObject);
                return;
            }
    }

    /// <summary>Every second: the nearest sensed enemy becomes the target; a dead or no longer hostile one is dropped.
    /// A target sensed within the alert range alerts the creature; one not sensed for m_forgetTime seconds is
    /// lost and the creature calms down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 1f;
            Character enemy = FindEnemy();
            if (enemy != null) m_targetCreature = enemy;
            m_targetStatic = null;
        }
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature))) m_targetCreature = null;
        canHearTarget = m_targetCreature != null && CanHearTarget(m_targetCreature);
        canSeeTarget = m_targetCreature != null && CanSeeTarget(m_targetCreature);
        m_timeSinceSensedTarget = canHearTarget || canSeeTarget ? 0f : m_timeSinceSensedTarget + dt;
        if (m_timeSinceSensedTarget > m_forgetTime)
        {
            // Nothing sensed for a while: the target is lost and the creature calms down.
            m_targetCreature = null;
            if (IsAlerted()) SetAlerted(false);
        }
        if ((canHearTarget || canSeeTarget) && !IsAlerted()
            && Vector3.Distance(m_targetCreature.transform.position, transform.position) <= m_alertRange)
            SetAlerted(true);
        SetTargetInfo(m_targetCreature != null ? m_targetCreature.GetZDOID() : ZDOID.None);
    }

    public override Character GetTargetCreature() => m_targetCreature;

    /// <summary>Not alerted, with m_fleeIfNotAlerted set and its target within m_fleeRange: it runs from it.</summary>
    public bool ShouldFlee() => m_fleeIfNotAlerted && m_targetCreature != null && !IsAlerted()
        && Vector3.Distance(m_targetCreature.transform.position, transform.position) - m_targetCreature.GetRadius() < m_fleeRange;

    /// <summary>Runs straight away from the point.</summary>
    public void Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        if (away.sqrMagnitude < 0.0001f) away = transform.forward;
        MoveTowards(away.normalized, true);
    }

    /// <summary>Looks for food from the consume list every m_consumeSearchInterval while hungry, walks to it and eats one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0) return false;
        m_consumeSearchTimer += dt;
        if (m_consumeSearchTimer > m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            if (m_tamable != null && !m_tamable.IsHungry()) return false;
            m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
        }
        // A creature that flees from its target (m_fleeIfNotAlerted) doesn't walk to the food it found.
        if (m_consumeTarget == null || ShouldFlee()) return false;
        if (MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange, false))
        {
            LookAt(m_consumeTarget.transform.position);
            ItemDrop food = m_consumeTarget;
            m_consumeTarget = null;
            if (TakeOne(food))
            {
                m_onConsumedItem?.Invoke(food);
                humanoid.m_consumeItemEffects.Create(transform.position, Quaternion.identity);
                if (m_animator != null) m_animator.SetTrigger("consume");
            }
        }
        return true;
    }

    /// <summary>Takes one off the drop's stack (the drop goes when it was the last).</summary>
    public static bool TakeOne(ItemDrop drop)
    {
        if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid()) return false;
        if (!drop.m_nview.IsOwner()) drop.m_nview.ClaimOwnership();
        if (drop.m_itemData.m_stack > 1)
        {
            drop.m_itemData.m_stack--;
            drop.Save();
        }
        else drop.m_nview.Destroy();
        return true;
    }

    public ItemDrop FindClosestConsumableItem(float maxRange)
    {
        ItemDrop best = null;
        float bestDistance = float.MaxValue;
        foreach (ItemDrop drop in ItemDrop.s_instances)
        {
            if (drop == null || !CanConsume(drop.m_itemData)) continue;
            float distance = Vector3.Distance(drop.transform.position, transform.position);
            if (distance <= maxRange && distance < bestDistance) { bestDistance = distance; best = drop; }
        }
        return best;
    }

    public bool CanConsume(ItemDrop.ItemData item)
    {
        foreach (ItemDrop food in m_consumeItems)
            if (food != null && food.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
        return false;
    }

    /// <summary>With a target, once a second picks the first enemy weapon in the inventory that is ready, and equips it.</summary>
    public ItemDrop.ItemData SelectBestAttack(Humanoid humanoid, float dt)
    {
        if (m_targetCreature != null || m_targetStatic != null)
        {
            m_updateWeaponTimer -= dt;
            if (m_updateWeaponTimer <= 0f && !m_character.InAttack())
            {
                m_updateWeaponTimer = 1f;
                ItemDrop.ItemData pick = null;
                foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetAllItems())
                {
                    if (!Humanoid.IsWeapon(item) || item.m_shared.m_aiTargetType != ItemDrop.ItemData.AiTarget.Enemy) continue;
                    if (pick == null || (Time.time - item.m_lastAttackTime > item.m_shared.m_aiAttackInterval
                                         && Time.time - pick.m_lastAttackTime <= pick.m_shared.m_aiAttackInterval))
                        pick = item;
                }
                if (pick != null && humanoid.GetCurrentWeapon() != pick) humanoid.EquipItem(pick, false);
            }
        }
        return humanoid.GetCurrentWeapon();
    }

    public bool DoAttack(Character target, bool isFriend)
    {
        if (!(m_character is Humanoid humanoid)) return false;
        return humanoid.StartAttack(target, false);
    }

    public void ChargeStop() => m_charging = false;
    public bool IsCharging() => m_charging;

    public void SetFollowTarget(GameObject go) => m_follow = go;
    public GameObject GetFollowTarget() => m_follow;

    public override bool IsSleeping() => m_sleeping;

    /// <summary>The creature becomes tame: no longer alerted and without targets.</summary>
    public void MakeTame()
    {
        m_character.SetTamed(true);
        SetAlerted(false);
        m_targetCreature = null;
        m_targetStatic = null;
    }

    /// <summary>A hurt creature turns on its attacker (a tame never on a player) and is alerted.</summary>
    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker == null || attacker == m_character) return;
        if (m_character.IsTamed() && attacker.IsPlayer()) return;
        if (m_targetCreature == null) m_targetCreature = attacker;
        SetAlerted(true);
    }
}
