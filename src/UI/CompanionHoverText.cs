/*
 * Builds the hover text for tameable creatures and handles the Use key on companions. For
 * non-companions it keeps the game's text, adding a bond prompt only on the creature
 * Bonding.Bondable picks for the local player. For companions it replaces that text with name,
 * state, care line and key hints, plus hints that only the local owner sees. All text is assembled
 * from $ tokens and localized in one call at the end. BeforeInteract returns true for cases it
 * leaves to the game and false where it has handled the Use itself.
 */
using System.Globalization;
using System.Text;
using BondedCompanion.Care;
using BondedCompanion.Commands;
using BondedCompanion.Companion;
using UnityEngine;

namespace BondedCompanion.UI
{
    internal static class CompanionHoverText
    {
        public static string For(Tameable tameable, string vanilla)
        {
            ZNetView nv = tameable.m_nview;
            if (nv == null || !nv.IsValid())
            {
                // Without a valid network view there is no ZDO to read, so the game's own text
                // stands.
                return vanilla;
            }

            ZDO zdo = nv.GetZDO();
            Player local = Player.m_localPlayer;

            if (!CompanionZdo.IsCompanion(zdo))
            {
                // Only the single creature the local player could bond with right now gets the
                // bond key hint; all other tame creatures keep the plain text.
                if (local == null || Companion.Bonding.Bondable(local) != tameable)
                {
                    return vanilla;
                }

                return vanilla + Localization.instance.Localize(
                    string.Format("\n[<color=yellow><b>{0}</b></color>] $bondedcompanion_bond", CompanionCommands.BondKey));
            }

            string name = tameable.GetHoverName();
            // With no local player, yours is false, so the owner-only hints below are left out.
            bool yours = local != null && CompanionZdo.Owner(zdo) == local.GetPlayerID();
            bool home = CompanionZdo.IsHome(zdo);

            // A companion kept at home shows that instead of its order.
            string order = home ? "$bondedcompanion_hover_home" : CompanionText.Order(CompanionZdo.Order(zdo));

            string state;
            // Injury takes precedence: it replaces both the order and combat line and the owner
            // line.
            if (CompanionZdo.IsInjured(zdo))
            {
                state = "<color=#ff8080>$bondedcompanion_status_injured</color>";
            }
            else if (yours)
            {
                state = order + ", " + CompanionText.Combat(CompanionZdo.Combat(zdo));
            }
            else
            {
                // Other players see whose companion it is instead of its orders.
                state = "$bondedcompanion_hover_owner " + CompanionZdo.OwnerName(zdo);
            }

            if (tameable.IsHungry())
            {
                state += ", $hud_tamehungry";
            }

            // The care line and key hints stay as tokens here; the single Localize call at the end
            // resolves them, including the $KEY_ key names.
            string text = name + " ( " + state + " )\n" + CareLine(zdo)
                + "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet";

            if (yours)
            {
                text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $bondedcompanion_open_screen";

                if (home)
                {
                    text += string.Format("\n[<color=yellow><b>{0}</b></color>] $bondedcompanion_take_along",
                        CompanionCommands.BondKey);
                }

                // The release or send-home hint appears only for the owner, because only they can
                // use it.
                text += "\n" + ReleaseHint(tameable, local, zdo);
            }

            return Localization.instance.Localize(text);
        }

        private static string ReleaseHint(Tameable tameable, Player player, ZDO zdo)
        {
            string action = Companion.Bonding.WouldSendHome(player, zdo)
                ? "$bondedcompanion_send_home"
                : "$bondedcompanion_release";

            float progress = CompanionCommands.HoldProgress(tameable);
            string hint = string.Format("[<color=yellow><b>$bondedcompanion_hold {0}</b></color>] {1}",
                CompanionCommands.BondKey, action);

            // The check !(progress > 0f) is also true for NaN, so zero or NaN shows the bare hint.
            // A hold progress of 0.374 appends "37%" in pink.
            return !(progress > 0f)
                ? hint
                : hint + " <color=#f29aa8>" + Mathf.RoundToInt(progress * 100f)
                    .ToString(CultureInfo.InvariantCulture) + "%</color>";
        }

        public static string CareLine(ZDO zdo)
        {
            // Invariant culture keeps the digits in the same plain form whatever the system
            // locale.
            return "$bondedcompanion_bond_level " + Bond.Level(zdo)
                .ToString(CultureInfo.InvariantCulture) + CareStates(zdo);
        }

        /// <summary>
        /// The care states a pet currently has (well fed with its tier, rested, content), each as a coloured suffix for the hover line.
        /// </summary>
        public static string CareStates(ZDO zdo)
        {
            StringBuilder line = new StringBuilder();

            // A tier of 0 or less adds nothing. Tier 2 appends the well fed label followed by
            // "($bondedcompanion_tier_2)", a token that localizes separately for each tier.
            int tier = CareZdo.WellFedTier(zdo);
            if (tier > 0)
            {
                line.Append(" · <color=#a8e07a>$bondedcompanion_well_fed</color> ($bondedcompanion_tier_").Append(tier).Append(')');
            }

            if (CareZdo.IsRested(zdo))
            {
                line.Append(" · <color=#7ac8e0>$bondedcompanion_status_rested</color>");
            }

            if (CareZdo.IsContent(zdo))
            {
                line.Append(" · <color=#e0a07a>$bondedcompanion_status_content</color>");
            }

            return line.ToString();
        }

        public static bool BeforeInteract(Tameable tameable, Humanoid user, bool hold, bool alt)
        {
            ZNetView nv = tameable.m_nview;
            // Held Use, invalid views and non-companions all return true, leaving the interaction
            // to the game.
            if (hold || nv == null || !nv.IsValid() || !CompanionZdo.IsCompanion(nv.GetZDO()))
            {
                return true;
            }

            if (alt)
            {
                // Alt-Use opens the companion's screen for its owner.
                if (user is Player player && CompanionZdo.Owner(nv.GetZDO()) == player.GetPlayerID()
                    && player == Player.m_localPlayer)
                {
                    PetScreen.Open(nv.GetZDO());
                }

                return false;
            }

            // A plain Use pets the companion, at most once a second.
            if (Time.time - tameable.m_lastPetTime > 1f)
            {
                tameable.m_lastPetTime = Time.time;
                Petting.OnPetted(tameable, user);
                tameable.m_petEffect.Create(tameable.transform.position, tameable.transform.rotation);
                user.Message(MessageHud.MessageType.Center,
                    tameable.GetHoverName() + " " + Localization.instance.Localize(tameable.m_tameText));
            }

            return false;
        }
    }
}
