/*
 * Lets a rider attack with its mount's own weapons. On the rider, BeforeSetControls turns a press
 * of either attack button into an RPC on the saddle's network view, carrying a heavy flag and the
 * look direction. It then clears all attack inputs, so the rider never swings its own weapon. On
 * the mount's owner, the handler registered by AfterAwake runs Attack. Attack picks a weapon by
 * prefab, button and running state, finds it in the mount's inventory, turns the mount, equips the
 * weapon and starts the attack. Label repeats the same choice for the HUD.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BondedCompanion.Riding
{
    /// <summary>
    /// A mount's attacks: the rider's attack buttons go to the mount's owner, which attacks with
    /// the mount's own weapon. Which weapon depends on the button and whether the mount is running.
    /// </summary>
    internal static class MountAttacks
    {
        public const string AttackRpc = "BondedCompanion_RideAttack";

        /// <summary>
        /// Stamina taken from the saddle for each kind of attack, and only when the attack actually
        /// starts.
        /// </summary>
        private const float LightStamina = 8f;
        private const float RunningStamina = 15f;
        private const float HeavyStamina = 18f;
        /// <summary>
        /// The saddle speed value RideControls sends for a run.
        /// </summary>
        private const int Run = 2;

        /// <summary>Prefab name to its light, heavy and running weapons.</summary>
        private static readonly Dictionary<string, (string light, string heavy, string running)> Weapons = new()
        {
            ["Lox"] = ("lox_bite", "lox_stomp", null), // the stomp is built into the jump
            ["Asksvin"] = ("Asksvin_Bite", "Asksvin_Headbutt", "Asksvin_Pounce"),
            ["Moose"] = ("moose_hooves", "moose_horns_sweep", "moose_horns")
        };

        /// <summary>Weapon name to the binding label shown for it.</summary>
        private static readonly Dictionary<string, string> Labels = new()
        {
            ["lox_bite"] = "$bondedcompanion_ride_hint_bite",
            ["lox_stomp"] = "$bondedcompanion_ride_hint_stomp",
            ["Asksvin_Bite"] = "$bondedcompanion_ride_hint_bite",
            ["Asksvin_Headbutt"] = "$bondedcompanion_ride_hint_headbutt",
            ["Asksvin_Pounce"] = "$bondedcompanion_ride_hint_pounce",
            ["moose_hooves"] = "$bondedcompanion_ride_hint_hooves",
            ["moose_horns_sweep"] = "$bondedcompanion_ride_hint_horn_sweep",
            ["moose_horns"] = "$bondedcompanion_ride_hint_horn_charge"
        };

        /// <summary>The HUD text for a mount's current attack, or nothing for one without attacks.</summary>
        public static string Label(Character mount, bool heavy, bool running)
        {
            if (mount == null || !Weapons.TryGetValue(Utils.GetPrefabName(mount.gameObject), out var weapons))
            {
                return null;
            }

            // Heavy always wins, and the running weapon replaces only the light one. A running
            // moose's light attack shows the horn-charge label, while a running lox still shows
            // its bite.
            var weapon = heavy ? weapons.heavy : weapons.light;
            if (!heavy && running && weapons.running != null)
            {
                weapon = weapons.running;
            }

            // Every weapon named in Weapons has an entry here, so the lookup always finds it. The
            // Lox has no running weapon and never reaches this line with null.
            return Labels[weapon];
        }

        /// <summary>Every label any mount can show.</summary>
        public static IEnumerable<string> AllLabels() => Labels.Values;

        public static void AfterAwake(Sadle saddle)
        {
            // Called from RideControls.AfterAwake, so every saddle registers the attack handler
            // next to the jump handler.
            saddle.m_nview.Register<bool, Vector3>(AttackRpc, (_, heavy, look) => Attack(saddle, heavy, look));
        }

        /// <summary>
        /// Sends the rider's attack buttons to the mount's owner and keeps them from the rider.
        /// </summary>
        public static void BeforeSetControls(Player player, Sadle saddle, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            // Heavy is sent only for a secondary press without a primary one; pressing both gives
            // the light attack.
            if (attack | secondaryAttack)
            {
                saddle.m_nview.InvokeRPC(AttackRpc, secondaryAttack && !attack, player.GetLookDir());
            }

            // All four inputs are cleared even when nothing is sent, so a held button never
            // reaches the rider either.
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        }

        /// <summary>The owner's half: decide, and attack for real on the mount itself.</summary>
        private static void Attack(Sadle saddle, bool heavy, Vector3 look)
        {
            var mount = saddle.m_character;
            // Only the owner acts, and a mount already mid-attack ignores new presses, so pressing
            // repeatedly cannot queue attacks.
            if (!saddle.m_nview.IsOwner() || mount == null || mount.IsDead() || mount.InAttack() ||
                !(mount is Humanoid humanoid) || !Weapons.TryGetValue(Utils.GetPrefabName(mount.gameObject), out var weapons))
            {
                return;
            }

            // A run counts only when the saddle's speed is Run and a direction is being held, and
            // it is checked only for mounts that have a running weapon.
            var running = !heavy && weapons.running != null && (int)saddle.m_speed == Run &&
                          saddle.m_controlDir != Vector3.zero;
            // For example, a moose running forward with a light press uses moose_horns at a cost
            // of 15, and a heavy press uses moose_horns_sweep at 18.
            var (weapon, cost) = heavy ? (weapons.heavy, HeavyStamina) :
                running ? (weapons.running, RunningStamina) : (weapons.light, LightStamina);
            var item = Find(humanoid, weapon);
            // Stamina is checked here but spent only after StartAttack succeeds.
            if (item == null || !saddle.HaveStamina(cost))
            {
                return;
            }

            look.y = 0f;
            // A look almost straight up or down leaves too little horizontal direction, so the
            // mount keeps its current facing.
            if (look.sqrMagnitude > 0.01f)
            {
                look.Normalize();
                mount.transform.rotation = Quaternion.LookRotation(look);
                mount.SetLookDir(look);
            }

            // The weapon is equipped only when another one is in hand.
            if (humanoid.GetCurrentWeapon() != item)
            {
                humanoid.EquipItem(item, false);
            }

            if (humanoid.StartAttack(null, false))
            {
                saddle.UseStamina(cost);
            }
        }

        private static ItemDrop.ItemData Find(Humanoid humanoid, string name)
        {
            // Returns the first inventory item whose drop prefab has the given name, or null.
            foreach (var item in humanoid.GetInventory().GetAllItems())
            {
                if (item.m_dropPrefab != null && item.m_dropPrefab.name == name)
                {
                    return item;
                }
            }

            return null;
        }
    }
}
