/* Stand-in for the game's Player class, the members only Player has (Character and Humanoid are the BEINGS part's):
   the local player, the player's id and name (in its ZDO), custom data, messages, attaching (beds, saddles) and
   sleeping, controlling a doodad (a saddle), hovering (what the camera's ray meets within reach) and the per-frame
   input: keys read through ZInput become SetControls (a direct step along the move direction, jump, attack), "Use"
   interacts with what is hovered (or lets go of a ridden mount). With m_debugMode on, B toggles the no-placement-cost cheat (NoCostCheat). */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public static bool m_debugMode;
    static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public EffectList m_spawnEffects = new EffectList();
    public float m_maxInteractDistance = 5f;

    public long m_playerID;
    public string m_playerName = "";
    public bool m_sleeping;
    public bool m_attached;
    public bool m_attachedToShip;
    public bool m_inBed;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset;
    public string m_attachAnimation = "";
    public bool m_teleporting;
    public bool m_noPlacementCost;
    public bool m_autoRun;
    public GameObject m_hovering;
    public IDoodadController m_doodadController;

    static int s_interactMask;

    public override void Awake()
    {
        // Unity gives each copy its own collections; a memberwise copy would share the prefab's.
        m_customData = new Dictionary<string, string>();
        m_knownMaterial = new HashSet<string>();
        m_knownRecipes = new HashSet<string>();
        base.Awake();
        s_players.Add(this);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public void SetLocalPlayer() => m_localPlayer = this;

    public override bool IsPlayer() => true;

    // ---- identity ----

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
    }

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, m_playerID) : m_playerID;

    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, m_playerName) : m_playerName;

    /// <summary>Shows a message, when this is the local player.</summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (MessageHud.instance != null && this == m_localPlayer) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // ---- spawning ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        m_spawnEffects.Create(transform.position, Quaternion.identity);
        m_teleporting = false;
    }

    public override bool IsTeleporting() => m_teleporting;

    /// <summary>The local player's data goes into its profile and a respawn is asked for, then the body dies.</summary>
    public override void OnDeath()
    {
        if (this == m_localPlayer && Game.instance != null)
        {
            Game.instance.GetPlayerProfile().SavePlayerData(this);
            Game.instance.RequestRespawn(10f, true);
        }
        base.OnDeath();
    }

    // ---- per frame ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || this != m_localPlayer) return;
        bool takeInput = TakeInput();
        UpdateHover();
        if (takeInput)
        {
            if (m_debugMode && ZInput.GetKeyDown(KeyCode.B)) m_noPlacementCost = !m_noPlacementCost;
            PlayerControls();
            if (ZInput.GetButtonDown("Use") && m_doodadController != null) StopDoodadControl(); // "Use" gets off a ridden mount
            else if (ZInput.GetButtonDown("Use") && m_hovering != null) Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
        }
        else SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
    }

    /// <summary>The movement keys as the input gives them (x right, z ahead), and the action buttons, handed to SetControls.</summary>
    void PlayerControls()
    {
        float ahead = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f);
        float side = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f);
        Vector3 movedir = new Vector3(side, 0f, ahead);
        if (movedir.sqrMagnitude > 1f) movedir.Normalize();
        SetControls(movedir,
            ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"),
            ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("SecondaryAttack"),
            ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"),
            ZInput.GetButtonDown("Jump"), ZInput.GetButtonDown("Crouch"),
            ZInput.GetButton("Run"), ZInput.GetButtonDown("AutoRun"));
    }

    /// <summary>Applies one frame of controls: a controlled doodad gets the movement (in input space, with the look
    /// direction, and autoRun the auto-run key's press); otherwise autoRun toggles auto-running (a back key stops it),
    /// the body moves, and moving or jumping gets up from what it is attached to. Jump jumps, attack swings.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (m_doodadController != null)
        {
            if (m_doodadController.IsValid()) m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, blockHold);
            else StopDoodadControl();
            movedir = Vector3.zero;
        }
        else
        {
            if (autoRun) m_autoRun = !m_autoRun;
            if (movedir.z < 0f) m_autoRun = false;
            if (m_autoRun) movedir.z = 1f;
            if (m_attached && !m_sleeping && (movedir.sqrMagnitude > 0.01f || jump)) AttachStop();
        }
        if (m_attached) movedir = Vector3.zero;
        // The input's x and z turn into the world along the look direction.
        Vector3 forward = m_lookDir; forward.y = 0f;
        forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
        m_moveDir = forward * movedir.z + Vector3.Cross(Vector3.up, forward) * movedir.x;
        m_run = run;
        if (jump && !m_attached) Jump();
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
    }

    /// <summary>Whether the player's keys go to the body: no screen or text field takes them, and it is alive and here.</summary>
    public bool TakeInput()
    {
        bool free = !Console.IsVisible() && !TextInput.IsVisible() && !InventoryGui.IsVisible() && !Menu.IsVisible()
                    && (Chat.instance == null || !Chat.instance.HasFocus()) && !GameCamera.InFreeFly()
                    && !Jotunn.Managers.GUIManager.InputBlocked; // Jotunn's BlockInput keeps the game from the input
        return free && !IsDead() && !IsTeleporting();
    }

    // ---- hovering and interacting ----

    public GameObject GetHoverObject() => m_hovering;

    /// <summary>What the camera's ray meets first within reach (the player's own body aside).</summary>
    public void UpdateHover()
    {
        m_hovering = null;
        Transform eye = GameCamera.instance != null ? GameCamera.instance.transform : null;
        if (eye == null) return;
        if (s_interactMask == 0)
            s_interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small",
                "character", "character_net", "terrain", "vehicle");
        RaycastHit[] hits = Physics.RaycastAll(eye.position, eye.forward, 50f, s_interactMask);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider.GetComponentInParent<Player>() == this) continue;
            if (Vector3.Distance(eye.position, hit.point) >= m_maxInteractDistance) break;
            m_hovering = hit.collider.attachedRigidbody != null ? hit.collider.attachedRigidbody.gameObject : hit.collider.gameObject;
            break;
        }
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || IsDead()) return false;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    // ---- attaching and sleeping ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (m_attached) return;
        m_attached = true;
        m_attachedToShip = onShip;
        m_inBed = isBed;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation;
        m_moveDir = Vector3.zero;
        UpdateAttach();
    }

    /// <summary>Gets up (not while asleep), stepping off by the detach offset.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStop()
    {
        if (m_sleeping || !m_attached) return;
        if (m_attachPoint != null) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attached = false;
        m_attachedToShip = false;
        m_inBed = false;
        m_attachPoint = null;
        m_attachAnimation = "";
    }

    public override bool IsAttached() => m_attached;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSleeping(bool sleep)
    {
        if (m_sleeping == sleep) return;
        m_sleeping = sleep;
    }

    void LateUpdate() => UpdateAttach();

    /// <summary>An attached body stays on its attach point.</summary>
    void UpdateAttach()
    {
        if (!m_attached) return;
        if (m_attachPoint == null) { m_sleeping = false; AttachStop(); return; }
        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
    }

    // ---- doodads (a ridden saddle) ----

    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
    }

    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        m_doodadController = null;
        if (controller != null && controller.IsValid()) controller.OnUseStop(this);
    }

    public IDoodadController GetDoodadController() => m_doodadController;

    // ---- knowledge and cheats ----

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool NoCostCheat() => m_noPlacementCost;

    internal static void ResetStatics()
    {
        m_localPlayer = null;
        m_debugMode = false;
        s_players.Clear();
    }
}
