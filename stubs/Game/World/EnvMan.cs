/* Stand-in for the game's EnvMan: day and night from the network time and a plain day length (fraction 0 is
   midnight, 0.5 noon; night is the quarter of the day on each side of midnight). The game's debug time of day
   (m_debugTimeOfDay, m_debugTime) overrides the clock. */
using UnityEngine;

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance => s_instance;
    static EnvMan s_instance;

    public long m_dayLengthSec = 1200L;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;

    void Awake() => s_instance = this;

    void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    /// <summary>How far through the current day the world is, 0..1.</summary>
    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return m_debugTime;
        double seconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        return (float)(seconds % m_dayLengthSec / m_dayLengthSec);
    }

    public static bool IsNight()
    {
        if (s_instance == null) return false;
        float fraction = s_instance.GetDayFraction();
        return fraction < 0.25f || fraction > 0.75f;
    }

    internal static void ResetStatics() => s_instance = null;
}
