/*
 * Builds the pieces the add-on's screens share, all in one style: text labels, stacking or row
 * layout containers, sized buttons, resource bars and item slots. It also formats numbers and
 * durations and looks up recipes for item tooltips. Every builder creates a GameObject under the
 * given parent and returns the component the caller keeps updating. Item slots register themselves
 * with the shared HoverTip when built. So a panel must call HoverTip.Create first, then build its
 * slots, then call HoverTip.Update each frame to show the popup for the slot under the pointer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BondedCompanion.UI
{
    /// <summary>
    /// Small UI building blocks: labels, layout groups, buttons, resource bars, item icons and a shared hover
    /// tooltip, in one consistent style.
    /// </summary>
    internal static class ScreenParts
    {
        /// <summary>
        /// Shared palette; Box is the translucent backing that Group applies when asked for a box.
        /// </summary>
        public static readonly Color Box = new Color(0f, 0f, 0f, 0.35f);
        public static readonly Color Prompt = new Color(1f, 0.7f, 0.3f);
        public static readonly Color Dim = new Color(1f, 1f, 1f, 0.55f);
        public static readonly Color BondColour = new Color(0.72f, 0.5f, 1f);
        public static readonly Color HealthColour = new Color(0.45f, 0.8f, 0.3f);
        public static readonly Color FedColour = new Color(0.66f, 0.88f, 0.48f);
        public static readonly Color RestedColour = new Color(0.48f, 0.82f, 1f);
        public static readonly Color ComfortColour = new Color(1f, 0.6f, 0.66f);

        /// <summary>
        /// Creates a text element in Jotunn's text style and localizes the given string once, at
        /// creation; bold picks the Norse face. It wraps horizontally, cuts off vertical overflow
        /// and ignores raycasts, so it never blocks clicks on what lies under it.
        /// </summary>
        public static Text Label(Transform parent, string text, int size, Color color, TextAnchor alignment,
            bool bold = false)
        {
            GUIManager gui = GUIManager.Instance;
            GameObject go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            Text label = go.GetComponent<Text>();
            gui.ApplyTextStyle(label, bold ? gui.NorseBold : gui.AveriaSerifBold, color, size);
            label.alignment = alignment;
            label.supportRichText = true;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Truncate;
            label.text = Localization.instance.Localize(text);
            label.raycastTarget = false;
            return label;
        }

        /// <summary>A layout group container; <paramref name="vertical"/> stacks, otherwise lays out on the row.</summary>
        public static GameObject Group(Transform parent, string name, bool vertical = true, float spacing = 0f,
            bool boxed = true, int inset = 0)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            if (boxed)
            {
                Image background = go.AddComponent<Image>();
                background.color = ScreenParts.Box;
                background.raycastTarget = false;
            }

            // The group sizes its children. A vertical stack also stretches every child to full
            // width, while a row keeps each child's preferred width and centres it vertically.
            HorizontalOrVerticalLayoutGroup layout = vertical
                ? (HorizontalOrVerticalLayoutGroup)go.AddComponent<VerticalLayoutGroup>()
                : go.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = spacing;
            layout.padding = new RectOffset(inset, inset, inset, inset);
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = vertical;
            layout.childForceExpandHeight = false;
            layout.childAlignment = vertical ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft;
            return go;
        }

        /// <summary>
        /// Fixes a width/height (pass <c>-1</c> to leave one free) and, optionally, how much spare room
        /// the element grows into.
        /// </summary>
        public static void Size(GameObject target, float width = -1f, float height = -1f,
            float flexibleWidth = -1f, float flexibleHeight = -1f)
        {
            // Reuses an existing LayoutElement, so repeated calls overwrite the earlier sizes
            // instead of adding components.
            if (!target.TryGetComponent(out LayoutElement element))
            {
                element = target.AddComponent<LayoutElement>();
            }

            // Min and preferred get the same value, so the layout cannot shrink or grow the
            // element on that axis; a negative value such as the default -1 leaves that axis to
            // the layout.
            element.minWidth = width;
            element.preferredWidth = width;
            element.minHeight = height;
            element.preferredHeight = height;
            element.flexibleWidth = flexibleWidth;
            element.flexibleHeight = flexibleHeight;
        }

        /// <summary>A Valheim-styled button for use inside layouts.</summary>
        public static Button Button(Transform parent, string label, UnityAction onClick,
            float width = -1f, float height = 36f)
        {
            // The button is created at zero position and size because the parent layout places it;
            // the label is localized here.
            GameObject go = GUIManager.Instance.CreateButton(Localization.instance.Localize(label),
                parent, Vector2.zero, Vector2.zero, Vector2.zero, 0f, 0f);
            // A button without a fixed width gets flexible width 1 and fills the spare row space;
            // with a width such as 120 it stays at 120 and does not flex.
            Size(go, width, height, width < 0f ? 1f : -1f);

            Button button = go.GetComponent<Button>();
            // The listener is added, not set, so handlers already on the button remain.
            button.onClick.AddListener(onClick);
            return button;
        }

        public static string Signed(int value)
        {
            // Zero and positive values get a plus sign: 0 gives +0 and 5 gives +5, while -3 keeps
            // the minus from ToString.
            return (value >= 0 ? "+" : "") + value.ToString(CultureInfo.InvariantCulture);
        }

        public static string Whole(float value)
        {
            // The invariant culture keeps digits and signs the same in every locale.
            return Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
        }

        public static string OneDecimal(float value)
        {
            // Rounds to tenths before formatting, and the 0.# pattern drops a trailing zero: 2.46
            // gives 2.5, and 3.04 gives 3.
            return (Mathf.Round(value * 10f) / 10f).ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>Whole minutes from about a minute up, otherwise whole seconds.</summary>
        public static string Duration(float seconds)
        {
            // The 59.5 cut-off is where rounding to minutes first reaches one. So 59.5 s shows 1
            // min and 100 s shows 2 min, while 59.4 s rounds up to 60 s and 12.3 s to 13 s.
            return seconds >= 59.5f
                ? Mathf.RoundToInt(seconds / 60f).ToString(CultureInfo.InvariantCulture) + " min"
                : Mathf.CeilToInt(seconds).ToString(CultureInfo.InvariantCulture) + " s";
        }

        public static string Hex(Color color)
        {
            // An RGB hex string with a leading hash and no alpha, for rich-text colour tags.
            return "#" + ColorUtility.ToHtmlStringRGB(color);
        }

        /// <summary>True once the local player knows this item's recipe or material (or builds without cost).</summary>
        public static bool Known(ItemDrop drop)
        {
            Player player = Player.m_localPlayer;
            // No item, or no local player yet, counts as unknown.
            if (drop == null || player == null)
            {
                return false;
            }

            string name = drop.m_itemData.m_shared.m_name;
            // The item's shared name is checked against known recipes and known materials; the
            // no-cost cheat makes every item count as known.
            return player.NoCostCheat() || player.IsRecipeKnown(name) || player.m_knownMaterial.Contains(name);
        }

        /// <summary>The recipe (station and materials) for an item, for icon tooltips; empty if none exists.</summary>
        public static string Recipe(ItemDrop drop)
        {
            // The recipe lookup needs the object database; without it, or without a drop, the
            // result is the same empty string as for an item with no recipe.
            Recipe recipe = drop != null && ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(drop.m_itemData) : null;
            if (recipe == null)
            {
                return "";
            }

            System.Text.StringBuilder text = new System.Text.StringBuilder();
            if (recipe.m_craftingStation != null)
            {
                text.Append(Localization.instance.Localize(recipe.m_craftingStation.m_name));
                // The station level is named only when it is above 1, so a basic station shows
                // just its name.
                if (recipe.m_minStationLevel > 1)
                {
                    text.Append(Localization.instance.Localize(" ($bondedcompanion_screen_station_level "
                        + recipe.m_minStationLevel.ToString(CultureInfo.InvariantCulture) + ")"));
                }
                text.Append('\n');
            }

            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                // Skips empty requirement slots and zero amounts; each remaining material gets its
                // own line, the amount followed by the localized material name.
                if (requirement.m_resItem != null && requirement.m_amount > 0)
                {
                    text.Append(requirement.m_amount.ToString(CultureInfo.InvariantCulture)).Append(' ')
                        .Append(Localization.instance.Localize(requirement.m_resItem.m_itemData.m_shared.m_name))
                        .Append('\n');
                }
            }

            // Only trailing newlines are trimmed, so the line breaks between station and materials
            // stay and the text never ends on a blank line.
            return text.ToString().TrimEnd('\n');
        }

        /// <summary>
        /// A single resource gauge: a dark track with a coloured fill and a value label. <see cref="Set"/> takes the
        /// 0..1 fill and the text to show; the caller builds the text.
        /// </summary>
        public sealed class Bar
        {
            /// <summary>
            /// The fill is stretched over the track with a 2-unit inset, and Set moves only its
            /// right anchor.
            /// </summary>
            private readonly RectTransform _fill;
            private readonly Image _fillImage;
            private readonly Text _label;

            public GameObject GameObject { get; }

            public Bar(Transform parent, Color color, float height, int fontSize = 15)
            {
                GameObject root = new GameObject("Bar", typeof(RectTransform), typeof(Image));
                root.transform.SetParent(parent, false);
                Image background = root.GetComponent<Image>();
                background.color = new Color(0f, 0f, 0f, 0.55f);
                background.raycastTarget = false;
                // The track takes spare width in its row and a fixed height.
                ScreenParts.Size(root, flexibleWidth: 1f, height: height);

                GameObject fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
                fill.transform.SetParent(root.transform, false);
                _fill = (RectTransform)fill.transform;
                _fill.anchorMin = Vector2.zero;
                _fill.anchorMax = Vector2.one;
                _fill.offsetMin = new Vector2(2f, 2f);
                _fill.offsetMax = new Vector2(-2f, -2f);
                _fill.pivot = new Vector2(0f, 0.5f);
                _fillImage = fill.GetComponent<Image>();
                _fillImage.color = color;
                _fillImage.raycastTarget = false;

                // The value label spans the whole track with 6 units of side margin; overflow is
                // set below so a long value stays on one line instead of wrapping.
                _label = ScreenParts.Label(root.transform, "", fontSize, Color.white, TextAnchor.MiddleCenter);
                RectTransform labelRect = (RectTransform)_label.transform;
                labelRect.anchorMin = Vector2.zero;
                labelRect.anchorMax = Vector2.one;
                labelRect.offsetMin = new Vector2(6f, 0f);
                labelRect.offsetMax = new Vector2(-6f, 0f);
                _label.horizontalOverflow = HorizontalWrapMode.Overflow;

                GameObject = root;
            }

            /// <summary><paramref name="value"/> 0..1 sets the fill; an optional colour retints it.</summary>
            public void Set(float value, string label, Color? color = null)
            {
                // Only the right anchor moves. With value 0.25 on a 200-unit track, the fill runs
                // from 2 to 48 after the inset; values outside 0..1 are clamped.
                _fill.anchorMax = new Vector2(Mathf.Clamp01(value), 1f);
                // At zero the anchors meet and the 2-unit insets would give a negative width, so
                // the fill is hidden instead.
                _fill.gameObject.SetActive(value > 0f);
                // Without a colour, the previous tint is kept.
                if (color.HasValue)
                {
                    _fillImage.color = color.Value;
                }

                _label.text = label;
            }
        }

        /// <summary>
        /// An inventory slot that shows an item: its icon when <paramref name="known"/>, else a placeholder, over a
        /// dark square; <paramref name="text"/> goes to the shared <see cref="HoverTip"/>.
        /// </summary>
        public sealed class ItemIcon
        {
            /// <summary>
            /// The dark back square is the slot's root: it carries the size and the highlight tint,
            /// and its rect is what the tooltip hit-tests.
            /// </summary>
            private readonly Image _back;
            private readonly Image _icon;
            private readonly Text _unknown;

            /// <summary>The item this icon shows (the hover topic); empty when the slot is empty.</summary>
            public string Topic { get; private set; } = "";

            /// <summary>The hover text.</summary>
            public string Text { get; private set; } = "";

            public GameObject GameObject => _back.gameObject;

            /// <summary>Used by the tooltip's hit test.</summary>
            public RectTransform Rect => _back.rectTransform;

            public ItemIcon(Transform parent, float size)
            {
                GameObject root = new GameObject("Item", typeof(RectTransform), typeof(Image));
                root.transform.SetParent(parent, false);
                _back = root.GetComponent<Image>();
                _back.color = new Color(0f, 0f, 0f, 0.5f);
                _back.raycastTarget = false;
                ScreenParts.Size(root, size, size);

                GameObject icon = new GameObject("Icon", typeof(RectTransform), typeof(Image));
                icon.transform.SetParent(root.transform, false);
                RectTransform iconRect = (RectTransform)icon.transform;
                iconRect.anchorMin = Vector2.zero;
                iconRect.anchorMax = Vector2.one;
                // The icon is inset 3 units and keeps its aspect ratio inside the slot.
                iconRect.offsetMin = new Vector2(3f, 3f);
                iconRect.offsetMax = new Vector2(-3f, -3f);
                _icon = icon.GetComponent<Image>();
                _icon.preserveAspect = true;
                _icon.raycastTarget = false;

                // The placeholder question mark scales with the slot at 55 percent of its size,
                // for example 22 for a 40-unit slot.
                _unknown = ScreenParts.Label(root.transform, "?", Mathf.RoundToInt(size * 0.55f), ScreenParts.Dim,
                    TextAnchor.MiddleCenter, bold: true);
                RectTransform unknownRect = (RectTransform)_unknown.transform;
                unknownRect.anchorMin = Vector2.zero;
                unknownRect.anchorMax = Vector2.one;
                unknownRect.offsetMin = Vector2.zero;
                unknownRect.offsetMax = Vector2.zero;

                // Every slot registers itself for hover; a slot built before HoverTip.Create for
                // its panel is dropped when Create clears the list.
                ScreenParts.HoverTip.Add(this);
            }

            /// <summary>
            /// Show a known item as its real icon, or hide the icon and show <see cref="ScreenParts.Dim"/>
            /// text. <paramref name="highlight"/> tints the slot.
            /// </summary>
            public void Show(ItemDrop drop, bool known, bool highlight, string text)
            {
                // Three cases: no drop shows an empty slot, a known drop shows its icon, and an
                // unknown drop hides the icon and shows the placeholder.
                bool shown = drop != null && known;
                _icon.enabled = shown;
                _icon.sprite = shown ? drop.m_itemData.GetIcon() : null;
                _unknown.enabled = drop != null && !known;
                _back.color = highlight
                    ? new Color(1f, 0.62f, 0.2f, 0.55f)
                    : new Color(0f, 0f, 0f, 0.5f);

                // An empty Topic makes the tooltip skip this slot.
                if (drop == null)
                {
                    Topic = "";
                    Text = "";
                    return;
                }

                // An unknown item still hovers, but with a question-mark title and the generic
                // unknown text, so the caller's text is never shown for it.
                Topic = shown ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : "?";
                Text = shown ? text : Localization.instance.Localize("$bondedcompanion_screen_unknown");
            }

            /// <summary>Show a sprite directly, or nothing for an empty sprite. No hover text.</summary>
            public void ShowSprite(Sprite sprite)
            {
                // Clears the placeholder, tint and hover texts left by an earlier Show, so the
                // slot no longer answers the tooltip.
                _icon.enabled = sprite != null;
                _icon.sprite = sprite;
                _unknown.enabled = false;
                _back.color = new Color(0f, 0f, 0f, 0.5f);
                Topic = "";
                Text = "";
            }
        }

        /// <summary>
        /// A small popup shown while the pointer rests on an icon registered with <see cref="ScreenParts.HoverTip.Add"/>.
        /// One shared box per panel, positioned from a single hit test in its update.
        /// </summary>
        public static class HoverTip
        {
            private const float Width = 300f;

            /// <summary>
            /// Registered slots in creation order; the hit test takes the first match in this
            /// order.
            /// </summary>
            private static readonly List<ItemIcon> Icons = new List<ItemIcon>();

            /// <summary>
            /// The single popup with its title and body; null until Create, so Update and Hide do
            /// nothing before then.
            /// </summary>
            private static RectTransform _box;
            private static Text _topic;
            private static Text _text;

            public static void Create(Transform panel)
            {
                // Starts a fresh registry for the new panel and forgets the slots of any earlier
                // panel.
                Icons.Clear();

                GUIManager gui = GUIManager.Instance;
                GameObject go = new GameObject("Tooltip", typeof(RectTransform), typeof(Image), typeof(Outline),
                    typeof(VerticalLayoutGroup), typeof(ContentSizeFitter), typeof(LayoutElement));
                go.transform.SetParent(panel, false);
                // The popup ignores the panel's layout group, so Update can place it freely.
                go.GetComponent<LayoutElement>().ignoreLayout = true;

                Image background = go.GetComponent<Image>();
                background.color = new Color(0.10f, 0.08f, 0.06f, 0.96f);
                background.raycastTarget = false;

                Outline frame = go.GetComponent<Outline>();
                frame.effectColor = new Color(0.6f, 0.45f, 0.25f, 0.9f);
                frame.effectDistance = new Vector2(1.5f, -1.5f);

                VerticalLayoutGroup layout = go.GetComponent<VerticalLayoutGroup>();
                layout.padding = new RectOffset(12, 12, 10, 10);
                layout.spacing = 4f;
                layout.childControlWidth = true;
                layout.childControlHeight = true;
                layout.childForceExpandWidth = true;
                layout.childForceExpandHeight = false;
                // The width is fixed at Width, while the size fitter makes the height follow the
                // content.
                go.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

                _box = (RectTransform)go.transform;
                // The top-left pivot makes the anchored position the popup's top-left corner,
                // which Update's placement relies on.
                _box.pivot = new Vector2(0f, 1f);
                _box.sizeDelta = new Vector2(Width, 0f);

                _topic = ScreenParts.Label(go.transform, "", 18, gui.ValheimOrange, TextAnchor.UpperLeft, bold: true);
                _text = ScreenParts.Label(go.transform, "", 14, gui.ValheimBeige, TextAnchor.UpperLeft);
                // Unlike other labels, the body may grow downward without being cut.
                _text.verticalOverflow = VerticalWrapMode.Overflow;

                // Starts hidden until the pointer rests on a slot.
                go.SetActive(false);
            }

            public static void Add(ItemIcon icon)
            {
                Icons.Add(icon);
            }

            public static void Hide()
            {
                if (_box != null)
                {
                    _box.gameObject.SetActive(false);
                }
            }

            /// <summary>Shows the topmost registered icon under the pointer, placed just right/below it; else hides.</summary>
            public static void Update()
            {
                if (_box == null)
                {
                    return;
                }

                // The popup's parent is the panel, and all positions are worked out in its local
                // space.
                RectTransform panelRect = (RectTransform)_box.parent;

                // A Screen Space - Overlay canvas takes no camera; other render modes need it.
                Canvas canvas = panelRect.GetComponentInParent<Canvas>();
                Camera cam = canvas == null || canvas.rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                    ? null
                    : canvas.rootCanvas.worldCamera;

                Vector2 mouse = ZInput.pointerPosition;
                ItemIcon hovered = null;
                foreach (ItemIcon icon in Icons)
                {
                    // Slots with no topic, or inactive in the hierarchy, never qualify.
                    if (icon.Topic.Length > 0 && icon.GameObject.activeInHierarchy
                        && RectTransformUtility.RectangleContainsScreenPoint(icon.Rect, mouse, cam))
                    {
                        hovered = icon;
                        break;
                    }
                }

                // If the pointer cannot be mapped into the panel's space, the popup hides as if
                // nothing were hovered.
                if (hovered == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(panelRect, mouse, cam,
                    out Vector2 local))
                {
                    Hide();
                    return;
                }

                _topic.text = hovered.Topic;
                _text.text = hovered.Text;
                // The body line is hidden for empty text, so the box shrinks to the title.
                _text.gameObject.SetActive(hovered.Text.Length > 0);
                _box.gameObject.SetActive(true);
                // Moving it last draws it above the panel's other children.
                _box.SetAsLastSibling();

                // The layout is rebuilt now, so the size read below reflects the new text and not
                // last frame's.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_box);
                Rect panelArea = panelRect.rect;
                Vector2 size = _box.rect.size;
                // The popup sits 18 units right of and below the pointer, pulled back to keep a
                // 6-unit margin inside the panel. With the panel's right edge at 400 and a
                // 300-wide box, a pointer at x 150 gives min(168, 94) = 94. The y line does the
                // same for the bottom edge, since the pivot is at the top.
                float x = Mathf.Min(local.x + 18f, panelArea.xMax - size.x - 6f);
                float y = Mathf.Max(local.y - 18f, panelArea.yMin + size.y + 6f);
                // Anchoring at the panel's pivot puts anchoredPosition in the same pivot-relative
                // space as the local pointer point.
                _box.anchorMin = panelRect.pivot;
                _box.anchorMax = panelRect.pivot;
                _box.anchoredPosition = new Vector2(x, y);
            }
        }
    }
}
