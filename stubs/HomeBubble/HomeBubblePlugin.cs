/* Stand-in for the optional home-bubble plugin that the mod reads by reflection: a BepInEx plugin
   ("modauthor.homebubble") whose config holds the static switch BubbleConfig.PauseTimers, and the bubble zones
   (HomeBubbleZone: a centre, its transform's position, and a Radius) that the static FindBubbleInside searches.
   Not loaded unless a test or host loads it: Chainloader.LoadPlugins(typeof(HomeBubble.HomeBubblePlugin).Assembly). */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace HomeBubble
{
    [BepInPlugin("modauthor.homebubble", "HomeBubble", "1.0.0")]
    public class HomeBubblePlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            BubbleConfig.PauseTimers = Config.Bind("General", "Pause Timers", true, "Timers pause inside a home bubble.");
        }
    }

    public static class BubbleConfig
    {
        public static ConfigEntry<bool> PauseTimers;
    }
}

namespace HomeBubble.Bubble
{
    /// <summary>A bubble: a sphere of Radius around the object's position; live bubbles are kept in a list.</summary>
    public class HomeBubbleZone : MonoBehaviour
    {
        private static readonly List<HomeBubbleZone> Zones = new List<HomeBubbleZone>();

        public float Radius = 10f;

        private void Awake() => Zones.Add(this);
        private void OnDestroy() => Zones.Remove(this);

        /// <summary>The first live bubble whose sphere holds the point, or null.</summary>
        public static HomeBubbleZone FindBubbleInside(Vector3 point)
        {
            foreach (HomeBubbleZone zone in Zones)
                if (zone != null && Vector3.Distance(zone.transform.position, point) <= zone.Radius) return zone;
            return null;
        }
    }
}
