/*
 * Keeps one minimap pin per spotted creature in step with the map handed to Show, which pairs each
 * creature with whether to show its trophy. Each call adds pins for new creatures, moves every pin
 * to its creature, and swaps icons that changed. It then removes pins whose creatures are gone. An
 * icon is the creature's trophy sprite when flagged and found, otherwise a red dot for hostiles or
 * a green one for the rest. The dots are built once and reused, and trophy lookups are cached per
 * prefab.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BondedCompanion.Roles
{
    /// <summary>
    /// The creatures the scouts have spotted, as pins on the minimap.
    /// </summary>
    internal static class ScoutPins
    {
        /// <summary>
        /// Static, so pins outlive a call; an entry leaves only through the removal pass in Show.
        /// </summary>
        private static readonly Dictionary<Character, Minimap.PinData> Pins = [];
        /// <summary>
        /// Misses are cached as null too, so a prefab with no trophy drop is not rescanned every
        /// call.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Trophies = [];
        private const int DotSize = 32;

        private static readonly Color EnemyColour = new(0.9f, 0.18f, 0.12f);
        private static readonly Color AnimalColour = new(0.45f, 0.85f, 0.3f);
        private static Sprite _enemyDot;
        private static Sprite _animalDot;

        /// <summary>Shows a pin for each creature the scouts have spotted, removing the rest.</summary>
        public static void Show(Dictionary<Character, bool> creatures)
        {
            var minimap = Minimap.instance;
            var player = Player.m_localPlayer;
            if (minimap == null || player == null)
            {
                return;
            }

            foreach (var pair in creatures)
            {
                var creature = pair.Key;
                if (!Pins.TryGetValue(creature, out var pin))
                {
                    pin = minimap.AddPin(creature.transform.position, Minimap.PinType.Icon3, string.Empty,
                        false, false);
                    Pins[creature] = pin;
                }

                // The position is updated on every call, so the pin follows the creature.
                pin.m_pos = creature.transform.position;
                var icon = Icon(player, creature, pair.Value);
                // Work is done only when the icon actually changes. Destroying the marker makes
                // the minimap draw the pin again with the new icon and size.
                if (pin.m_icon != icon)
                {
                    pin.m_icon = icon;
                    // Trophy icons are drawn at double size, and the plain dots at normal size.
                    pin.m_doubleSize = icon != _enemyDot && icon != _animalDot;
                    minimap.DestroyPinMarker(pin);
                }
            }

            // After the loop every creature has a pin, so equal counts mean there is nothing to
            // remove. For example, 3 creatures and 3 pins skip the pass; 3 creatures and 4 pins
            // run it.
            if (Pins.Count == creatures.Count)
            {
                return;
            }

            // The keys are copied because entries are removed inside the loop.
            foreach (var gone in new List<Character>(Pins.Keys))
            {
                // A null key is a destroyed creature, and its pin goes too.
                if (gone == null || !creatures.ContainsKey(gone))
                {
                    minimap.RemovePin(Pins[gone]);
                    Pins.Remove(gone);
                }
            }
        }

        /// <summary>
        /// Prefers the trophy when asked for one and found; otherwise it falls back to a dot chosen
        /// by hostility.
        /// </summary>
        private static Sprite Icon(Player player, Character creature, bool trophy)
        {
            if (trophy)
            {
                var t = Trophy(creature);
                if (t != null)
                {
                    return t;
                }
            }

            var hostile = creature.GetFaction() != Character.Faction.AnimalsVeg && BaseAI.IsEnemy(player, creature);
            // Each dot sprite is built on first use and then shared by every pin of that colour.
            return hostile ? _enemyDot ?? (_enemyDot = Dot(EnemyColour)) : _animalDot ?? (_animalDot = Dot(AnimalColour));
        }

        /// <summary>
        /// The creature's trophy icon, from its drop table. Cached per prefab, found or not.
        /// </summary>
        private static Sprite Trophy(Character creature)
        {
            var name = Utils.GetPrefabName(creature.gameObject);
            if (Trophies.TryGetValue(name, out var cached))
            {
                return cached;
            }

            Sprite icon = null;
            if (creature.TryGetComponent(out CharacterDrop drops))
            {
                // The first drop whose item type is Trophy supplies the icon; other drops are
                // ignored.
                foreach (var drop in drops.m_drops)
                {
                    var item = drop.m_prefab != null ? drop.m_prefab.GetComponent<ItemDrop>() : null;
                    if (item != null && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                    {
                        icon = item.m_itemData.GetIcon();
                        break;
                    }
                }
            }

            return Trophies[name] = icon;
        }

        /// <summary>A filled disc with a dark rim, built once per colour.</summary>
        private static Sprite Dot(Color colour)
        {
            // Bilinear filtering keeps the soft edge smooth when the minimap scales the dot.
            var texture = new Texture2D(DotSize, DotSize, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear
            };

            // The centre is (15.5, 15.5) in the 32-pixel grid. Pixels within 7.42 of it get the
            // fill colour, and those further out get the rim, which is the colour at 35%
            // brightness made opaque.
            const float radius = 9.92f;
            var edge = colour * 0.35f;
            edge.a = 1f;
            for (var y = 0; y < DotSize; y++)
            {
                for (var x = 0; x < DotSize; x++)
                {
                    var distance = Vector2.Distance(new Vector2(x, y), new Vector2(DotSize / 2f - 0.5f, DotSize / 2f - 0.5f));
                    var pixel = distance <= radius - 2.5f ? colour : edge;
                    // Alpha is 1 out to 9.42 and falls to 0 at 10.42, which softens the edge. At
                    // distance 9.92 it is 0.5; corner pixels beyond the ring are fully
                    // transparent.
                    pixel.a = Mathf.Clamp01(radius - distance + 0.5f);
                    texture.SetPixel(x, y, pixel);
                }
            }

            // Apply uploads the pixels set above; without it the sprite would not show them.
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, DotSize, DotSize), new Vector2(0.5f, 0.5f));
        }
    }
}
