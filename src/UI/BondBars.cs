/*
 * Runs after the enemy HUD updates. For each visible nameplate that is not a mount and belongs to
 * a companion owned by the local player, it finds or builds a bond bar and sets it to the pet's
 * bond level progress. The bar is located again on every call by its child path, so it is built
 * once per nameplate. A failed build returns null, leaves nothing behind and is simply tried again
 * on a later call.
 */
using BondedCompanion.Behaviour;
using BondedCompanion.Care;
using BondedCompanion.Companion;
using BondedCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace BondedCompanion.UI
{
    /// <summary>
    /// A second bar under the health bar of each nameplate that belongs to a companion the local player owns, filled with the progress towards the next bond level. The bar is a recoloured copy of the nameplate's own health bar; if the copy cannot be set up it is destroyed.
    /// </summary>
    internal static class BondBars
    {
        private const string BarName = "BondedCompanion_Bond";
        /// <summary>
        /// Both values are in the nameplate's UI units; Gap is the space left between the bottom of
        /// the health bar and the top of the bond bar.
        /// </summary>
        private const float Gap = 3f;
        private const float BarHeight = 3f;

        public static void AfterEnemyHud(EnemyHud hud)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Owner IDs stored on each companion's ZDO are compared with this ID, so only the
            // local player's companions get a bar.
            long me = player.GetPlayerID();

            foreach (EnemyHud.HudData data in hud.m_huds.Values)
            {
                // Hidden nameplates need no update, and mount nameplates are left without a bond
                // bar.
                if (data.m_gui == null || !data.m_gui.activeSelf || data.m_isMount)
                {
                    continue;
                }

                if (data.m_character == null)
                {
                    continue;
                }

                ZNetView nv = data.m_character.m_nview;
                // A character whose view is missing or not yet valid has no ZDO to read and gets
                // no bar.
                ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;

                if (zdo != null && CompanionZdo.IsCompanion(zdo) && CompanionZdo.Owner(zdo) == me)
                {
                    GuiBar bar = Find(data.m_gui.transform) ?? Create(data.m_gui.transform);
                    if (bar == null)
                    {
                        continue;
                    }

                    bar.SetValue(Bond.LevelProgress(zdo));
                }
            }
        }

        private static GuiBar Find(Transform gui)
        {
            // Looks for the child that Create renamed to "fill", so a nameplate that already has a
            // bond bar reuses it instead of copying the health bar again.
            Transform fill = gui.Find(BarName + "/fill");
            return fill != null ? fill.GetComponent<GuiBar>() : null;
        }

        private static GuiBar Create(Transform gui)
        {
            // The health bar is copied and the copy placed just below it; without a `Health` child there is nothing to copy.
            RectTransform health = gui.Find("Health") as RectTransform;
            if (health == null)
            {
                return null;
            }

            RectTransform copy = Object.Instantiate(health, gui);
            copy.name = BarName;
            // With centred pivots and a health bar 10 units tall, the offset is 10/2 + 3 + 3/2 =
            // 9.5. That leaves exactly Gap (3 units) between the two bars.
            copy.anchoredPosition = health.anchoredPosition
                - new Vector2(0f, health.sizeDelta.y / 2f + Gap + BarHeight / 2f);
            copy.sizeDelta = new Vector2(health.sizeDelta.x, BarHeight);

            // The copy's other fills and its text are removed so that only the friendly fill
            // remains to show bond progress.
            foreach (string extra in new[] { "health_slow", "health_fast", "HealthText" })
            {
                Transform gone = copy.Find(extra);
                if (gone != null)
                {
                    Object.Destroy(gone.gameObject);
                }
            }

            // The friendly fill becomes the bond bar; without it the copy is removed again.
            Transform fill = copy.Find("health_fast_friendly");
            if (fill == null || !fill.TryGetComponent(out GuiBar bar))
            {
                Object.Destroy(copy.gameObject);
                return null;
            }

            fill.name = "fill";
            // The friendly fill may be inactive in the copied bar, so it is switched on
            // explicitly.
            fill.gameObject.SetActive(true);
            if (bar.m_bar != null)
            {
                bar.m_bar.sizeDelta = new Vector2(bar.m_bar.sizeDelta.x, BarHeight);
            }

            bar.SetWidth(copy.sizeDelta.x);
            bar.SetColor(ScreenParts.BondColour);

            return bar;
        }
    }
}
