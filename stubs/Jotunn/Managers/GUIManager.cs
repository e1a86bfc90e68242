/* Stand-in for Jotunn's GUIManager: Valheim's GUI colours and fonts, the CustomGUIFront canvas that mods put their
   windows on, and plain builders: a wood panel is a GameObject with an Image, a button a GameObject with Image and
   Button and a child Text. BlockInput counts the windows that asked to keep the game from taking the input
   (InputBlocked reads it). An engine reset makes a fresh manager. */
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager _instance;
        private static GameObject _front;
        private static int _blocks;

        static GUIManager() { EngineLoop.OnReset += () => { _instance = null; _front = null; _blocks = 0; }; }

        public static GUIManager Instance => _instance ??= new GUIManager();

        private GUIManager()
        {
            AveriaSerifBold = new Font { name = "AveriaSerifLibre-Bold" };
            NorseBold = new Font { name = "Norsebold" };
        }

        public Color ValheimOrange = new Color(1f, 0.631f, 0.235f, 1f);
        public Color ValheimBeige = new Color(0.853f, 0.827f, 0.663f, 1f);
        public Font AveriaSerifBold { get; }
        public Font NorseBold { get; }

        /// <summary>The canvas in front of the game's own GUI, made when first asked for.</summary>
        public static GameObject CustomGUIFront
        {
            get
            {
                if (_front == null)
                {
                    _front = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas));
                    Object.DontDestroyOnLoad(_front);
                }
                return _front;
            }
        }

        /// <summary>Whether any window keeps the game from taking the input now.</summary>
        public static bool InputBlocked => _blocks > 0;

        /// <summary>Asks (true) or stops asking (false) to keep the game from taking the input.</summary>
        public static void BlockInput(bool state)
        {
            _blocks = Mathf.Max(0, _blocks + (state ? 1 : -1));
        }

        public void ApplyTextStyle(Text text, Font font, Color color, int fontSize = 16, bool outline = true)
        {
            text.font = font;
            text.fontSize = fontSize;
            text.color = color;
            if (outline && !text.gameObject.TryGetComponent(out Outline _))
            {
                Outline line = text.gameObject.AddComponent<Outline>();
                line.effectColor = Color.black;
            }
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            GameObject panel = new GameObject("Woodpanel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(parent, false);
            Place(panel, anchorMin, anchorMax, position, width, height);
            return panel;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 160f, float height = 30f)
        {
            GameObject button = new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button));
            button.transform.SetParent(parent, false);
            Place(button, anchorMin, anchorMax, position, width, height);

            GameObject label = new GameObject("Text", typeof(RectTransform), typeof(Text));
            label.transform.SetParent(button.transform, false);
            RectTransform rect = (RectTransform)label.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            Text caption = label.GetComponent<Text>();
            ApplyTextStyle(caption, AveriaSerifBold, ValheimOrange, 16);
            caption.alignment = TextAnchor.MiddleCenter;
            caption.text = text;
            return button;
        }

        private static void Place(GameObject go, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
        }
    }
}
