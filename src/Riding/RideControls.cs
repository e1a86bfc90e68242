/*
 * Takes over how a ridden mount is driven. On the rider's side, ApplyControls turns stick input
 * and the camera's look into a flat world direction and a speed code. It handles the auto-walk
 * toggle and sends both to the mount's owner through the saddle's Controls RPC. BeforeSetControls
 * diverts jump and attack presses into RPCs; on the owner, Jump spends stamina and either starts a
 * lox charge or makes a scaled jump. BeforeMount and AfterDismount enforce companion ownership and
 * restore its order, and BeforeIdle halts the mount's AI while it is ridden. The static fields
 * hold input state for the single local rider.
 */
using BondedCompanion.Behaviour;
using BondedCompanion.Companion;
using UnityEngine;

namespace BondedCompanion.Riding
{
    /// <summary>
    /// Controls a rider sends its mount: steering, auto-walk, jumps and attacks, carried out by the
    /// mount's owner.
    /// </summary>
    internal static class RideControls
    {
        public const string JumpRpc = "BondedCompanion_RideJump";

        /// <summary>
        /// Speed codes sent in the Controls RPC; Run must match MountAttacks.Run.
        /// </summary>
        private const int Stop = 0;
        private const int Walk = 1;
        private const int Run = 2;
        private const int Turn = 3;

        private const float JumpStamina = 10f;
        private const float MooseJumpScale = 1.4f;

        /// <summary>Whether the mount walks forward on its own, toggled by the auto-run key.</summary>
        public static bool AutoWalking { get; private set; }

        /// <summary>
        /// The last speed sent. It feeds Running and detects a switch from moving to Turn.
        /// </summary>
        private static int _lastSpeed;

        /// <summary>Whether the last speed sent was a run.</summary>
        public static bool Running => _lastSpeed == Run;

        /// <summary>
        /// The previous call's key states, so holding a key toggles only once, on the press.
        /// </summary>
        private static bool _autoRunHeld;
        private static bool _runHeld;
        private static bool _autoRunning;

        public static void AfterAwake(Sadle saddle)
        {
            saddle.m_nview.Register(JumpRpc, (_) => Jump(saddle));
            MountAttacks.AfterAwake(saddle);
        }

        /// <summary>Replaces the saddle's controls: sends the mount's owner a direction and speed.</summary>
        public static bool ApplyControls(Sadle saddle, Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun,
            bool block)
        {
            var player = Player.m_localPlayer;
            if (player == null || !saddle.m_nview.IsValid())
            {
                return false;
            }

            var forward = lookDir;
            forward.y = 0f;
            forward.Normalize();
            // Cross(up, forward) is the rightward vector. With forward (0,0,1) and moveDir.x = 1,
            // the result is (1,0,0), so the mount steers right.
            var direction = Vector3.Cross(Vector3.up, forward) * moveDir.x + forward * moveDir.z;
            direction.y = 0f;

            // The toggle flips only on the press edge, not on every call while the key is held.
            if (autoRun && !_autoRunHeld)
            {
                AutoWalking = !AutoWalking;
            }

            _autoRunHeld = autoRun;
            // 0.01 is a squared length, so any input longer than 0.1 counts as steering.
            if (direction.sqrMagnitude > 0.01f)
            {
                AutoWalking = false; // pushing a direction takes back the steering
            }
            else if (AutoWalking)
            {
                direction = forward;
                // While auto-walking, the run key state read in AutoWalkRuns replaces the run
                // argument.
                run = AutoWalkRuns();
            }

            int speed;
            // This is checked before any other input, so even auto-walk or a pushed stick cannot
            // move a lox while it attacks.
            if (Charge.Charges(saddle.m_character) && saddle.m_character.InAttack())
            {
                direction = forward; // no steering during the charge
                speed = Stop;
            }
            else if (direction.sqrMagnitude > 0.01f)
            {
                direction.Normalize();
                speed = run ? Run : Walk;
            }
            else if (block)
            {
                direction = forward;
                speed = Turn;
            }
            else
            {
                direction = Vector3.zero;
                speed = Stop;
            }

            // The rider's riding skill factor goes with every Controls call.
            var skillFactor = player.GetSkills().GetSkillFactor(Skills.SkillType.Ride);
            // On a switch straight from Walk or Run to Turn, an extra Stop is sent before the
            // Turn.
            if (speed == Turn && _lastSpeed is Walk or Run)
            {
                saddle.m_nview.InvokeRPC("Controls", Vector3.zero, Stop, skillFactor);
            }

            _lastSpeed = speed;
            saddle.m_nview.InvokeRPC("Controls", direction, speed, skillFactor);
            return false; // the saddle's own controls are skipped
        }

        /// <summary>Whether an auto-walk runs: the run key held, or toggled when running is set to toggle.</summary>
        private static bool AutoWalkRuns()
        {
            var pressed = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
            // The toggle flips on each press even when toggle-run is off, and AfterMounted resets
            // it.
            if (pressed && !_runHeld)
            {
                _autoRunning = !_autoRunning;
            }

            _runHeld = pressed;
            // With toggle-run set, one press starts running and the next stops it; otherwise the
            // mount runs only while the key is held.
            return ZInput.ToggleRun ? _autoRunning : pressed;
        }

