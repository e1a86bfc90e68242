/* Stand-in for the game's GameCamera: the player's view, on the object of the main camera. After each frame it sits at
   the local player's eyes (just under the top of the body) and looks along the player's look direction, so what the
   player looks at is what a ray from the camera along its forward meets. A player that spawns looks ahead and down at
   the ground 3 m in front of it. */
using UnityEngine;

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance => s_instance;
    static GameCamera s_instance;

    /// <summary>How far below the top of the body the eyes are.</summary>
    public float m_eyeBelowTop = 0.2f;
    /// <summary>How far ahead on the ground a freshly spawned player's view meets it (it looks ahead and down).</summary>
    public float m_startViewDistance = 3f;
    public Camera m_camera;

    void Awake()
    {
        s_instance = this;
        m_camera = GetComponent<Camera>();
    }

    void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    void LateUpdate() => UpdateCamera();

    /// <summary>Places the camera at the local player's eyes, facing its look direction.</summary>
    public void UpdateCamera()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        transform.position = EyePoint(player);
        Vector3 look = player.GetLookDir();
        if (look.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(look.normalized);
    }

    public Vector3 EyePoint(Player player) => player.GetTopPoint() - Vector3.up * m_eyeBelowTop;

    /// <summary>Turns a player's view to the ground m_startViewDistance ahead of where it faces (its first view).</summary>
    public void SetStartView(Player player)
    {
        Vector3 ahead = player.transform.forward; ahead.y = 0f;
        ahead = ahead.sqrMagnitude > 0.0001f ? ahead.normalized : Vector3.forward;
        Vector3 ground = player.transform.position + ahead * m_startViewDistance;
        player.SetLookDir(ground - EyePoint(player));
        UpdateCamera();
    }

    public static bool InFreeFly() => false;

    internal static void ResetStatics() => s_instance = null;
}
