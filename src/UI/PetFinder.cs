/*
 * Highlights the local player's own companions for a fixed time and keeps a screen marker on each.
 * Show collects the companions into Lit and starts the timer. Tick, called repeatedly, pulses
 * their emission and moves one PetMarker per companion. Stop runs when time is up or when a new
 * Show starts; it resets the emission and hides every marker. Lit and Markers run in parallel by
 * index, so marker i always follows Lit[i], and markers are pooled and reused rather than
 * destroyed.
 */
using System.Collections.Generic;
using System.Globalization;
using BondedCompanion.Companion;
using UnityEngine;

namespace BondedCompanion.UI
{
    /// <summary>
    /// Lights up your companions for a few seconds and puts a marker above each, with its name
    /// and distance, that moves to the screen edge and points the way when it is out of view.
    /// </summary>
    /// <remarks>
    /// Found through the character list rather than by anything being tracked, so no reference
    /// has to be kept up to date. The glow is done with MaterialMan, the game's own tool for
    /// changing a creature's material values.
    /// </remarks>
    internal static class PetFinder
    {
        /// <summary>
        /// Length of one showing, in seconds of Time.time.
        /// </summary>
        private const float Seconds = 10f;
        internal static readonly Color Colour = new Color(0.95f, 0.6f, 0.66f);

        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        private static readonly List<Character> Lit = new List<Character>();
        private static readonly List<PetMarker> Markers = new List<PetMarker>();
        /// <summary>
        /// The Time.time at which Tick ends the showing.
        /// </summary>
        private static float _until;
        /// <summary>
        /// Seconds left until the next tick with apply set; it counts down by the frame time.
        /// </summary>
        private static float _glowRefresh;

        public static void Show(Player player)
        {
            // Any earlier showing is cleared first, so a previous call's glow is reset before Lit
            // is refilled.
            Stop();
            long me = player.GetPlayerID();
            foreach (Character creature in Character.GetAllCharacters())
            {
                ZNetView nview = creature.m_nview;
                if (creature.IsPlayer() || creature.IsDead() || nview == null || !nview.IsValid())
                {
                    continue;
                }
                // Only companions whose stored owner matches this player's ID are taken.
                if (CompanionZdo.IsCompanion(nview.GetZDO()) && CompanionZdo.Owner(nview.GetZDO()) == me)
                {
                    Lit.Add(creature);
                }
            }
            // When none are found, Lit stays empty, so no timer is set and Tick returns at once.
            if (Lit.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "$bondedcompanion_find_none");
                return;
            }
            _until = Time.time + Seconds;
            // Zero makes the first Tick pass apply as true.
            _glowRefresh = 0f;
            player.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize("$bondedcompanion_find_showing",
                    Lit.Count.ToString(CultureInfo.InvariantCulture)));
        }

        public static void Tick()
        {
            if (Lit.Count == 0)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            Camera camera = global::Utils.GetMainCamera();
            // Losing the player or the camera ends the showing early, the same way the timer does.
            if (player == null || camera == null || Time.time >= _until)
            {
                Stop();
                return;
            }
            _glowRefresh -= Time.deltaTime;
            // apply is true on the first tick and then about once a second.
            bool apply = _glowRefresh <= 0f;
            if (apply)
            {
                _glowRefresh = 1f;
            }
            // The glow strength swings between 0.3 and 0.7: a sine of 1 gives 0.7 and a sine of -1
            // gives 0.3, with a cycle of about 1.26 seconds.
            float glow = Mathf.Lerp(0.3f, 0.7f, (Mathf.Sin(Time.time * 5f) + 1f) * 0.5f);
            Vector3 from = player.transform.position;
            for (int i = 0; i < Lit.Count; i++)
            {
                PetMarker marker = MarkerAt(i);
                Character creature = Lit[i];
                // A companion that has died or been destroyed keeps its slot in Lit, but its
                // marker is hidden.
                if (creature == null || creature.IsDead())
                {
                    marker.Hide();
                    continue;
                }
                MaterialMan.instance.SetValue(creature.gameObject, EmissionColor, Colour * glow, apply);
                // The marker's anchor sits half a unit above the creature's top point.
                Vector3 above = creature.GetTopPoint() + Vector3.up * 0.5f;
                marker.Show(camera, above, creature.GetHoverName(),
                    Vector3.Distance(from, creature.transform.position));
            }
        }

        /// <summary>Puts the material back to how the game keeps a creature's own tint.</summary>
        public static void Stop()
        {
            // Markers are hidden and Lit is cleared even when MaterialMan is missing.
            if (MaterialMan.instance != null)
            {
                foreach (Character creature in Lit)
                {
                    if (creature != null)
                    {
                        MaterialMan.instance.ResetValue(creature.gameObject, EmissionColor);
                    }
                }
            }
            foreach (PetMarker marker in Markers)
            {
                marker.Hide();
            }
            Lit.Clear();
        }

        private static PetMarker MarkerAt(int index)
        {
            // Grows the pool until the index exists; markers already in it are reused.
            while (Markers.Count <= index)
            {
                Markers.Add(new PetMarker());
            }
            return Markers[index];
        }
    }
}
