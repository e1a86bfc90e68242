/*
 * Places one screen marker for a world point on each frame it is shown. Show builds the UI objects
 * on first use through EnsureCreated and projects the point to the screen. It then either sets the
 * arrow above the point, facing down, or clamps the marker to a margin inside the screen edge and
 * rotates it toward the point. Hide only deactivates the root, so the objects are built once and
 * reused. Show does nothing until the game's Hud and EnemyHud exist.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BondedCompanion.UI
{
    /// <summary>
    /// The arrow that shows where a companion is: above it when it is on the screen, at the
    /// edge pointing the way when it is not.
    /// </summary>
    /// <remarks>
    /// Its own object under EnemyHud's root, built from plain components, and destroyed with
    /// the scene.
    /// </remarks>
    internal sealed class PetMarker
    {
        /// <summary>
        /// Distance kept from the screen edge in canvas units; Show multiplies it by the canvas
        /// scale factor to get pixels.
        /// </summary>
        private const float EdgeMargin = 70f;
        private GameObject _root;
        private RectTransform _arrow;
        private Image _arrowImage;
        private RectTransform _label;
        private TextMeshProUGUI _text;
        private Canvas _canvas;

        public void Show(Camera camera, Vector3 above, string name, float distance)
        {
            if (!EnsureCreated())
            {
                return;
            }
            Vector3 on = global::Utils.WorldToScreenPointScaled(camera, above);
            float width = Screen.width;
            float height = Screen.height;
            // For example, at a scale factor of 1.5 the margin is 105 pixels.
            float margin = EdgeMargin * (_canvas != null ? _canvas.scaleFactor : 1f);
            bool behind = on.z < 0f; // behind the camera the screen position is mirrored
            // A point in front of the camera still counts as off screen when it lies within the
            // margin of any edge.
            bool onScreen = !behind
                && on.x >= margin && on.x <= width - margin && on.y >= margin && on.y <= height - margin;

            _root.SetActive(true);
            Vector2 at = on;
            // A four-unit bob along the arrow's axis, repeating about every 2.1 seconds.
            float bob = Mathf.Sin(Time.time * 3f) * 4f;
            if (onScreen)
            {
                // Unrotated, the arrow's point faces down toward the creature, and the label sits
                // above it.
                _arrow.localEulerAngles = Vector3.zero;
                _arrow.localPosition = new Vector3(0f, bob, 0f);
                _label.localPosition = new Vector3(0f, 34f, 0f);
            }
            else
            {
                Vector2 centre = new Vector2(width * 0.5f, height * 0.5f);
                Vector2 direction = (Vector2)on - centre;
                if (behind)
                {
                    // Reversing the vector undoes the mirroring, so the arrow still points toward
                    // the creature.
                    direction = -direction;
                }
                if (direction.sqrMagnitude < 1f)
                {
                    direction = Vector2.down; // right at the middle of the view: point straight down
                }
                // Where the direction meets the inside of the margin.
                float scale = float.MaxValue;
                // Each axis gives the factor that would bring the direction to the margin on that
                // side, and the smaller factor is reached first. For example, on a 1920 by 1080
                // screen with a 70 margin and a direction of (2000, 0), only x counts: scale is
                // 890 / 2000 = 0.445, which places the marker at (1850, 540). An axis close to
                // zero is skipped so that nothing is divided by it.
                if (Mathf.Abs(direction.x) > 0.01f)
                {
                    scale = Mathf.Min(scale, (centre.x - margin) / Mathf.Abs(direction.x));
                }
                if (Mathf.Abs(direction.y) > 0.01f)
                {
                    scale = Mathf.Min(scale, (centre.y - margin) / Mathf.Abs(direction.y));
                }
                at = centre + direction * scale;
                Vector2 unit = direction.normalized;
                // The sprite points down, so 90 degrees is added: a direction straight to the
                // right has an atan2 of 0 and gets a heading of 90, which turns the point to the
                // right.
                float heading = Mathf.Atan2(unit.y, unit.x) * Mathf.Rad2Deg + 90f;
                _arrow.localEulerAngles = new Vector3(0f, 0f, heading);
                // The bob moves the arrow back and forth along the way it points.
                _arrow.localPosition = unit * bob;
                _label.localPosition = -unit * 46f; // the label sits further in, away from the edge
            }
            // The root is placed at the screen position in pixels, and the arrow and label are
            // offset from it locally.
            _root.transform.position = at;

            // The name in the marker's colour, the distance below it.
            _text.text = "<color=#f29aa8>" + name + "</color>\n"
                + Mathf.RoundToInt(distance).ToString(CultureInfo.InvariantCulture) + " m";
            // The arrow's alpha pulses between 0.75 and 1 in PetFinder's colour, so the marker
            // matches the glow.
            float pulse = Mathf.Lerp(0.75f, 1f, (Mathf.Sin(Time.time * 4f) + 1f) * 0.5f);
            Color c = PetFinder.Colour;
            _arrowImage.color = new Color(c.r, c.g, c.b, pulse);
        }

        public void Hide()
        {
            // Until EnsureCreated has succeeded there is nothing to hide, and this does nothing.
            if (_root != null)
            {
                _root.SetActive(false);
            }
        }

        private bool EnsureCreated()
        {
            if (_root != null)
            {
                return true;
            }
            Hud hud = Hud.instance;
            EnemyHud enemyHud = EnemyHud.instance;
            // Returns false while the HUD is not ready; Show tries again on every call, so the
            // objects are built on the first frame where both exist.
            if (hud == null || enemyHud == null || enemyHud.m_hudRoot == null)
            {
                return false;
            }
            _root = new GameObject("BondedCompanion_PetMarker", typeof(RectTransform));
            // Parenting under EnemyHud's root puts the marker on that HUD's canvas, whose scale
            // factor is read back for the margin.
            _root.transform.SetParent(enemyHud.m_hudRoot.transform, false);
            _canvas = _root.GetComponentInParent<Canvas>();

            GameObject arrow = new GameObject("Arrow", typeof(RectTransform), typeof(Image));
            _arrow = arrow.GetComponent<RectTransform>();
            _arrow.SetParent(_root.transform, false);
            _arrow.sizeDelta = new Vector2(34f, 34f);
            _arrowImage = arrow.GetComponent<Image>();
            _arrowImage.sprite = MarkerArrow.Sprite;
            // The arrow and the label both ignore UI raycasts, so the marker is never hit by
            // clicks.
            _arrowImage.raycastTarget = false;

            GameObject label = new GameObject("Label", typeof(RectTransform));
            label.SetActive(false); // kept inactive until the text has its font
            _label = label.GetComponent<RectTransform>();
            _label.SetParent(_root.transform, false);
            _label.sizeDelta = new Vector2(260f, 60f);
            _text = label.AddComponent<TextMeshProUGUI>();
            // Copies the font and material of the Hud's hover name so the label matches it;
            // without that, the component's own defaults remain.
            if (hud.m_hoverName != null)
            {
                _text.font = hud.m_hoverName.font;
                _text.fontSharedMaterial = hud.m_hoverName.fontSharedMaterial;
            }
            label.SetActive(true);
            _text.fontSize = 18f;
            _text.alignment = TextAlignmentOptions.Center;
            _text.textWrappingMode = TextWrappingModes.NoWrap;
            _text.raycastTarget = false;
            // Rich text is needed for the colour tag around the name.
            _text.richText = true;
            // Built hidden; Show activates the root.
            _root.SetActive(false);
            return true;
        }
    }
}
