/* Stand-in for the game's Sadle (a mount's saddle, a child object of the creature shown once a saddle is put on) and
   IDoodadController (what a player steers while attached). A player asks for control ("RequestControl"); the owner
   answers ("RequestRespons"), and the granted player attaches to the mount. The rider's controls arrive by the
   "Controls" RPC (direction, speed, ride skill); the mount's MonsterAI asks UpdateRiding each frame and steps the way
   it is told. Stamina (in the ZDO) drains while running and regenerates otherwise. */
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Something a player controls while attached to it (a saddle, a ship's helm).</summary>
public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}

public partial class Sadle : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    public enum Speed { Stop, Walk, Run, Turn, NoChange }

    public string m_hoverText = "$hud_saddle";
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_lox";
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_staminaRegen = 10f;
    public float m_staminaRegenHungry = 10f;
    public float m_staminaRegenDelay = 2f;

    public Character m_character;
    public ZNetView m_nview;
    public Tameable m_tambable;
    public MonsterAI m_monsterAI;
    public Speed m_speed;
    public Vector3 m_controlDir;
    public float m_rideSkill;
    public float m_staminaRegenTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_nview = m_character != null ? m_character.GetComponent<ZNetView>() : GetComponentInParent<ZNetView>();
        m_tambable = GetComponentInParent<Tameable>();
        m_monsterAI = GetComponentInParent<MonsterAI>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RequestControl", RPC_RequestControl);
        m_nview.Register<long>("ReleaseControl", RPC_ReleaseControl);
        m_nview.Register<bool>("RequestRespons", RPC_RequestRespons);
        m_nview.Register<Vector3, int, float>("Controls", RPC_Controls);
    }

    public void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || !m_character.IsTamed()) return;
        UpdateStamina(Time.fixedDeltaTime);
    }

    public void UpdateStamina(float dt)
    {
        bool running = HaveValidUser() && m_speed == Speed.Run && m_controlDir != Vector3.zero;
        if (running)
        {
            UseStamina(m_runStaminaDrain * dt);
            return;
        }
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer > 0f || GetStamina() >= GetMaxStamina()) return;
        float regen = m_tambable != null && m_tambable.IsHungry() ? m_staminaRegenHungry : m_staminaRegen;
        SetStamina(Mathf.Min(GetMaxStamina(), GetStamina() + regen * dt));
    }

    /// <summary>Called by the mount's MonsterAI each frame: steps as the rider says; false when nobody steers.</summary>
    public bool UpdateRiding(float dt)
    {
        if (!isActiveAndEnabled || m_character == null || !m_character.IsTamed() || !HaveValidUser()) return false;
        if (m_speed == Speed.Stop || m_controlDir == Vector3.zero) return false;
        if (m_speed == Speed.Walk || m_speed == Speed.Run)
        {
            if (m_speed == Speed.Run && !HaveStamina()) m_speed = Speed.Walk;
            m_monsterAI.MoveTowards(m_controlDir, m_speed == Speed.Run);
        }
        else if (m_speed == Speed.Turn)
        {
            m_monsterAI.StopMoving();
            m_monsterAI.LookTowards(m_controlDir);
        }
        m_monsterAI.ResetRandomMovement();
        return true;
    }

    /// <summary>The rider's input, sent to the mount's owner: forward along the look when pushing forward or running.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_nview == null || !m_nview.IsValid()) return;
        float skill = player.GetSkills() != null ? player.GetSkills().GetSkillFactor(Skills.SkillType.Ride) : 0f;
        Vector3 forward = lookDir;
        forward.y = 0f;
        forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.zero;
        Speed speed;
        if (block) speed = Speed.Turn;
        else if (moveDir.z > 0.5f) speed = run || autoRun ? Speed.Run : Speed.Walk;
        else if (moveDir.sqrMagnitude > 0.0001f)
        {
            forward = Vector3.Cross(Vector3.up, forward) * moveDir.x + forward * moveDir.z;
            speed = Speed.Walk;
        }
        else speed = Speed.Stop;
        m_nview.InvokeRPC("Controls", forward, (int)speed, skill);
    }

    public void RPC_Controls(long sender, Vector3 rideDir, int rideSpeed, float skill)
    {
        if (!m_nview.IsOwner()) return;
        m_rideSkill = skill;
        if (rideDir != Vector3.zero) m_controlDir = rideDir.normalized;
        if (rideSpeed != (int)Speed.NoChange) m_speed = (Speed)rideSpeed;
        if (m_speed == Speed.Stop) m_controlDir = Vector3.zero;
    }

    /// <summary>A player asks to ride a tame; the answer comes back by RequestRespons.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_nview == null || !m_nview.IsValid() || m_character == null || !m_character.IsTamed()) return false;
        if (!(character is Player player) || Vector3.Distance(player.transform.position, transform.position) > m_maxUseRange) return false;
        m_nview.InvokeRPC("RequestControl", player.GetPlayerID());
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void RPC_RequestControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool granted = GetUser() == playerID || !HaveValidUser();
        if (granted)
        {
            m_nview.GetZDO().Set(ZDOVars.s_user, playerID);
            ResetControlls();
        }
        m_nview.InvokeRPC("RequestRespons", granted);
    }

    /// <summary>The answer to a ride request: granted, the local player takes control and sits on the mount.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestRespons(long sender, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (granted)
        {
            player.StartDoodadControl(this);
            if (m_attachPoint != null) player.AttachStart(m_attachPoint, m_character.gameObject, false, false, true, m_attachAnimation, m_detachOffset, null);
        }
        else player.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    /// <summary>The rider lets go.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUseStop(Player player)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.InvokeRPC("ReleaseControl", player.GetPlayerID());
        if (m_attachPoint != null) player.AttachStop();
    }

    public void RPC_ReleaseControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner() || GetUser() != playerID) return;
        m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
        ResetControlls();
    }

    public void ResetControlls()
    {
        m_controlDir = Vector3.zero;
        m_speed = Speed.Stop;
        m_rideSkill = 0f;
    }

    public long GetUser() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user, 0L) : 0L;

    /// <summary>The rider recorded in the ZDO is a live player.</summary>
    public bool HaveValidUser()
    {
        long user = GetUser();
        if (user == 0L) return false;
        foreach (Player player in Player.GetAllPlayers())
            if (player != null && player.GetPlayerID() == user && !player.IsDead()) return true;
        return false;
    }

    public float GetStamina() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_stamina, GetMaxStamina()) : GetMaxStamina();
    public void SetStamina(float stamina) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_stamina, Mathf.Clamp(stamina, 0f, GetMaxStamina())); }
    public float GetMaxStamina() => m_maxStamina;
    public bool HaveStamina(float amount = 0f) => GetStamina() > amount;

    public void UseStamina(float v)
    {
        if (v <= 0f) return;
        SetStamina(GetStamina() - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public string GetHoverText() => m_character != null && m_character.IsTamed() ? Localization.instance.Localize(m_hoverText + "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_ride") : "";
    public string GetHoverName() => Localization.instance.Localize(m_hoverText);
    public Component GetControlledComponent() => m_character;
    public Vector3 GetPosition() => transform.position;
    public bool IsValid() => this != null && m_nview != null && m_nview.IsValid();
}
