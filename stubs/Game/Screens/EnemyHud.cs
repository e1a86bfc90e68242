/* Stand-in for the game's EnemyHud: each frame (LateUpdate) it keeps one nameplate (a copy of m_baseHud under
 * m_hudRoot) per character near the local player, and the player's mount; a nameplate goes when its character is
 * gone, dead or out of range. Each one is placed over its character's head on screen (hidden when off screen) and
 * shows its name and health (the friendly bar for tamed characters). */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public partial class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;

    public GameObject m_hudRoot;
    /// <summary>Nameplate template: Name, Health (health_fast, health_slow, health_fast_friendly, HealthText), level_2,
    /// level_3, Alerted, Aware.</summary>
    public GameObject m_baseHud;
    public float m_maxShowDistance = 10f;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public bool m_isMount;
        public TextMeshProUGUI m_name;
        public GuiBar m_healthFast;
        public GuiBar m_healthFastFriendly;
        public GuiBar m_healthSlow;
        public TextMeshProUGUI m_healthText;
    }

    private void Awake()
    {
        instance = this;
        if (m_hudRoot == null) m_hudRoot = ScreenBuild.Rect("HudRoot", transform, 1920f, 1080f).gameObject;
        if (m_baseHud == null) m_baseHud = BuildBaseHud(m_hudRoot.transform);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private static GameObject BuildBaseHud(Transform parent)
    {
        var hud = ScreenBuild.Rect("BaseHud", parent, 120f, 40f, false);
        ScreenBuild.Text("Name", hud, "", 200f, 20f);
        var health = ScreenBuild.Rect("Health", hud, 100f, 10f);
        ScreenBuild.Bar("health_slow", health, 100f, 10f, new Color(1f, 1f, 1f, 0.5f));
        ScreenBuild.Bar("health_fast", health, 100f, 10f, new Color(0.8f, 0.1f, 0.1f));
        ScreenBuild.Bar("health_fast_friendly", health, 100f, 10f, new Color(0.2f, 0.7f, 0.2f), false);
        ScreenBuild.Text("HealthText", health, "", 100f, 10f);
        ScreenBuild.Rect("level_2", hud, 16f, 16f, false);
        ScreenBuild.Rect("level_3", hud, 32f, 16f, false);
        ScreenBuild.Rect("Alerted", hud, 16f, 16f, false);
        ScreenBuild.Rect("Aware", hud, 16f, 16f, false);
        return hud.gameObject;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        var player = Player.m_localPlayer;
        var camera = Utils.GetMainCamera();
        if (player == null || camera == null)
        {
            foreach (var data in m_huds.Values)
                if (data.m_gui != null) data.m_gui.SetActive(false);
            return;
        }

        var mount = player.GetDoodadController() is Sadle sadle && sadle.IsValid() ? sadle.m_character : null;
        foreach (var character in Character.GetAllCharacters())
        {
            if (character == null || character == player || character.m_hideHud || character.IsDead()) continue;
            bool isMount = character == mount;
            if (!isMount && Vector3.Distance(character.transform.position, player.transform.position) > m_maxShowDistance) continue;
            ShowHud(character, isMount);
        }
        UpdateHuds(player, camera, mount);
    }

    private void ShowHud(Character character, bool isMount)
    {
        if (m_huds.TryGetValue(character, out var known))
        {
            known.m_isMount = isMount;
            return;
        }

        var gui = Instantiate(m_baseHud, m_hudRoot.transform);
        gui.name = "EnemyHud_" + character.name;
        gui.SetActive(true);
        var t = gui.transform;
        m_huds[character] = new HudData
        {
            m_character = character,
            m_gui = gui,
            m_isMount = isMount,
            m_name = t.Find("Name")?.GetComponent<TextMeshProUGUI>(),
            m_healthFast = t.Find("Health/health_fast")?.GetComponent<GuiBar>(),
            m_healthSlow = t.Find("Health/health_slow")?.GetComponent<GuiBar>(),
            m_healthFastFriendly = t.Find("Health/health_fast_friendly")?.GetComponent<GuiBar>(),
            m_healthText = t.Find("Health/HealthText")?.GetComponent<TextMeshProUGUI>(),
        };
    }

    private void UpdateHuds(Player player, Camera camera, Character mount)
    {
        List<Character> gone = null;
        foreach (var pair in m_huds)
        {
            var character = pair.Key;
            var data = pair.Value;
            if (character == null || data.m_gui == null || character.IsDead() ||
                (character != mount && Vector3.Distance(character.transform.position, player.transform.position) > m_maxShowDistance))
            {
                (gone ??= new List<Character>()).Add(character);
                continue;
            }

            var point = Utils.WorldToScreenPointScaled(camera, character.GetTopPoint());
            bool onScreen = point.z > 0f && point.x >= 0f && point.x <= Screen.width && point.y >= 0f && point.y <= Screen.height;
            data.m_gui.SetActive(onScreen);
            if (!onScreen) continue;
            data.m_gui.transform.position = point;

            // Only the name and health are filled in here, so the level_2, level_3, Alerted and
            // Aware parts of each nameplate stay hidden in this stub. The game's hud shows the
            // level marks by the character's level and the alert marks by the state of its AI.
            if (data.m_name != null) data.m_name.text = Localization.instance.Localize(character.m_name);
            float health = character.GetHealth();
            float max = character.GetMaxHealth();
            float share = max > 0f ? Mathf.Clamp01(health / max) : 0f;
            bool friendly = character.IsTamed();
            if (data.m_healthFast != null)
            {
                data.m_healthFast.gameObject.SetActive(!friendly);
                data.m_healthFast.SetValue(share);
            }
            if (data.m_healthFastFriendly != null)
            {
                data.m_healthFastFriendly.gameObject.SetActive(friendly);
                data.m_healthFastFriendly.SetValue(share);
            }
            data.m_healthSlow?.SetValue(share);
            if (data.m_healthText != null) data.m_healthText.text = Mathf.CeilToInt(health).ToString(CultureInfo.InvariantCulture);
        }

        if (gone == null) return;
        foreach (var character in gone)
        {
            var data = m_huds[character];
            if (data.m_gui != null) Destroy(data.m_gui);
            m_huds.Remove(character);
        }
    }
}