        /// <summary>
        /// On a granted mount, auto-walk and its run toggle are cleared, so every ride starts under
        /// manual control.
        /// </summary>
        public static void AfterMounted(Sadle saddle, bool granted)
        {
            var player = Player.m_localPlayer;
            if (granted && player != null)
            {
                AutoWalking = false;
                _autoRunning = false;
                if (ZInput.IsGamepadActive())
                {
                    // gamepad riders get a hint on the controls
                    var tip = Charge.Charges(saddle.m_character)
                        ? "$bondedcompanion_ride_message_charge"
                        : "$bondedcompanion_ride_message";
                    player.Message(MessageHud.MessageType.TopLeft,
                        Localization.instance.Localize(tip));
                }
            }
        }

        /// <summary>Hands the rider's jump and attack buttons to the mount.</summary>
        public static void BeforeSetControls(Player player, ref bool jump, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            // When the player is not on a valid saddle, every input passes through unchanged.
            if (player.GetDoodadController() is not Sadle saddle || !saddle.IsValid())
            {
                return;
            }

            if (jump)
            {
                // The jump is cleared so the rider does not jump out of the saddle itself.
                jump = false;
                saddle.m_nview.InvokeRPC(JumpRpc);
            }

            MountAttacks.BeforeSetControls(player, saddle, ref attack, ref attackHold,
                ref secondaryAttack, ref secondaryAttackHold);
        }

        /// <summary>
        /// Only its owner may ride a companion; one at home is taken along instead of mounted.
        /// </summary>
        public static bool BeforeMount(Sadle saddle, Humanoid user, bool repeat, bool alt)
        {
            var companion = saddle.m_nview != null && saddle.m_nview.IsValid() ? saddle.m_nview.GetZDO() : null;
            // Only a plain first use by a player on a companion is checked; repeats, alt-use and
            // non-companions are left to the saddle.
            if (!repeat && !alt && user is Player player && CompanionZdo.IsCompanion(companion))
            {
                if (CompanionZdo.Owner(companion) != player.GetPlayerID())
                {
                    player.Message(MessageHud.MessageType.Center,
                        Localization.instance.Localize("$bondedcompanion_ride_not_yours"));
                    return false;
                }

                if (CompanionZdo.IsHome(companion))
                {
                    Companion.Bonding.TakeAlong(player, saddle.m_tambable);
                }

                // The home flag is read again after TakeAlong, so mounting goes ahead only if the
                // companion is no longer at home.
                return !CompanionZdo.IsHome(companion);
            }

            return true;
        }

        /// <summary>
        /// On dismount away from home, a companion's order is set again where the rider left it.
        /// </summary>
        public static void AfterDismount(Sadle saddle, Player player)
        {
            var companion = saddle.m_nview != null && saddle.m_nview.IsValid() ? saddle.m_nview.GetZDO() : null;
            // Only the rider's own companion, and only away from home, has its order set again.
            if (!Bonding.IsOwnPet(player, companion) || CompanionZdo.IsHome(companion))
            {
                return;
            }

            var order = CompanionZdo.Order(companion);
            // A Stay order is left as it is. Any other order is rewritten with the mount's
            // position at dismount, after taking ownership.
            if (order != CompanionOrder.Stay)
            {
                Companion.CompanionKeeper.TakeOwnership(companion);
                CompanionZdo.SetOrder(companion, order, saddle.m_character.transform.position);
            }
        }

        private static void Jump(Sadle saddle)
        {
            var mount = saddle.m_character;
            // A jump needs the owner, a grounded mount and 10 stamina, even for a lox. With 20
            // stamina a lox passes this check, fails the charge's 25 and does nothing, spending no
            // stamina.
            if (!saddle.m_nview.IsOwner() || mount == null || !mount.IsOnGround() || !saddle.HaveStamina(JumpStamina))
            {
                return;
            }

            if (Charge.Charges(mount))
            {
                if (saddle.HaveStamina(Charge.Stamina))
                {
                    saddle.UseStamina(Charge.Stamina);
                    Charge.Start(saddle);
                }

                return;
            }

            saddle.UseStamina(JumpStamina);
            // The jump force is scaled for this one jump and then restored, so a moose jumps at
            // 1.4 times its force while the stored value stays unchanged.
            var jumpForce = mount.m_jumpForce;
            mount.m_jumpForce *= JumpScale(mount);
            mount.Jump(true);
            mount.m_jumpForce = jumpForce;
        }

        /// <summary>How much harder a mount jumps than its own jump force - the moose jumps higher.</summary>
        private static float JumpScale(Character mount) =>
            Utils.GetPrefabName(mount.gameObject) == "Moose" ? MooseJumpScale : 1f;

        /// <summary>Whether the mount is being steered by a rider.</summary>
        public static bool IsSteering(Sadle saddle) =>
            saddle.HaveValidUser() && saddle.m_controlDir != Vector3.zero &&
            saddle.m_speed is Sadle.Speed.Walk or Sadle.Speed.Run or Sadle.Speed.Turn;

        /// <summary>
        /// A mount counts as ridden when its tamable has a saddle with a valid user.
        /// </summary>
        public static bool IsRidden(BaseAI ai) =>
            ai.m_tamable != null && ai.m_tamable.m_saddle != null && ai.m_tamable.m_saddle.HaveValidUser();

        /// <summary>While ridden, the mount's own idle is skipped and its AI stops moving.</summary>
        public static bool BeforeIdle(BaseAI ai)
        {
            // Returning true lets the AI's own idle run; false skips it after stopping the mount's
            // movement.
            if (!IsRidden(ai))
            {
                return true;
            }

            ai.StopMoving();
            return false;
        }
    }
}
