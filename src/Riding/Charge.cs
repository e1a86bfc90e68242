/*
 * A lox's charge. Start leaps the mount forward and up, then runs Trample as a coroutine on the
 * saddle. Once per physics step while airborne, Trample probes a sphere just ahead of the mount
 * and damages each eligible destructible in it once. A final probe is made on landing. Damage
 * comes from the mount's own stomp item, or FallbackDamage when it has none, scaled by care for
 * companions.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BondedCompanion.Riding
{
    /// <summary>A lox's charge: a leap forward that hits what lies ahead.</summary>
    internal static class Charge
    {
        /// <summary>
        /// The cost RideControls.Jump checks and spends before calling Start.
        /// </summary>
        public const float Stamina = 25f;

        private const float ForwardSpeed = 11f;
        private const float UpSpeed = 3.5f;
        private const float Seconds = 0.9f;
        private const float MinSeconds = 0.25f;
        private const string Weapon = "lox_stomp";
        private const float PushForce = 100f;

        private static readonly HitData.DamageTypes FallbackDamage = new()
        { m_blunt = 120f, m_chop = 100f, m_pickaxe = 100f };

        private static readonly int Mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
            "piece_nonsolid", "character", "character_net", "character_ghost", "hitbox", "character_noenv",
            "vehicle");

        /// <summary>
        /// A shared buffer: one probe handles at most 64 colliders, and any beyond that are not
        /// seen.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[64];

        /// <summary>
        /// Only the Lox prefab charges; every other mount jumps normally.
        /// </summary>
        public static bool Charges(Character mount) =>
            mount != null && Utils.GetPrefabName(mount.gameObject) == "Lox";

        public static void Start(Sadle saddle)
        {
            var mount = saddle.m_character;
            var forward = mount.transform.forward;
            // Flattening the forward vector keeps the leap at 11 forward and 3.5 up, whatever the
            // mount's pitch.
            forward.y = 0f;
            mount.ForceJump(forward.normalized * ForwardSpeed + Vector3.up * UpSpeed, true);
            // The coroutine runs on the saddle, so Unity ends it if the saddle's object is
            // destroyed or deactivated.
            saddle.StartCoroutine(Trample(mount));
        }

        private static IEnumerator Trample(Character mount)
        {
            // Created once per charge, so a target is damaged at most once per leap even though it
            // stays in the sphere for several steps.
            var hit = new HashSet<IDestructible>();
            var started = Time.time;
            // The mount is still grounded when the leap starts, so the ground test is ignored for
            // the first 0.25 s. After that the loop ends on landing, and it ends at 0.9 s
            // regardless.
            while (mount != null && !mount.IsDead() && Time.time - started < Seconds &&
                   (Time.time - started < MinSeconds || !mount.IsOnGround()))
            {
                HitAhead(mount, hit);
                yield return new WaitForFixedUpdate();
            }

            if (mount != null && !mount.IsDead())
            {
                // One more sweep after the loop catches what the mount lands on.
                HitAhead(mount, hit);
            }
        }

        /// <summary>What can be hit: enemies, and anything not built by player hands.</summary>
        private static bool MayHit(Character mount, IDestructible target)
        {
            switch (target)
            {
                case Character character:
                    // Any character other than the mount itself that BaseAI counts as its enemy.
                    return character != mount && BaseAI.IsEnemy(mount, character);
                case Component other:
                {
                    var piece = other.GetComponent<Piece>();
                    // Structures, trees, rocks and other destructibles are hit unless they are a
                    // piece placed by a player.
                    return piece == null || !piece.IsPlacedByPlayer();
                }
                default:
                    return false;
            }
        }

        private static void HitAhead(Character mount, HashSet<IDestructible> hit)
        {
            var radius = mount.GetRadius();
            var forward = mount.transform.forward;
            // The sphere sits radius + 0.5 ahead and radius up. For a radius of 1, its centre is
            // 1.5 ahead and 1 up with a reach of 1.5, spanning from the mount's centre to 3 ahead.
            var point = mount.transform.position + forward * (radius + 0.5f) + Vector3.up * radius;
            var found = Physics.OverlapSphereNonAlloc(point, radius + 0.5f, Hits, Mask, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < found; i++)
            {
                var collider = Hits[i];
                // The search goes up the hierarchy, so a hit on a child collider resolves to the
                // object that takes damage.
                var target = collider.GetComponentInParent<IDestructible>();
                if (target == null || hit.Contains(target) || !MayHit(mount, target))
                {
                    continue;
                }

                hit.Add(target);
                // The hit is placed on the collider surface nearest the probe centre.
                var closest = collider.ClosestPoint(point);
                target.Damage(new HitData
                {
                    m_damage = Damage(mount),
                    m_point = closest,
                    m_dir = forward,
                    m_pushForce = PushForce,
                    m_attacker = mount.GetZDOID(),
                    m_hitCollider = collider,
                    m_hitType = HitData.HitType.EnemyHit
                });
            }
        }

        /// <summary>The mount's lox_stomp damage, or a fallback when it has none.</summary>
        private static HitData.DamageTypes Damage(Character mount)
        {
            var damage = FallbackDamage;
            if (mount is Humanoid humanoid)
            {
                foreach (var item in humanoid.m_defaultItems)
                {
                    // Matches a default item by its object name and takes the damage of the first
                    // match.
                    if (item != null && item.name == Weapon && item.TryGetComponent(out ItemDrop drop))
                    {
                        damage = drop.m_itemData.m_shared.m_damages;
                        break;
                    }
                }
            }

            // a companion's damage is scaled by its care
            var zdo = mount.m_nview != null && mount.m_nview.IsValid() ? mount.m_nview.GetZDO() : null;
            // Non-companion lox keep the damage unscaled.
            if (zdo != null && Companion.CompanionZdo.IsCompanion(zdo))
            {
                damage.Modify(Care.CompanionCare.DamageFactor(zdo));
            }

            return damage;
        }
    }
}
