/*
 * Turns key presses and the "companion" and "pet" chat commands into orders for the player's one
 * companion. Update runs every frame. A bond key held on a pet is resolved first through
 * UpdateHold, and while it lasts it keeps the other keys from firing. Otherwise each key calls the
 * same private handlers that Run uses for chat subcommands. Each handler fetches the companion's
 * ZDO through Companion, which also tells the player why nothing happened, and writes orders
 * through Order after taking ownership of that ZDO. The hold state and the release confirmation
 * time are static and shared by the key and chat paths.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using BondedCompanion.Companion;
using BondedCompanion.Core;
using BondedCompanion.Care;
using BondedCompanion.Gear;
using BondedCompanion.UI;
using UnityEngine;

namespace BondedCompanion.Commands
{
    /// <summary>
    /// The one place where the commands live. Every command has keys, a chat command and hover text.
    /// </summary>
    internal static class CompanionCommands
    {
	    /// <summary>
	    /// How far from you the companion can be sent to guard.
	    /// </summary>
	    private const float GuardRange = 60f;

	    /// <summary>
	    /// How far it looks for its own bed.
	    /// </summary>
	    private const float BedRange = 60f;

	    /// <summary>
	    /// How long you have to ask twice to send it home without a bed: a companion kept by mistake
	    /// should not cost every session.
	    /// </summary>
	    private const float ReleaseConfirmSeconds = 10f;

        /// <summary>
        /// For how long the bond key must be held to let a companion go.
        /// </summary>
        public const float HoldSeconds = 2f;

        public static KeyBinding BondKey { get; private set; }
        public static KeyBinding ScreenKey { get; private set; }
        public static KeyBinding FindKey { get; private set; }
        /// <summary>
        /// By default Follow shares H with Bond. UpdateHold relies on this to toggle following when
        /// the key is let go early, because Update skips the follow key on the frame a hold starts.
        /// </summary>
        private static KeyBinding _followKey, _guardKey, _combatKey;

        /// <summary>
        /// The tame being held for letting it go, and since when.
        /// </summary>
        private static Tameable _held;

        /// <summary>
        /// Time.time when the hold began; UpdateHold and HoldProgress measure from it.
        /// </summary>
        private static float _heldSince;

	    /// <summary>
	    /// The layers a guard point can be on.
	    /// </summary>
	    private static int _aimMask;

        /// <summary>
        /// Loads the keybindings from the config file.
        /// </summary>
        public static void BindConfig(ConfigFile config)
        {
	        // Bond and Follow Or Stay both default to H with no modifier. Update tries bonding
	        // first, and a press on an owned pet becomes a hold that UpdateHold resolves.
	        BondKey    = KeyBinding.Bind(config, "Keybinds", "Bond", KeyCode.H, KeyModifier.None,
		        "While looking at one of your tames, makes it your companion; while looking at one of " +
		        "your pets at home, takes it along. Your follower stays at home at your nearest bed for it.");
            _followKey = KeyBinding.Bind(config, "Keybinds", "Follow Or Stay", KeyCode.H,                                KeyModifier.None,  "Tells your companion to follow you, or to stay where it is.");
            _guardKey  = KeyBinding.Bind(config, "Keybinds", "Guard",          KeyCode.H,                                KeyModifier.Alt,   "Sends your companion to guard the spot you're looking at.");
            _combatKey = KeyBinding.Bind(config, "Keybinds", "Combat Mode",    KeyCode.U,                                KeyModifier.None,  "Changes when your companion fights: passive, defensive or offensive.");
            ScreenKey  = KeyBinding.Bind(config, "Keybinds", "Pet Screen",     KeyCode.U,                                KeyModifier.Alt,   "Opens the pet screen for your companion: its stats, gear and name. Alt+E on any of your pets opens it for that pet.");
            FindKey    = KeyBinding.Bind(config, "Keybinds", "Find Pets",      KeyCode.H,                                KeyModifier.Shift, "Highlights your pets nearby for a few seconds, through walls, with their name and distance.");
        }

        /// <summary>
        /// The keyboard shortcuts. Checked once per frame, while you're able and not typing.
        /// </summary>
        public static void Update(Player player)
        {
	        // An active hold is resolved before anything else. When it reports the input as used,
	        // nothing else runs this frame, so a long hold on H never also toggles following.
	        if (_held != null && UpdateHold(player))
	        {
		        return;
	        }
            if (!player.TakeInput()) return;

            if (FindKey.IsDown())
            {
                PetFinder.Show(player);
                return;
            }

            // Bonding a new tame wins over an owned pet. A press on an owned pet only starts the
            // hold and returns, so the shared follow key does nothing on the press frame.
            if (BondKey.IsDown())
            {
                var tame = Bonding.Bondable(player);
                if (tame != null) { Bonding.Bond(player, tame); return; }
                
                var pet = Bonding.OwnPet(player);
                if (pet != null)
                {
	                _held = pet;
	                _heldSince = Time.time;
	                return;
                }
            }
            
            // Guard and follow exclude each other in one frame: when the guard key reads as down,
            // following isn't toggled as well.
            if (_guardKey.IsDown()) Guard(player);
            else if (_followKey.IsDown()) ToggleFollow(player);
            if (_combatKey.IsDown()) SetCombat(player, null);
            // The screen key only opens; the Visible check stops a second open while the screen is
            // shown.
            if (ScreenKey.IsDown() && !PetScreen.Visible) OpenScreen(player);
        }

        /// <summary>
	    /// The bond key held on one of your pets. While it's held, nothing else bound to the same key happens;
	    /// held long enough, the pet is sent home or let go. Let go of early, a pet at home is taken along,
	    /// or following is toggled when that shares the key.
	    /// </summary>
	    private static bool UpdateHold(Player player)
	    {
		    // Kept in a local because _held is cleared below, before the pet is used.
		    Tameable pet = _held;
		    // The pet must still be loaded, valid and owned by this player, or the hold is
		    // dropped.
		    bool own = pet != null && pet.m_nview != null && pet.m_nview.IsValid()
		               && Bonding.IsOwnPet(player, pet.m_nview.GetZDO());
		    // Reads whether the key is held, not whether it was just pressed, through BepInEx's
		    // input layer. The modifier isn't checked, and a binding of None never counts as held.
		    bool down = BondKey.Key != KeyCode.None && BepInEx.UnityInput.Current.GetKey(BondKey.Key);
		    // When the hold is dropped, the return value still uses up this frame while the key is
		    // down, so the same press doesn't reach the other bindings.
		    if (!own || !player.TakeInput())
		    {
			    _held = null;
			    return down;
		    }
		    // Still held and under HoldSeconds: keep waiting and use up the input. Pressed at
		    // 10.0, this returns true at 11.5, and the hold completes at 12.0.
		    if (down && Time.time - _heldSince < HoldSeconds) return true;

		    _held = null;
		    if (down)
		    {
                // A completed hold clears any pending chat release confirmation, so the next
                // /companion release asks again from the start.
                _releaseAskedAt = float.MinValue;
			    Bonding.ReleaseOrSendHome(player, pet.m_nview);
			    return true;
		    }

		    // Let go early: a pet at home comes along. A pet already out toggles follow only when
		    // Follow is bound exactly like Bond.
		    if (CompanionZdo.IsHome(pet.m_nview.GetZDO()))
		    {
			    Bonding.TakeAlong(player, pet);
		    }
		    else if (_followKey.Key == BondKey.Key && _followKey.Modifier == BondKey.Modifier)
		    {
			    ToggleFollow(player);
		    }
		    // False lets Update carry on this frame. The key is up by now, so nothing bound to it
		    // fires again.
		    return false;
	    }

	    /// <summary>
	    /// How far along holding the bond key on a pet is, between 0 and 1.
	    /// </summary>
	    public static float HoldProgress(Tameable pet)
	    {
		    // Only the held pet shows progress. At 1.5 s into the 2 s hold it is 0.75, and
		    // anything past 2 s clamps to 1.
		    return _held != null && _held == pet ? Mathf.Clamp01((Time.time - _heldSince) / HoldSeconds) : 0f;
	    }

        public static void RegisterChatCommands()
        {
            // Both names share Run and the same completion list.
            new Terminal.ConsoleCommand("companion", "[follow|stay|guard|rest|passive|defensive|offensive|status|bond|release|screen|find] commands your companion",
                Run, optionsFetcher: () => Options);
            new Terminal.ConsoleCommand("pet", "[follow|stay|guard|rest|passive|defensive|offensive|status|bond|release|screen|find] commands your companion",
                Run, optionsFetcher: () => Options);
            // isCheat limits it to devcommands.
            new Terminal.ConsoleCommand("companion_bond", "[level] Sets your companion's bond level, for testing. Needs devcommands.",
                SetBond, isCheat: true);
        }

        /// <summary>
        /// For testing. Needs devcommands.
        /// </summary>
        private static void SetBond(Terminal.ConsoleEventArgs args)
        {
            ZDO zdo = CompanionKeeper.Current();
            if (zdo == null) { args.Context.AddString("You have no companion with you."); return; }
            // A missing, non-numeric or negative level prints the current level and the usage, and
            // changes nothing.
            if (args.Length < 2 || !int.TryParse(args[1], out int level) || level < 0)
            {
                args.Context.AddString($"Bond level {Bond.Level(zdo)}. Usage: companion_bond <level>");
                return;
            }

            // Ownership comes first so this client writes the ZDO. The experience is set to
            // exactly the level's threshold: level 3 sets 100·2^1.5 ≈ 282.8. The printed level is
            // capped by the configured maximum, so asking for 50 with a maximum of 10 reports 10.
            CompanionKeeper.TakeOwnership(zdo);
            CareZdo.SetBondXp(zdo, Bond.XpForLevel(level));
            args.Context.AddString($"Bond level {Bond.Level(zdo)}.");
        }

        /// <summary>
        /// Completion list for both chat commands. "mode" cycles the combat mode, as the key does.
        /// </summary>
        private static readonly List<string> Options = new List<string>() {  "follow", "stay", "guard", "rest", "passive", "defensive", "offensive", "mode",
                "status", "bond", "release", "screen", "find" };

        /// <summary>
        /// When "/companion release" was last asked while there was no bed to send the companion to.
        /// </summary>
        private static float _releaseAskedAt = float.MinValue;

		private static void Run(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Lower-cased so "Follow" and "FOLLOW" work. No argument, or any unknown word through
            // the default case, shows the status.
            string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "status";
            // Any other subcommand cancels a pending release confirmation, so the two release asks
            // must come one right after the other.
            if (sub != "release") _releaseAskedAt = float.MinValue;
            switch (sub)
            {
                case "follow":         SetOrder(player, CompanionOrder.Follow); break;
                case "stay":           SetOrder(player, CompanionOrder.Stay); break;
                case "guard":          Guard(player); break;
                case "rest":           Rest(player); break;
                case "passive":        SetCombat(player, CombatMode.Passive); break;
                case "defensive":      SetCombat(player, CombatMode.Defensive); break;
                case "offensive":      SetCombat(player, CombatMode.Offensive); break;
                case "mode":           SetCombat(player, null); break;
                case "bond":           BondLookedAt(player); break;
                case "release":        Release(player); break;
                case "screen":         OpenScreen(player); break;
                case "find":           PetFinder.Show(player); break;
                default:               Status(player); break;
            }
        }

        /// <summary>
        /// Opens the pet screen for the companion.
        /// </summary>
        private static void OpenScreen(Player player)
        {
            ZDO zdo = Companion(player);
            if (zdo != null) PetScreen.Open(zdo);
        }

        /// <summary>
        /// Switches between following and staying.
        /// </summary>
        private static void ToggleFollow(Player player)
        {
            ZDO zdo = Companion(player);
            if (zdo == null) return;

            // Any order other than Follow, Guard included, switches to Follow.
            SetOrder(player, CompanionZdo.Order(zdo) == CompanionOrder.Follow ? CompanionOrder.Stay : CompanionOrder.Follow);
        }

        private static void SetOrder(Player player, CompanionOrder order)
        {
            ZDO zdo = Companion(player);
            if (zdo == null) return;

            // The live instance's position is used when the companion is loaded, and the stored
            // ZDO position otherwise. Stay pins the spot where it is now.
            GameObject instance = CompanionKeeper.CurrentInstance();
            Vector3 where = instance != null ? instance.transform.position : zdo.GetPosition();
            Order(player, zdo, order, where);
        }

        /// <summary>
        /// Sends it to the aimed point, or to stay in a free bed there.
        /// </summary>
        private static void Guard(Player player)
        {
            ZDO zdo = Companion(player);
            if (zdo == null) return;

            // With no hit within reach (see AimPoint), no order is given.
            if (!AimPoint(player, out Vector3 point))
            {
                player.Message(MessageHud.MessageType.Center, "$bondedcompanion_guard_nowhere");
                return;
            }

            // Without a prefab, no bed is looked for and the companion just guards the point.
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            var under = prefab != null ? CompanionBed.Under(point, prefab.name) : null;
            long claimed = under != null ? under.ClaimedBy : 0L;
            // A bed under the aimed point is used only when it is unclaimed (0) or claimed by the
            // companion's owner, and IsInUse is false for this companion. The companion then stays
            // there and the bed becomes its own. Any other bed is guarded like plain ground.
            if (under != null && (claimed == 0 || claimed == CompanionZdo.Owner(zdo)) && !under.IsInUse(zdo))
            {
	            Order(player, zdo, CompanionOrder.Stay, under.transform.position);
	            CompanionZdo.SetBed(zdo, under.transform.position);
	            return;
            }
            Order(player, zdo, CompanionOrder.Guard, point);
        }

        private static void Rest(Player player)
        {
            ZDO zdo = Companion(player);
            if (zdo == null) return;

            // Beds are searched within BedRange of the player, not of the companion.
            var bed = CompanionBed.FindFree(zdo, player.transform.position, BedRange);
            if (bed == null)
            {
	            // The second search drops the roof requirement only to pick the message: a bed
	            // exists but has no shelter, or there is no bed at all.
	            if (CompanionBed.FindFree(zdo, player.transform.position, BedRange, requireRoof: false) != null)
		             player.Message(MessageHud.MessageType.Center, "$bondedcompanion_rest_no_roof");
                else player.Message(MessageHud.MessageType.Center, "$bondedcompanion_rest_no_bed");
                return;
            }

            // Staying at the bed's position plus SetBed is the same pair Guard uses on a bed.
            Order(player, zdo, CompanionOrder.Stay, bed.transform.position);
	        CompanionZdo.SetBed(zdo, bed.transform.position);
        }

        private static void Order(Player player, ZDO zdo, CompanionOrder order, Vector3 point)
        {
	        // Every order and combat change goes through ownership first, so this client may write
	        // the ZDO.
	        CompanionKeeper.TakeOwnership(zdo);
            CompanionZdo.SetOrder(zdo, order, point);
            
	        // An injured companion given any order but Follow replies that it follows anyway. The
	        // order itself is still stored.
	        string key = CompanionZdo.IsInjured(zdo) && order != CompanionOrder.Follow
		        ? "$bondedcompanion_injured_follows" : CompanionText.Order(order);
	        player.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize("$bondedcompanion_said",
                    CompanionText.Name(zdo), Localization.instance.Localize(key)));
        }

        private static void SetCombat(Player player, System.Nullable<CombatMode> mode)
        {
            ZDO zdo = Companion(player);
            if (zdo == null) return;

            // With no mode given, it moves to the next stored number modulo 3: 0→1, 1→2, 2→0.
            CombatMode next = mode ?? (CombatMode)(((int)CompanionZdo.Combat(zdo) + 1) % 3);
	        CompanionKeeper.TakeOwnership(zdo);
            CompanionZdo.SetCombat(zdo, next);
            player.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize("$bondedcompanion_said",
                    CompanionText.Name(zdo), Localization.instance.Localize(CompanionText.Combat(next))));
        }

        private static void Status(Player player)
        {
	        // With no companion along, say where the pets at home are.
	        var pets = PetRoster.Pets(player);
	        // With no companion record but pets at home, only the home line is shown. With
	        // neither, Companion below says there is no companion.
	        if (CompanionKeeper.Record(player) == null && pets.Count > 0)
	        {
		        player.Message(MessageHud.MessageType.Center, HomeLine(pets));
		        return;
	        }
            ZDO zdo = Companion(player);
            if (zdo == null) return;

            GameObject instance = CompanionKeeper.CurrentInstance();
            // Uses the live instance's position when there is one. The distance is rounded to
            // whole units and formatted in the invariant culture.
            float distance = Vector3.Distance(instance != null ? instance.transform.position : zdo.GetPosition(),
                player.transform.position);
            // When injured, the order part of the status line says so instead of naming the order.
            string order = CompanionZdo.IsInjured(zdo) ? "$bondedcompanion_status_injured" : CompanionText.Order(CompanionZdo.Order(zdo));
	        string line = Localization.instance.Localize("$bondedcompanion_status",
                CompanionText.Name(zdo), Localization.instance.Localize(order),
                Localization.instance.Localize(CompanionText.Combat(CompanionZdo.Combat(zdo))),
                Mathf.RoundToInt(distance).ToString(CultureInfo.InvariantCulture))
                + "\n" + Localization.instance.Localize(BondProgress(zdo));
	        // Pets left at home: say which, and where they are.
	        player.Message(MessageHud.MessageType.Center,
		        pets.Count > 0 ? line + "\n" + HomeLine(pets) : line);
        }
        
        /// <summary>
        /// The pets left at home, each one's name and, where it's in another world, which one.
        /// </summary>
        private static string HomeLine(List<CompanionRecord> pets)
        {
	        // A pet whose home world UID differs from this world's gets that world's stored name
	        // beside its own.
	        long world = ZNet.instance.GetWorldUID();
	        var names = new List<string>();
	        foreach (CompanionRecord pet in pets)
	        {
		        string name = CompanionText.Name(record: pet);
		        names.Add(pet.HomeWorld == world
			        ? name : Localization.instance.Localize("$bondedcompanion_status_in_world", name, pet.HomeWorldName));
	        }

	        return Localization.instance.Localize("$bondedcompanion_status_home", string.Join(", ", names));
        }

        /// <summary>
        /// The care line, with what it needs for its next bond level appended.
        /// </summary>
        private static string BondProgress(ZDO zdo)
        {
	        int level = Bond.Level(zdo);
	        string line = UI.CompanionHoverText.CareLine(zdo);
	        // At the top level only the care line is shown.
	        if (Bond.IsMaxLevel(level)) return line;
	        // Current experience rounded down, over the next threshold rounded up. At 130.4 xp and
	        // level 2 this gives 130/283, since level 3 needs 100·2^1.5 ≈ 282.8.
	        string need = Mathf.FloorToInt(CareZdo.BondXp(zdo)).ToString(CultureInfo.InvariantCulture) + "/"
	                      + Mathf.CeilToInt(Bond.XpForLevel(level + 1)).ToString(CultureInfo.InvariantCulture);
	        return line + " · " + Localization.instance.Localize("$bondedcompanion_next_level", need);
        }

        /// <summary>
        /// The bond key in command form: bonds the tame or takes the pet at home along, whichever fits.
        /// </summary>
        private static void BondLookedAt(Player player)
        {
            Tameable tame = Bonding.Bondable(player);
            if (tame != null) { Bonding.Bond(player, tame); return; }

            // Unlike the key, chat handles only a pet at home. The fallback message explains how
            // to bond.
            Tameable pet = Bonding.OwnHomePet(player);
            if (pet != null) { Bonding.TakeAlong(player, pet); return; }
            player.Message(MessageHud.MessageType.Center, "$bondedcompanion_bond_how");
        }

        /// <summary>
		/// Sends a companion to its bed, or lets it go when there's none.
		/// Letting it go takes asking twice: one release by mistake should not cost the companion.
		/// </summary>
		private static void Release(Player player)
        {
            if (Companion(player) == null) return;

            // When Bonding.HasHomeBed finds a bed, the companion goes home at once with no
            // confirmation.
            if (Bonding.HasHomeBed(player, true))
            {
	            _releaseAskedAt = float.MinValue;
	            Bonding.SendFollowerHome(player);
	            return;
            }

            // The first ask arms the confirmation. Because of float.MinValue the gap is huge, so a
            // fresh ask always lands here. Asked at 20 s, a second ask at 27 s releases, while one
            // at 31 s only arms it again.
            if (Time.time - _releaseAskedAt > ReleaseConfirmSeconds)
            {
	            _releaseAskedAt = Time.time;
	            player.Message(MessageHud.MessageType.Center, "$bondedcompanion_release_confirm");
	            return;
            }

            // Cleared before releasing so a later ask starts over.
            _releaseAskedAt = float.MinValue;
            Bonding.Release(player);
        }

        /// <summary>
        /// The companion, or a message saying why there isn't one.
        /// </summary>
        private static ZDO Companion(Player player)
        {
	        // Two cases with different messages: no companion at all, or one that
	        // CompanionKeeper.Current can't give here.
	        if (CompanionKeeper.Record(player) == null)
	        {
		        player.Message(MessageHud.MessageType.Center, "$bondedcompanion_none");
		        return null;
	        }
            ZDO zdo = CompanionKeeper.Current();
            if (zdo == null) player.Message(MessageHud.MessageType.Center, "$bondedcompanion_not_here");
            return zdo;
        }
        
        /// <summary>
        /// Where the camera is looking, for anything but characters.
        /// </summary>
        private static bool AimPoint(Player player, out Vector3 point)
        {
	        // The mask is built once, on first use. Character layers aren't in it, so the ray
	        // passes creatures and hits what lies behind them.
	        if (_aimMask == 0) _aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
	        Transform eye = GameCamera.instance != null ? GameCamera.instance.transform : null;
	        // The ray reaches 70 units from the camera, but the hit must also be within GuardRange
	        // (60) of the player. A hit 65 units from the player is refused.
	        if (eye != null && Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, 70f, _aimMask)
	                            && Vector3.Distance(hit.point, player.transform.position) <= GuardRange)
	        {
		        point = hit.point;
		        return true;
	        }
	        point = Vector3.zero;
	        return false;
        }
    }
}
