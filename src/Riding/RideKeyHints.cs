/*
 * Shows the riding key hints above the vanilla keyboard hints while the local player sits in a
 * valid Sadle and plays with keyboard. AfterUpdateHints runs after each vanilla hint update. It
 * drops stale references when the vanilla hint objects have been destroyed, and it hides the panel
 * in menus, chat, pause, death or gamepad mode. It builds the panel once through Create, then
 * rewrites only the labels that changed and repositions the stack. Create copies rows from the
 * vanilla build-hint key template, sizes every row to the widest localised label, and keeps the
 * objects in static fields and in the Hint entries, which Reset clears together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BondedCompanion.Riding
{
    // Extends the vanilla control hints with the riding keys, rendered as icons in the vanilla
    // key-hint style: the key caps are copies of the vanilla prefab (which keeps the key font and
    // localisation theming), each hint's labels are separate text objects, and the rows are laid
    // out by Unity's layout groups so every label sits over its keys without measuring the font.
    // Everything else is left untouched, so other mods extending key hints keep working.
    internal static class RideKeyHints
    {
        /// <summary>
        /// Name of the root object placed under the vanilla KeyHints transform.
        /// </summary>
        private const string ContainerName = "BondedCompanion_RideHints";

        /// <summary>
        /// AddText applies this to both the labels and the separators, in place of the template's
        /// auto-sizing.
        /// </summary>
        private const float LabelFontSize = 16f;
        /// <summary>
        /// Fixed height of each row's key group, set both on its rect and as its layout minimum and
        /// preferred height.
        /// </summary>
        private const float IconHeight = 32f;
        /// <summary>
        /// Vertical gap between rows in the stack's VerticalLayoutGroup.
        /// </summary>
        private const float RowSpacing = 12f;

        // Get off first, so the panel grows upward and the vanilla hints stay in place.
        private static readonly List<Hint> Hints = new List<Hint>
        {
            new Hint { Keys = new[] { "$KEY_Use" },    Label = _ => "$bondedcompanion_ride_hint_get_off" },
            new Hint { Keys = new[] { "$KEY_Jump" },   Label = mount => Charge.Charges(mount) ? "$bondedcompanion_ride_hint_charge" : "$bondedcompanion_ride_hint_jump" },
            new Hint { Keys = new[] { "$KEY_AutoRun" }, Label = _ => RideControls.AutoWalking ? "$bondedcompanion_ride_hint_auto_walk_stop" : "$bondedcompanion_ride_hint_auto_walk" },
            new Hint { Keys = new[] { "$KEY_Block" },  Label = _ => "$bondedcompanion_ride_hint_turn" },
            new Hint { Keys = new[] { "$KEY_SecondaryAttack" }, Label = mount => MountAttacks.Label(mount, true, RideControls.Running) },
            new Hint { Keys = new[] { "$KEY_Attack" }, Label = mount => MountAttacks.Label(mount, false, RideControls.Running) },
            new Hint { Keys = new[] { "$KEY_Run" }, Label = _ => "$bondedcompanion_ride_hint_run" },
            new Hint { Keys = new[] { "$KEY_Forward", "$KEY_Left", "$KEY_Backward", "$KEY_Right" }, Separator = null, Label = _ => "$bondedcompanion_ride_hint_move" },
        };

        /// <summary>
        /// Every fixed label token the Hints can return. WidestLabel measures these plus
        /// MountAttacks.AllLabels, so any new fixed label in Hints must also be listed here, or the
        /// panel is sized without it.
        /// </summary>
        private static readonly string[] OtherLabels =
        {
            "$bondedcompanion_ride_hint_get_off",
            "$bondedcompanion_ride_hint_charge",
            "$bondedcompanion_ride_hint_jump",
            "$bondedcompanion_ride_hint_auto_walk",
            "$bondedcompanion_ride_hint_auto_walk_stop",
            "$bondedcompanion_ride_hint_turn",
            "$bondedcompanion_ride_hint_run",
            "$bondedcompanion_ride_hint_move",
        };

        /// <summary>
        /// One row of the panel: its keys shown as caps, a label chosen each frame from the mount,
        /// and the objects Create builds for it.
        /// </summary>
        private sealed class Hint
        {
            /// <summary>
            /// Localisation tokens; Create turns each into one key cap and localises it only then.
            /// </summary>
            public string[] Keys;
            /// <summary>
            /// Returns a label token for the mount; a null result hides the row.
            /// </summary>
            public Func<Character, string> Label;
            /// <summary>
            /// Text placed between consecutive key caps; null puts the caps next to each other with
            /// nothing between them.
            /// </summary>
            public string Separator = "+";

            // Built once; the label is updated when it changes.
            public TMPro.TextMeshProUGUI LabelText;
            /// <summary>
            /// Last token written to LabelText, so localisation and row toggling only happen when
            /// the token changes. Create and Reset set it to null so the first frame always writes.
            /// </summary>
            public string ShownLabel;
            public GameObject Row;
        }

        /// <summary>
        /// Root of the panel; it also serves as the marker, checked every frame, that the panel has
        /// been built.
        /// </summary>
        private static GameObject _container;
        /// <summary>
        /// The VerticalLayoutGroup object that holds the rows; Align positions it.
        /// </summary>
        private static RectTransform _stack;
        /// <summary>
        /// The vanilla build-hint keyboard whose corners Align anchors the stack to.
        /// </summary>
        private static RectTransform _keyboard;

        /// <summary>
        /// Set when the vanilla template is incomplete, so Create is not retried and the warning is
        /// not logged every frame until Reset.
        /// </summary>
        private static bool _createFailed;
        /// <summary>
        /// Set when a row toggles or the container is shown again; the next visible frame rebuilds
        /// the layout once, not every frame.
        /// </summary>
        private static bool _layoutDirty;

        public static void AfterUpdateHints(KeyHints keyHints)
        {
            // The hints may have been rebuilt (e.g. on logout) since we created them.
            if (!ReferenceEquals(_container, null) && _container == null)
            {
                // Drops the dead references and lets Create run again on the new hint objects.
                Reset();
            }

            var player = Player.m_localPlayer;
            // The mount is the Sadle's character, only when the player's doodad controller is a
            // valid Sadle; otherwise it is null, which hides the panel below.
            var mount = player && player.GetDoodadController() is Sadle sadle && sadle.IsValid() ? sadle.m_character : null;

            if (mount == null || player.IsDead() || ZInput.IsGamepadActive() || !keyHints.m_keyHintsEnabled ||
                InventoryGui.IsVisible() || Hud.instance.m_radialMenu.Active || Game.IsPaused() ||
                Chat.instance.IsChatDialogWindowVisible())
            {
                // Hidden rather than destroyed, so the rows and their measured widths are reused
                // the next time the player rides.
                SetContainerActive(false);
                return;
            }

            if (_container == null)
            {
                // A failed Create leaves _createFailed set, so later frames return here without
                // touching the layout.
                if (_createFailed || !Create(keyHints))
                {
                    return;
                }
            }

            // The vanilla combat and fishing hints would otherwise show alongside the ride hints.
            keyHints.m_combatHints.SetActive(false);
            keyHints.m_fishingHints.SetActive(false);

            foreach (var hint in Hints)
            {
                // Evaluated every frame, since a label depends on live state such as running or
                // auto-walking.
                var label = hint.Label(mount);

                // A row built shown is hidden on the first frame even when its label is null from the
                // start.
                if (label != hint.ShownLabel || hint.Row.activeSelf != (label != null))
                {
                    hint.ShownLabel = label;

                    // A null token leaves the previous text in place, because the row is hidden
                    // instead.
                    if (label != null)
                    {
                        hint.LabelText.text = Localization.instance.Localize(label);
                    }

                    // Only a change in visibility alters the layout; a text change keeps the width
                    // that EqualiseWidths fixed.
                    if (hint.Row.activeSelf != (label != null))
                    {
                        hint.Row.SetActive(label != null);
                        _layoutDirty = true;
                    }
                }
            }

            SetContainerActive(true);

            if (_layoutDirty)
            {
                // The vertical layout and the content fitter must recompute before Align, or this
                // frame would use a stale stack size.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_stack);
                _layoutDirty = false;
            }

            // The vanilla hints keep their central position; the ride hints grow above them.
            Align();
        }

        /// <summary>
        /// Toggles the root only on a real change. Showing it marks the layout dirty, since layout
        /// is not recalculated on inactive objects.
        /// </summary>
        private static void SetContainerActive(bool active)
        {
            if (_container != null && _container.activeSelf != active)
            {
                _container.SetActive(active);
                _layoutDirty |= active;
            }
        }

        private static void Align()
        {
            var corners = new Vector3[4];
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners[3]
            // is the bottom-right corner.
            _keyboard.GetWorldCorners(corners);

            // Right edge of the vanilla keyboard, a row above its bottom edge. The corners include
            // the layout's padding, so that is trimmed away to sit against the actual keys.
            var keyboardGroup = _keyboard.GetComponent<HorizontalLayoutGroup>();
            // Padding is in local units; multiplying by lossyScale turns it into world units to
            // match the corners. Without a layout group nothing is trimmed.
            var right = keyboardGroup != null ? keyboardGroup.padding.right * _keyboard.lossyScale.x : 0f;
            var bottom = keyboardGroup != null ? keyboardGroup.padding.bottom * _keyboard.lossyScale.y : 0f;

            // The stack's pivot is its bottom-right, so this puts its lower-right corner at the
            // trimmed point and the rows extend up and to the left from there.
            _stack.position = new Vector3(corners[3].x - right, corners[3].y + bottom, corners[3].z);
        }

        private static bool Create(KeyHints keyHints)
        {
            // Template parts are found by the vanilla object names; a missing part stops creation
            // below.
            var existingKeyboard = keyHints.m_buildHints.transform.Find("Keyboard");
            var keyCopy = existingKeyboard != null ? existingKeyboard.Find("Copy") : null;
            var labelTemplate = keyCopy != null ? keyCopy.Find("Text") : null;
            var separatorTemplate = keyCopy != null ? keyCopy.Find("Text (1)") : null;
            var keyBackground = keyCopy != null ? keyCopy.Find("key_bkg") : null;
            var templateLayout = keyCopy != null ? keyCopy.GetComponent<HorizontalLayoutGroup>() : null;

            // All four parts are required; on failure nothing is created and _container stays
            // null.
            if (labelTemplate == null || separatorTemplate == null || keyBackground == null || templateLayout == null)
            {
                _createFailed = true;
                Jotunn.Logger.LogWarning("Vanilla key hints layout not as expected, not showing riding key hints.");
                return false;
            }

            var container = new GameObject(ContainerName, typeof(RectTransform));
            var containerRect = container.GetComponent<RectTransform>();
            containerRect.SetParent(keyHints.transform, false);

            _stack = CreateStack(containerRect);

            // Every hint is created up front, each with its label and key caps; switching one on
            // and off is how the layout stays rebuildable without ever destroying an object.
            foreach (var hint in Hints)
            {
                // Each row starts as a copy of the key template, so it takes on the template's
                // HorizontalLayoutGroup and styling.
                var row = UnityEngine.Object.Instantiate(keyCopy.gameObject, _stack, false);
                row.name = "BondedCompanion_RideHint";
                row.SetActive(true);

                // All template children are removed, back to front because removing shifts the
                // indices. DestroyImmediate makes the label child 0 and the key group child 1 at
                // once, the order EqualiseWidths relies on.
                for (var i = row.transform.childCount - 1; i >= 0; i--)
                {
                    UnityEngine.Object.DestroyImmediate(row.transform.GetChild(i).gameObject);
                }

                hint.LabelText = AddText(labelTemplate, row.transform, "");
                hint.LabelText.alignment = TMPro.TextAlignmentOptions.Right; // A single hint label, right-aligned over its keys.
                hint.ShownLabel = null;
                hint.Row = row;

                // Label above the keys, like the vanilla hint rows have the text over the keys.
                var keys = CreateKeyGroup(row.transform, templateLayout);

                // For example, the move hint has four keys and a null separator, giving four caps;
                // a two-key hint with the default separator gives cap, "+", cap.
                for (var i = 0; i < hint.Keys.Length; i++)
                {
                    if (i > 0 && hint.Separator != null)
                    {
                        AddText(separatorTemplate, keys, hint.Separator);
                    }

                    var cap = UnityEngine.Object.Instantiate(keyBackground.gameObject, keys, false);
                    cap.SetActive(true);
                    // Key caps are localised here only; AfterUpdateHints never rewrites them.
                    cap.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = Localization.instance.Localize(hint.Keys[i]);
                }
            }

            // Sizing every hint to the widest possible label keeps the panel from shifting as the
            // labels change.
            var widest = WidestLabel(Hints[0].LabelText);

            foreach (var hint in Hints)
            {
                hint.LabelText.text = widest;
            }

            // EqualiseWidths reads preferred widths from the layout, so the layout must be rebuilt
            // with the widest text in place first.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_stack);
            EqualiseWidths();

            foreach (var hint in Hints)
            {
                // Cleared so the first AfterUpdateHints writes the real text; ShownLabel is null,
                // so every row is written, or hidden, on that frame.
                hint.LabelText.text = "";
            }

            // Stored only after everything succeeds, so a set _container means a complete panel.
            _container = container;
            _keyboard = (RectTransform)existingKeyboard;
            _layoutDirty = true;

            return true;
        }

        // The widest of all the labels once localised, measured with the given text's settings.
        private static string WidestLabel(TMPro.TextMeshProUGUI measure)
        {
            // With no labels at all the result is the empty string.
            var widest = "";
            var widestWidth = -1f;

            foreach (var label in AllLabels())
            {
                var localized = Localization.instance.Localize(label);
                // For example, widths of 80, 120 and 95 pick the 120 label; a tie keeps the
                // earlier one, since the comparison is strict.
                var width = measure.GetPreferredValues(localized).x;

                if (width > widestWidth)
                {
                    widestWidth = width;
                    widest = localized;
                }
            }

            return widest;
        }

        private static IEnumerable<string> AllLabels()
        {
            foreach (var label in OtherLabels)
            {
                yield return label;
            }

            foreach (var label in MountAttacks.AllLabels())
            {
                yield return label;
            }
        }

        // Rows that stack upward, label above keys, right-aligned to the panel below.
        private static RectTransform CreateStack(RectTransform parent)
        {
            var stackObject = new GameObject("BondedCompanion_RideHints_Stack", typeof(RectTransform));
            var stack = stackObject.GetComponent<RectTransform>();
            stack.SetParent(parent, false);
            // A bottom-right pivot lets Align place the stack by its lower-right corner, and makes
            // the fitter grow it up and to the left.
            stack.pivot = new Vector2(1f, 0f);

            var layout = stackObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = RowSpacing;
            layout.childAlignment = TextAnchor.LowerRight;
            // The group sizes its children from their preferred sizes without stretching, so each
            // row keeps the widths EqualiseWidths assigned.
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            // Size follows the content, so hiding a row shrinks the stack while the rows left stay
            // anchored at the bottom.
            var fitter = stackObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            return stack;
        }

        private static Transform CreateKeyGroup(Transform row, HorizontalLayoutGroup template)
        {
            var group = new GameObject("Keys", typeof(RectTransform));
            group.transform.SetParent(row, false);

            var layout = group.AddComponent<HorizontalLayoutGroup>();
            // Spacing and size control come from the vanilla template, so the caps sit as they do
            // in vanilla.
            layout.spacing = template.spacing;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = template.childControlWidth;
            layout.childControlHeight = template.childControlHeight;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            ((RectTransform)group.transform).sizeDelta = new Vector2(0f, IconHeight);
            // The height is fixed both as sizeDelta and as a layout element, so the row layout
            // keeps the group at IconHeight whatever the caps report.
            var element = group.AddComponent<LayoutElement>();
            element.minHeight = element.preferredHeight = IconHeight;

            return group.transform;
        }

        // The label and the key group of every row take the width of the widest of them across all rows.
        private static void EqualiseWidths()
        {
            // Index 0 is each row's label and index 1 its key group, in the order Create added
            // them.
            for (var i = 0; i < 2; i++)
            {
                var widest = 0f;

                foreach (var hint in Hints)
                {
                    // For example, key groups 40, 40 and 160 wide all become 160, so labels and
                    // keys line up across rows.
                    widest = Mathf.Max(widest, LayoutUtility.GetPreferredWidth((RectTransform)hint.Row.transform.GetChild(i)));
                }

                foreach (var hint in Hints)
                {
                    var child = hint.Row.transform.GetChild(i).gameObject;
                    // Setting both minimum and preferred widths pins the width, so it does not
                    // change when the label text changes.
                    var element = child.GetComponent<LayoutElement>() ?? child.AddComponent<LayoutElement>();
                    element.minWidth = widest;
                    element.preferredWidth = widest;
                }
            }
        }

        private static TMPro.TextMeshProUGUI AddText(Transform template, Transform parent, string text)
        {
            // The copy keeps the template's font and material.
            var copy = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            copy.SetActive(true);

            var layout = copy.GetComponent<LayoutElement>();

            if (layout != null)
            {
                // Removed so the template's size constraints do not carry over; because
                // DestroyImmediate runs now, EqualiseWidths finds none on labels and adds its own.
                UnityEngine.Object.DestroyImmediate(layout);
            }

            var label = copy.GetComponent<TMPro.TextMeshProUGUI>();
            label.enableAutoSizing = false; // No auto-scaling text cap.
            label.fontSize = LabelFontSize;
            // Without wrapping, the preferred width is the full single-line width of the text.
            label.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            label.text = text;

            return label;
        }

        /// <summary>
        /// Clears every created reference, including those in the Hints entries, so the next
        /// AfterUpdateHints builds a fresh panel; it also lifts an earlier Create failure.
        /// </summary>
        private static void Reset()
        {
            _container = null;
            _stack = null;
            _keyboard = null;
            _createFailed = false;

            foreach (var hint in Hints)
            {
                hint.LabelText = null;
                hint.ShownLabel = null;
                hint.Row = null;
            }
        }
    }
}
