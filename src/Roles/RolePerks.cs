/*
 * Works out each companion role's perks for the local player and applies them from game hooks.
 * BindConfig must run first, since every tuning value is read through the fields it fills.
 * Register adds the status effects that Update later turns on and off by hashed name. The damage
 * hooks raise a hunter's hits and split the owner's hits with a healer. The drop hooks pass a spot
 * to RedirectDrop through the shared _dropAt, which is set before a drop and cleared after it.
 * Update runs on two timers and keeps role effects, scout pins, healing and scout warnings
 * current.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BondedCompanion.Care;
using BondedCompanion.Companion;
using BondedCompanion.Gear;
using BondedCompanion.Prefabs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BondedCompanion.Roles
{
    /// <summary>
    ///     What the chosen role gives its owner, as long as it's with them and out of its den.
    ///     Hunter: bonus damage; Healer: takes a share of the damage aimed at its owner, and heals
    ///     them while it stands by; Hauler: extra carry weight; Forager: more pulled, and the
    ///     odd extra pick; Scout: minimap pins for wild creatures near it.
    /// </summary>
    internal static class RolePerks
    {
        /// <summary>
        /// Each setting is read per pet through At(zdo), given that pet's ZDO; the values are
        /// percents or metres, except healing, which is health per Update check, and carry weight.
        /// </summary>
        private static BondScaled _hunterDamage, _healerShare, _healerRange, _healerHeal,
            _foragerChance, _foragerRange, _scoutRange, _scoutSpeed, _haulerCarry;

        /// <summary>
        /// A plain config value, so it is the same for every pet, unlike the fields above; it is
        /// bounded 0 to 100 and marked admin-only.
        /// </summary>
        private static ConfigEntry<int> _scoutTrophyLevel;

        /// <summary>
        ///     Role tuning: damage, threat to share, radii, carry weight, extra chance, pins.
        /// </summary>
        public static void BindConfig(ConfigFile config)
        {
            // Every role setting goes into this one config section.
            const string section = "Roles";
            _hunterDamage = new BondScaled(config, section, "Hunter Damage Bonus",
                "How much more damage, in percent, a hunter does to creatures", 10f, 2f, 200f);
            _healerShare = new BondScaled(config, section, "Healer Damage Share",
                "How much of the damage aimed at you, in percent, a healer nearby takes instead", 10f,
                2.5f, 100f);
            _healerRange = new BondScaled(config, section, "Healer Range",
                "How close, in metres, a healer must be to take damage for you and heal you", 10f,
                1f, HunterBringRange);
            _healerHeal = new BondScaled(config, section, "Healer Healing",
                "How much health a second a healer gives you while you're hurt, and its home's pets",
                1f, 0.22f, HunterBringRange);
            _foragerChance = new BondScaled(config, section, "Forager Bonus Chance",
                "The chance, in percent, of one more of what you pick near a forager", 15f, 3f, 100f);
            _foragerRange = new BondScaled(config, section, "Forager Range",
                "How far from you, in metres, a forager gathers wild plants, and finds more of what you pick",
                12f, 1f, HunterBringRange);
            _scoutRange = new BondScaled(config, section, "Scout Range",
                "How far from a scout, in metres, wild creatures show on your minimap", 60f, 4f, 200f);
            _scoutSpeed = new BondScaled(config, section, "Scout Speed Bonus",
                "How much faster, in percent, you move with a scout nearby", 5f, 0.55f, 100f);
            _scoutTrophyLevel = config.Bind(section, "Scout Trophy Icons Level", 5,
                new ConfigDescription(
                    "From this bond level, a scout's minimap pins show each creature's trophy instead of a red (enemy) or green (animal) dot. (Synced with server)",
                    new AcceptableValueRange<int>(0, 100),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            _haulerCarry = new BondScaled(config, section, "Hauler Carry Weight",
                "How much more weight you can carry with a hauler nearby", 25f, 5f, 1000f);
        }

        /// <summary>
        ///     Does it show its trophy on the minimap, from its bond level?
        /// </summary>
        public static bool ShowsTrophies(ZDO zdo)
        {
            // Compared with the pet's own bond level: with the setting at 5, a pet at bond 5 shows
            // trophies and a pet at bond 4 shows dots.
            return Bond.Level(zdo) >= _scoutTrophyLevel.Value;
        }

        public static int ScoutTrophyLevel => _scoutTrophyLevel.Value;

        /// <summary>
        /// Register and Update both use this one list, so an effect's name always matches between
        /// creating it and looking it up by stable hash.
        /// </summary>
        private static readonly (PetRole Role, string Name)[] EffectNames =
        {
            (PetRole.Hunter, "BondedCompanion_Hunting"), (PetRole.Healer, "BondedCompanion_Healing"),
            (PetRole.Forager, "BondedCompanion_Foraging"), (PetRole.Scout, "BondedCompanion_Scouted"),
            (PetRole.Hauler, "BondedCompanion_Hauling")
        };

        /// <summary>
        ///     The five role status effects, so the player's HUD shows what they're getting.
        /// </summary>
        public static void Register()
        {
            foreach ((PetRole role, string name) in EffectNames)
            {
                // Each effect starts as a bare SE_Stats; SetStats fills its speed or carry values
                // while it runs, and SetEffect gives it an icon the first time it is added.
                SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
                effect.name = name;
                // The localization token comes from the lowercased role, e.g. Hunter gives
                // $bondedcompanion_role_hunter.
                effect.m_name = "$bondedcompanion_role_" + role.ToString().ToLowerInvariant();
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
            }
        }

        /// <summary>
        /// Percent of extra damage; a value of 10 becomes a 1.1 multiplier in BeforeApplyDamage.
        /// </summary>
        public static float HunterDamage(ZDO zdo)
        {
            return _hunterDamage.At(zdo);
        }

        /// <summary>
        /// Percent of a hit moved onto the healer; Guard divides it by 100.
        /// </summary>
        public static float HealerShare(ZDO zdo)
        {
            return _healerShare.At(zdo);
        }

        public static float HealerRange(ZDO zdo)
        {
            return _healerRange.At(zdo);
        }

        /// <summary>
        /// Health given per Update check, and Update checks once a second.
        /// </summary>
        public static float HealerHeal(ZDO zdo)
        {
            return _healerHeal.At(zdo);
        }

        public static float ScoutRange(ZDO zdo)
        {
            return _scoutRange.At(zdo);
        }

        /// <summary>
        /// Percent; SetStats turns it into a fraction.
        /// </summary>
        public static float ScoutSpeed(ZDO zdo)
        {
            return _scoutSpeed.At(zdo);
        }

        public static float HaulerCarry(ZDO zdo)
        {
            return _haulerCarry.At(zdo);
        }

        /// <summary>
        /// Percent; AfterPick rolls against it divided by 100.
        /// </summary>
        public static float ForagerChance(ZDO zdo)
        {
            return _foragerChance.At(zdo);
        }

        public static float ForagerRange(ZDO zdo)
        {
            return _foragerRange.At(zdo);
        }

        /// <summary>
        ///     The role this pet is giving its owner right now (it has to be theirs, out and about).
        /// </summary>
        public static PetRole ActiveRole(ZDO zdo)
        {
            // Any of these means the pet gives nothing: a null or non-companion ZDO, a pet in its
            // den, an injured pet, or one whose bond has not unlocked perks.
            if (zdo == null || !CompanionZdo.IsCompanion(zdo) || CompanionZdo.IsHome(zdo)
                            || CompanionZdo.IsInjured(zdo) || !Bond.PerksUnlocked(zdo))
            {
                return PetRole.None;
            }

            // Otherwise the role comes from the pet's gear, which can itself be none.
            return PetGear.Role(zdo);
        }

        /// <summary>
        ///     The active role of the pet behind a character, if it is one.
        /// </summary>
        private static PetRole ActiveRole(Character character)
        {
            // A null character, or one without a valid network view, gives no role, so callers can
            // pass any attacker.
            ZNetView nview = character != null ? character.m_nview : null;
            if (nview == null || !nview.IsValid())
            {
                return PetRole.None;
            }

            return ActiveRole(nview.GetZDO());
        }

        /// <summary>
        ///     A hunter hits harder.
        /// </summary>
        public static void BeforeApplyDamage(Character victim, HitData hit)
        {
            Character attacker = hit.GetAttacker();
            // Hits with no attacker and self-inflicted hits get no perk.
            if (attacker == null || attacker == victim)
            {
                return;
            }

            // Only wild creatures take the bonus; players and tamed creatures do not. Example: a
            // bonus of 10 turns a 50-damage hit into 55.
            if (!victim.IsPlayer() && !victim.IsTamed() && ActiveRole(attacker) == PetRole.Hunter)
            {
                hit.ApplyModifier(1f + HunterDamage(attacker.m_nview.GetZDO()) / 100f);
                // Returning here skips the healer check, which could not apply anyway, because
                // this victim is not a player.
                return;
            }

            // The owner takes a hit; a healer close by takes part of it instead.
            if (victim == Player.m_localPlayer && !attacker.IsTamed())
            {
                // The cast holds because the victim was just matched to the local player.
                Guard((Player)victim, hit);
            }
        }

        /// <summary>
        ///     A healer next to its owner takes a share of a hit aimed at them, and keeps the rest.
        /// </summary>
        private static void Guard(Player player, HitData hit)
        {
            // The healer is found through CompanionKeeper.Current, not through the hit, so only
            // that pet can guard.
            ZDO zdo = CompanionKeeper.Current();
            if (ActiveRole(zdo) != PetRole.Healer)
            {
                return;
            }

            // The ZDO needs a loaded instance in the scene; a healer that is not loaded cannot
            // take damage.
            ZNetView nview = ZNetScene.instance.FindInstance(zdo);
            Character healer = nview != null ? nview.GetComponent<Character>() : null;
            // A healer that is dead, below 30% of its max health (GuardMinHealth) or farther than
            // its range takes no share.
            if (healer == null || healer.IsDead() || healer.GetHealth() < healer.GetMaxHealth()*GuardMinHealth
                || Vector3.Distance(healer.transform.position, player.transform.position)>
                HealerRange(zdo))
            {
                return;
            }

            // Example: a share of 10 and a 40-damage hit give share 0.1 and shared 4; the owner
            // then takes 36 and the healer takes 4.
            float share = HealerShare(zdo)/100f;
            float shared = hit.GetTotalDamage()*share;
            // A share under one point is dropped entirely, e.g. 10% of a 5-damage hit, and the
            // owner's hit stays unchanged.
            if (shared < 1f)
            {
                return;
            }

            // ApplyModifier scales every damage type in the owner's hit, while the healer's part
            // is plain untyped damage summed from all of them.
            hit.ApplyModifier(1f - share);
            HitData taken = new HitData { m_point = healer.GetCenterPoint(), m_dir = hit.m_dir };
            taken.m_damage.m_damage = shared;
            // The healer's hit names the same attacker as the original hit.
            taken.SetAttacker(hit.GetAttacker());
            healer.Damage(taken);
        }

        /// <summary>
        ///     A hunter that strikes the kill drops its loot by its owner, not where it got the
        ///     blow in. Only if the owner is near the kill; otherwise the loot stays with the kill.
        /// </summary>
        public static void BeforeDrop(CharacterDrop drop)
        {
            // Runs before a character's loot drops; RedirectDrop then reads _dropAt and AfterDrop
            // clears it, so the three must run in that order around one drop.
            _dropAt = DropSpot(HunterOwner(drop), drop.transform.position);
        }

        /// <summary>
        ///     Stamps the hunter's owner on the ragdoll, so its loot later lands by them too.
        /// </summary>
        public static void AfterRagdollSetup(Ragdoll ragdoll, CharacterDrop drop)
        {
            // Only kills whose last hit came from an active hunter are stamped; an owner of 0
            // means no hunter.
            long owner = HunterOwner(drop);
            if (owner != 0 && ragdoll.m_nview != null && ragdoll.m_nview.IsValid())
            {
                ragdoll.m_nview.GetZDO().Set(BringToKey, owner);
            }
        }

        /// <summary>
        ///     Restates <see cref="BeforeDrop"/> for a carcass being looted after going
        ///     ragdoll, so both drops land together.
        /// </summary>
        public static void BeforeRagdollLoot(Ragdoll ragdoll)
        {
            // An invalid carcass leaves _dropAt null; any owner read from the stamp goes through
            // the same owner-0 check in DropSpot.
            _dropAt = ragdoll.m_nview != null && ragdoll.m_nview.IsValid()
                ? DropSpot(ragdoll.m_nview.GetZDO().GetLong(BringToKey), ragdoll.transform.position)
                : null;
        }

        private static long HunterOwner(CharacterDrop drop)
        {
            // The killer is the attacker of the dying character's last hit; a drop with no
            // character or no last hit has no attacker.
            Character attacker = drop != null && drop.m_character != null
                ? drop.m_character.m_lastHit?.GetAttacker()
                : null;
            if (ActiveRole(attacker) != PetRole.Hunter)
            {
                return 0;
            }

            // The view is valid here, because ActiveRole(Character) returns a role only for a
            // valid view.
            return CompanionZdo.Owner(attacker.m_nview.GetZDO());
        }

        /// <summary>
        ///     Where the kill should bring its loot: at the owner who was running with the
        ///     hunter, not where the blow came in. Only if they're actually standing near the
        ///     kill; otherwise the drop stays with the kill as it was.
        /// </summary>
        private static Vector3? DropSpot(long owner, Vector3 kill)
        {
            // Owner 0 means no hunter made the kill, so the loot is not moved.
            if (owner == 0)
            {
                return null;
            }

            foreach (Player player in Player.GetAllPlayers())
            {
                // The owner is matched by player ID; if they are dead or more than 50 m
                // (HunterBringRange) from the kill, the loot falls where it is. Example: an owner
                // at (10, 0, 5) facing +z gets the loot at (10, 1, 6).
                if (player.GetPlayerID() == owner && !player.IsDead()
                                                 && Vector3.Distance(player.transform.position, kill) <=
                                                 HunterBringRange)
                {
                    // Just in front of them, so they stand beside the loot
                    // instead of on top of it.
                    return player.transform.position + player.transform.forward + Vector3.up;
                }
            }

            // No living owner is near the kill, so the drop keeps its own position.
            return null;
        }

        public static void AfterDrop()
        {
            // Clearing after every drop stops a later, unrelated drop from reusing this spot.
            _dropAt = null;
        }

        /// <summary>
        ///     Where a hunter's kill leaves its loot, instead of just where it fell.
        /// </summary>
        public static void RedirectDrop(ref Vector3 centerPos)
        {
            // Null means no hunter redirect, so centerPos keeps the position the game set.
            if (_dropAt != null)
            {
                centerPos = _dropAt.Value;
            }
        }

        /// <summary>
        ///     Whether the local player may pick something: it has to be ready to pick and not
        ///     held in tar.
        /// </summary>
        public static bool CanPick(Pickable pickable, Humanoid user)
        {
            // Anyone but the local player is refused, as are pickables without a valid network
            // view, disabled or already-picked ones, and ones without a positive respawn time.
            if (user != Player.m_localPlayer || pickable.m_nview == null || !pickable.m_nview.IsValid()
                || pickable.m_enabled == 0 || pickable.m_picked || pickable.m_respawnTimeMinutes <= 0f)
            {
                return false;
            }

            // Tar matters only for pickables flagged m_tarPreventsPicking; one without a Floating
            // component counts as free.
            Floating tar = pickable.m_tarPreventsPicking ? pickable.GetComponent<Floating>() : null;
            return tar == null || !tar.IsInTar();
        }

        /// <summary>
        ///     A forager near something its owner picks gives a chance of one more of it, dropped
        ///     by the pickable.
        /// </summary>
        public static void AfterPick(Pickable pickable, Player player)
        {
            // The chance roll comes before the scene lookup, so most picks stop here. Example: a
            // chance of 15 gives 0.15, and Random.value falls below that about 15 times in 100.
            ZDO zdo = CompanionKeeper.Current();
            if (ActiveRole(zdo) != PetRole.Forager || Random.value >= ForagerChance(zdo)/100f)
            {
                return;
            }

            ZNetView nview = ZNetScene.instance.FindInstance(zdo);
            // The range is measured from the forager to the pickable, not from the player.
            if (nview == null || Vector3.Distance(nview.transform.position, pickable.transform.position) >
                ForagerRange(zdo))
            {
                return;
            }

            // One extra of the pickable's item drops at the pickable, with no offset.
            pickable.Drop(pickable.m_itemPrefab, 0, 1);
            DamageText.instance.ShowText(DamageText.TextType.Bonus, pickable.transform.position + Vector3.up,
                "+1", true);
            player.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize("$bondedcompanion_forager_found",
                    CompanionText.Name(zdo)));
        }

        /// <summary>
        ///     Keeps the role's effect from the active pet up to date, refreshes the scout's
        ///     minimap pins, heals for a healer and warns for a scout.
        /// </summary>
        public static void Update(Player player)
        {
            // There are two timers: pins refresh every 0.5 s (PinInterval) and everything else
            // once a second; if neither is due, nothing is looked up.
            bool pinsDue = Time.time >= _nextPins;
            bool checkDue = Time.time >= _nextCheck;
            if (!pinsDue && !checkDue)
            {
                return;
            }

            ZDO zdo = CompanionKeeper.Current();
            PetRole role = ActiveRole(zdo);
            // A pet with no role is not looked up; an unloaded or dead pet counts as no role,
            // which turns every effect off below and drops the scout's own pins.
            ZNetView nview = role == PetRole.None ? null : ZNetScene.instance.FindInstance(zdo);
            Character pet = nview != null ? nview.GetComponent<Character>() : null;
            if (pet == null || pet.IsDead())
            {
                role = PetRole.None;
            }

            if (pinsDue)
            {
                _nextPins = Time.time + PinInterval;
                // Passing null still lets UpdatePins show the creatures from ScoutLookout.
                UpdatePins(role == PetRole.Scout ? pet : null, zdo);
            }

            if (!checkDue)
            {
                return;
            }

            // Effects, healing and warnings therefore change at most once a second.
            _nextCheck = Time.time + 1f;

            // Each role's effect is on only while its pet is close enough for the role to count.
            float distance = role != PetRole.None ? Vector3.Distance(pet.transform.position, player.transform.position) : float.MaxValue;
            // With no role the distance is float.MaxValue, so every effect is removed; otherwise only
            // the pet's own role effect can be on, and only within PerkRange, e.g. a hauler 25 m
            // away (limit 20 m) gives no carry bonus.
            foreach ((PetRole effectRole, string name) in EffectNames)
            {
                SetEffect(player, name.GetStableHashCode(), effectRole,
                    role == effectRole && distance <= PerkRange(role, zdo),
                    stats => SetStats(stats, effectRole, zdo));
            }

            // A healer close by heals its owner while they're hurt.
            if (role == PetRole.Healer && distance <= HealerRange(zdo) && player.GetHealth() < player.GetMaxHealth())
            {
                // Heal runs once per check, so HealerHeal is health per second; e.g. a value of 1
                // brings a player at 40 of 50 health to full in 10 s.
                player.Heal(HealerHeal(zdo), false);
            }

            if (role == PetRole.Scout)
            {
                Warn(player, pet, zdo);
            }
            else
            {
                // Clearing the set means that creatures already targeting the owner count as new
                // once a scout is active again.
                Warned.Clear();
            }
        }

        /// <summary>
        ///     How close the pet has to be for its role to be of any use.
        /// </summary>
        private static float PerkRange(PetRole role, ZDO zdo)
        {
            // Hunter and scout use fixed ranges of 50 m and 30 m; every other role falls through
            // to the hauler's 20 m, though None never reaches here, because Update checks that the
            // roles match first.
            switch (role)
            {
                case PetRole.Hunter:
                    return HunterBringRange;
                case PetRole.Healer:
                    return HealerRange(zdo);
                case PetRole.Forager:
                    return ForagerRange(zdo);
                case PetRole.Scout:
                    return ScoutPaceRange;
                default:
                    return HaulerRange;
            }
        }

        private static void SetStats(SE_Stats stats, PetRole role, ZDO zdo)
        {
            // Only scout and hauler effects carry numbers; the others show just a name and an
            // icon. A speed bonus of 5 becomes 0.05.
            if (role == PetRole.Scout)
            {
                stats.m_speedModifier = ScoutSpeed(zdo) / 100f;
            }
            else if (role == PetRole.Hauler)
            {
                // The carry weight is added as it is, e.g. 25 more.
                stats.m_addMaxCarryWeight = HaulerCarry(zdo);
            }
        }

        private static void SetEffect(Player player, int hash, PetRole role, bool on,
            System.Action<SE_Stats> set)
        {
            SEMan seman = player.GetSEMan();
            StatusEffect has = seman.GetStatusEffect(hash);
            // When off, the running effect is removed if there is one; nothing else changes.
            if (!on)
            {
                if (has != null)
                {
                    seman.RemoveStatusEffect(hash, true);
                }

                return;
            }

            if (has == null)
            {
                // The role's collar icon, set once on the effect's prefab.
                StatusEffect prefab = ObjectDB.instance.GetStatusEffect(hash);
                // The icon is set on the shared ObjectDB prefab only while it has none, so this
                // happens on the first add; a missing collar prefab leaves the icon null, and the
                // next add tries again.
                if (prefab != null && prefab.m_icon == null)
                {
                    ItemDrop collar = ObjectDB.instance.GetItemPrefab(GearPrefabs.CollarPrefab(role))
                        ?.GetComponent<ItemDrop>();
                    prefab.m_icon = collar != null ? collar.m_itemData.GetIcon() : null;
                }

                has = seman.AddStatusEffect(hash);
            }

            // Stats are set again on every check, not only on add, so bond or config changes reach
            // an effect that is already running.
            if (has is SE_Stats stats)
            {
                set(stats);
            }
        }

        /// <summary>
        ///     The wild creatures near the active scout, handed to the map as minimap pins.
        /// </summary>
        private static void UpdatePins(Character scout, ZDO zdo)
        {
            // Maps each creature to whether its pin shows a trophy; it stays empty when there is
            // no scout and nothing is spotted.
            Dictionary<Character, bool> found = new Dictionary<Character, bool>();
            if (scout != null)
            {
                // Measured from the scout, not from the owner.
                float range = ScoutRange(zdo);
                // The trophy level is this pet's own bond, not the owner's nor any other pet's.
                bool trophy = ShowsTrophies(zdo);
                foreach (BaseAI ai in BaseAI.m_instances)
                {
                    Character character = ai.m_character;
                    // Only living, wild, non-player creatures within the scout's range are
                    // counted.
                    if (character != null && !character.IsDead() && !character.IsPlayer() && !character.IsTamed()
                        && Vector3.Distance(character.transform.position, scout.transform.position) <= range)
                    {
                        found[character] = trophy;
                    }
                }
            }

            // Creatures spotted elsewhere; a creature found both ways shows its trophy if
            // either says so.
            foreach ((Character character, bool trophy) in ScoutLookout.Spotted())
            {
                // This reads as (found and seen) or trophy, so a true from either source wins.
                found[character] = found.TryGetValue(character, out bool seen) && seen || trophy;
            }

            ScoutPins.Show(found);
        }

        /// <summary>
        ///     A scout warns its owner when a new wild creature nearby has them as its target.
        /// </summary>
        private static void Warn(Player player, Character pet, ZDO zdo)
        {
            // Without a BaseAI there is no alert effect to play, and Warned is left as it was.
            BaseAI ai = pet.GetComponent<BaseAI>();
            if (ai == null)
            {
                return;
            }

            bool newcomer = false;
            HashSet<ZDOID> now = new HashSet<ZDOID>();
            foreach (BaseAI other in BaseAI.m_instances)
            {
                Character character = other.m_character;
                // Counts only living, untamed creatures within 40 m (WarnRange) of the owner whose
                // current target is the owner.
                if (character == null || character.IsDead() || character.IsTamed()
                    || other.GetTargetCreature() != player
                    || Vector3.Distance(character.transform.position, player.transform.position) > WarnRange)
                {
                    continue;
                }

                ZDOID zdoid = character.GetZDOID();
                now.Add(zdoid);
                // A creature is new if it was not targeting the owner at the last check.
                newcomer |= !Warned.Contains(zdoid);
            }

            // The intersect and then the union leave Warned equal to the current set, so a
            // creature that stops targeting the owner drops out and can count as new again.
            Warned.IntersectWith(now);
            Warned.UnionWith(now);
            // At most one warning every 20 s; a newcomer seen in that time is still recorded
            // above, so it does not warn later. _lastWarning starts at float.MinValue, so the
            // first warning is never held back.
            if (!newcomer || Time.time - _lastWarning < WarnInterval)
            {
                return;
            }

            _lastWarning = Time.time;
            // The alert effect plays at the scout, not at the owner.
            ai.m_alertedEffects.Create(ai.transform.position, Quaternion.identity);
            player.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize("$bondedcompanion_scout_warn", CompanionText.Name(zdo)));
        }

        /// <summary>
        /// The largest owner-to-kill distance for moving loot; it is also the hunter's perk range
        /// and the upper bound of several role settings.
        /// </summary>
        private const float HunterBringRange = 50f;
        /// <summary>
        /// Fraction of its max health that a healer must have to take a share of a hit.
        /// </summary>
        private const float GuardMinHealth = 0.30f;

        /// <summary>
        ///     Where a hunter's kill leaves its loot instead of at the kill: by its owner, on
        ///     the chance they're standing near it. Set by <see cref="BeforeDrop"/>,
        ///     handed out by <see cref="RedirectDrop"/>, cleared by <see cref="AfterDrop"/>.
        /// </summary>
        private static Vector3? _dropAt;

        /// <summary>
        ///     Stamped on a carcass by a pet hunter, so the client looting it later can bring its
        ///     loot to the owner too.
        /// </summary>
        private const string BringToKey = "bondedcompanion_bring_to";

        /// <summary>
        /// Distance from the owner within which a creature targeting them counts for a scout
        /// warning.
        /// </summary>
        private const float WarnRange = 40f;
        /// <summary>
        /// How close a scout must be for its speed effect.
        /// </summary>
        private const float ScoutPaceRange = 30f;
        /// <summary>
        /// How close a hauler must be for its carry effect.
        /// </summary>
        private const float HaulerRange = 20f;
        private const float PinInterval = 0.5f;
        private const float WarnInterval = 20f;
        /// <summary>
        /// The creatures that were targeting the owner at the last check.
        /// </summary>
        private static readonly HashSet<ZDOID> Warned = new HashSet<ZDOID>();
        /// <summary>
        /// _nextCheck and _nextPins start at 0, so the first Update does both.
        /// </summary>
        private static float _lastWarning = float.MinValue, _nextCheck, _nextPins;
    }
}
