/* Stand-in for the game's FejdStartup: the main menu's character select and world list. On waking it lays out the
 * start scene (the character preview point, the camera and its marker, the ground the preview stands on, and a canvas
 * with the character name, the world list, a tooltip prefab and the start button that uses it), has the game index
 * its assets (SoftReferenceableAssets.Runtime), reads the saved characters (PlayerProfile.GetAllPlayerProfiles) and
 * worlds (World.GetWorldList), shows the selected character in the preview and fills the world list. The preview
 * character is a Player that is never activated, with its profile's saved data loaded. */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SoftReferenceableAssets;
using TMPro;
using UnityEngine;

public partial class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public List<PlayerProfile> m_profiles = new List<PlayerProfile>();
    public int m_profileIndex;
    public TextMeshProUGUI m_csName;
    public GameObject m_playerInstance;

    public List<World> m_worlds = new List<World>();
    public List<GameObject> m_worldListElements = new List<GameObject>();
    public RectTransform m_worldListRoot;
    /// <summary>Row template of the world list: a "name" text.</summary>
    public GameObject m_worldListElement;

    public Transform m_characterPreviewPoint;
    public Transform m_cameraMarkerCharacter;
    public GameObject m_mainCamera;
    /// <summary>The menu's canvas, which holds its UI (the 3D parts of the scene sit beside it).</summary>
    public RectTransform m_canvas;
    public GameObject m_startButton;
    public GameObject m_tooltipPrefab;

    private void Awake()
    {
        instance = this;
        Layout();
        Runtime.Initialize();
        m_profiles = PlayerProfile.GetAllPlayerProfiles();
        UpdateCharacterList();
        UpdateWorldList(true);
    }

    private void OnDestroy()
    {
        ClearCharacterPreview();
        if (instance == this) instance = null;
    }

    private void Layout()
    {
        if (m_characterPreviewPoint == null)
            m_characterPreviewPoint = new GameObject("CharacterPreviewPoint").transform;
        if (m_cameraMarkerCharacter == null)
        {
            m_cameraMarkerCharacter = new GameObject("CameraMarkerCharacter").transform;
            m_cameraMarkerCharacter.SetPositionAndRotation(new Vector3(0f, 1.4f, 4f), Quaternion.Euler(5f, 180f, 0f));
        }
        if (m_mainCamera == null)
        {
            m_mainCamera = new GameObject("Main Camera");
            m_mainCamera.tag = "MainCamera";
            m_mainCamera.AddComponent<Camera>().fieldOfView = 60f;
            m_mainCamera.transform.SetPositionAndRotation(m_cameraMarkerCharacter.position, m_cameraMarkerCharacter.rotation);
        }
        foreach (var part in new[] { m_characterPreviewPoint, m_cameraMarkerCharacter, m_mainCamera.transform })
            if (part.parent == null) part.SetParent(transform, true);
        if (transform.Find("MenuGround") == null)
        {
            var ground = new GameObject("MenuGround");
            ground.transform.SetParent(transform, false);
            var box = ground.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, -0.5f, 0f);
            box.size = new Vector3(40f, 1f, 40f);
        }
        if (m_canvas == null)
        {
            m_canvas = new GameObject("Canvas", typeof(Canvas)).GetComponent<RectTransform>();
            m_canvas.SetParent(transform, false);
        }
        var ui = m_canvas.transform;
        if (m_csName == null) m_csName = ScreenBuild.Text("CharacterName", ui, "", 300f, 40f);
        if (m_worldListRoot == null) m_worldListRoot = ScreenBuild.Rect("WorldList", ui, 500f, 600f);
        if (m_worldListElement == null)
        {
            var row = ScreenBuild.Rect("WorldElement", ui, 500f, 40f, false);
            ScreenBuild.Text("name", row, "", 400f, 40f);
            m_worldListElement = row.gameObject;
        }
        if (m_tooltipPrefab == null)
        {
            var tip = ScreenBuild.Rect("UITooltip", ui, 300f, 100f, false);
            ScreenBuild.Text("Topic", tip, "", 300f, 30f);
            ScreenBuild.Text("Text", tip, "", 300f, 70f);
            m_tooltipPrefab = tip.gameObject;
        }
        if (m_startButton == null)
        {
            m_startButton = ScreenBuild.Rect("Start", ui, 200f, 50f).gameObject;
            var tooltip = m_startButton.AddComponent<UITooltip>();
            tooltip.m_tooltipPrefab = m_tooltipPrefab;
            tooltip.Set("$menu_start", "");
        }
    }

    public Player GetPreviewPlayer() => m_playerInstance != null ? m_playerInstance.GetComponent<Player>() : null;

    public PlayerProfile GetSelectedProfile() =>
        m_profileIndex >= 0 && m_profileIndex < m_profiles.Count ? m_profiles[m_profileIndex] : null;

    public void OnCharacterLeft()
    {
        if (m_profileIndex > 0) m_profileIndex--;
        UpdateCharacterList();
    }

    public void OnCharacterRight()
    {
        if (m_profileIndex < m_profiles.Count - 1) m_profileIndex++;
        UpdateCharacterList();
    }

    /// <summary>Keeps the selection within the list, names the selected character and shows it in the preview.</summary>
    public void UpdateCharacterList()
    {
        m_profileIndex = Mathf.Clamp(m_profileIndex, 0, Mathf.Max(0, m_profiles.Count - 1));
        var profile = GetSelectedProfile();
        m_csName.text = profile != null ? profile.GetName() : "";
        if (profile != null) SetupCharacterPreview(profile);
        else ClearCharacterPreview();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupCharacterPreview(PlayerProfile profile)
    {
        ClearCharacterPreview();
        var preview = new GameObject("PlayerPreview");
        preview.SetActive(false);
        preview.transform.SetParent(transform, false);
        preview.transform.SetPositionAndRotation(m_characterPreviewPoint.position, m_characterPreviewPoint.rotation);
        var player = preview.AddComponent<Player>();
        profile.LoadPlayerData(player);
        m_playerInstance = preview;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ClearCharacterPreview()
    {
        if (m_playerInstance != null) Destroy(m_playerInstance);
        m_playerInstance = null;
    }

    /// <summary>Rebuilds the world list: one row per saved world, its name in the row's "name" text.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWorldList(bool centerSelection)
    {
        m_worlds = World.GetWorldList();
        foreach (var row in m_worldListElements)
            if (row != null) Destroy(row);
        m_worldListElements.Clear();
        foreach (var world in m_worlds)
        {
            var row = Instantiate(m_worldListElement, m_worldListRoot);
            row.name = "WorldElement_" + world.m_name;
            row.SetActive(true);
            var label = row.transform.Find("name")?.GetComponent<TextMeshProUGUI>();
            if (label != null) label.text = world.m_name;
            m_worldListElements.Add(row);
        }
    }
}
