/*
 * Keeps a companion's gear on its ZDO as a prefab name and a quality for each slot, found by using
 * the GearSlot value as an index into parallel key arrays. Equip and Unequip move one item between
 * the local player's inventory and the pet. Both take the pet's ZDO first, write the new slot,
 * then give the old item back or drop it. Save and Load turn the slots into a string dictionary
 * for the companion record. Armour and resistance come from the armour and charm prefab names, and
 * Resist takes them off a hit's damage.
 */
using System.Collections.Generic;
using System.Globalization;
using BondedCompanion.Companion;
using BondedCompanion.Prefabs;
using BondedCompanion.Roles;
using UnityEngine;

namespace BondedCompanion.Gear
{
    // What a pet wears: one item in each of the collar, armour, trinket and
    // charm slots, each kept on the pet by prefab name and quality.
    internal static class PetGear
    {
        /// <summary>
        /// Added to the slot's name, giving keys such as "CharmQuality".
        /// </summary>
        private const string QualitySuffix = "Quality";
        private const string BrightnessName = "TrinketBrightness";

        // The key the vanilla headlamp keeps its brightness under, saved with
        // the gear so it comes back on load.
        private static readonly int HeadlampBrightnessKey = "dvergrheadlamp_brightness".GetStableHashCode();
        private const int NormalBrightness = 1;

        /// <summary>
        /// Get and Set index Keys and QualityKeys with (int)slot, so these three arrays have to
        /// stay in the same order as the GearSlot values.
        /// </summary>
        public static readonly GearSlot[] Slots = { GearSlot.Collar, GearSlot.Armour, GearSlot.Trinket, GearSlot.Charm };
        private static readonly int[] Keys =
        {
            "bondedcompanion_gear_collar".GetStableHashCode(),
            "bondedcompanion_gear_armour".GetStableHashCode(),
            "bondedcompanion_gear_trinket".GetStableHashCode(),
            "bondedcompanion_gear_charm".GetStableHashCode(),
        };
        private static readonly int[] QualityKeys =
        {
            "bondedcompanion_gear_collar_quality".GetStableHashCode(),
            "bondedcompanion_gear_armour_quality".GetStableHashCode(),
            "bondedcompanion_gear_trinket_quality".GetStableHashCode(),
            "bondedcompanion_gear_charm_quality".GetStableHashCode(),
        };

        // The damage types a resistance can cover, in the order they're named.
        public static readonly HitData.DamageType[] ResistTypes =
        {
            HitData.DamageType.Blunt,
            HitData.DamageType.Slash,
            HitData.DamageType.Pierce,
            HitData.DamageType.Fire,
            HitData.DamageType.Frost,
            HitData.DamageType.Lightning,
            HitData.DamageType.Poison,
            HitData.DamageType.Spirit,
        };

        /// <summary>
        /// An empty slot reads as an empty string, never null.
        /// </summary>
        public static string Get(ZDO zdo, GearSlot slot) => zdo.GetString(Keys[(int)slot], "");

        // What it's qualified as, always at least normal rather than 0.
        public static int Quality(ZDO zdo, GearSlot slot) => Mathf.Max(1, zdo.GetInt(QualityKeys[(int)slot], 1));

        public static void Set(ZDO zdo, GearSlot slot, string prefab, int quality = 1)
        {
            zdo.Set(Keys[(int)slot], prefab ?? "");
            // A null prefab is stored as empty, and a quality below 1 is raised to 1.
            zdo.Set(QualityKeys[(int)slot], Mathf.Max(1, quality));
        }

        public static float Armour(ZDO zdo) => GearPrefabs.ArmourOf(Get(zdo, GearSlot.Armour), Quality(zdo, GearSlot.Armour));

        public static (HitData.DamageType type, float percent) Resistance(ZDO zdo) => GearPrefabs.ResistanceOf(Get(zdo, GearSlot.Armour), Quality(zdo, GearSlot.Armour));

        // Takes the armour's and then the charm's resistance off a hit's damage.
        public static void Resist(ZDO zdo, HitData hit)
        {
            // The two resistances multiply. For example, 20% from armour and then 10% from the
            // charm leave 0.8 × 0.9 = 72% of the damage.
            Resist(hit, Resistance(zdo));
            Resist(hit, PetCharms.Resistance(zdo));
        }

        private static void Resist(HitData hit, (HitData.DamageType type, float percent) resistance)
        {
            var (type, percent) = resistance;
            // A type of zero means no resistance, which is also what an empty slot gives.
            if (type == 0)
            {
                return;
            }
            // Percent is a fraction, so 0.25 keeps 75% of each covered damage type.
            var keep = 1f - percent;
            ref var damage = ref hit.m_damage;
            // Type is a set of flags, so one resistance can cover several damage types at once.
            if ((type & HitData.DamageType.Blunt) != 0) { damage.m_blunt *= keep; }
            if ((type & HitData.DamageType.Slash) != 0) { damage.m_slash *= keep; }
            if ((type & HitData.DamageType.Pierce) != 0) { damage.m_pierce *= keep; }
            if ((type & HitData.DamageType.Fire) != 0) { damage.m_fire *= keep; }
            if ((type & HitData.DamageType.Frost) != 0) { damage.m_frost *= keep; }
            if ((type & HitData.DamageType.Lightning) != 0) { damage.m_lightning *= keep; }
            if ((type & HitData.DamageType.Poison) != 0) { damage.m_poison *= keep; }
            if ((type & HitData.DamageType.Spirit) != 0) { damage.m_spirit *= keep; }
        }

        public static string DamageNames(HitData.DamageType types)
        {
            var names = new List<string>();
            foreach (var type in ResistTypes)
            {
                if ((types & type) != 0)
                {
                    // Names come out in ResistTypes order, localized, and are joined with commas.
                    names.Add(Localization.instance.Localize(DamageName(type)));
                }
            }
            return string.Join(", ", names);
        }

        /// <summary>
        /// For example, Fire becomes "$inventory_fire".
        /// </summary>
        public static string DamageName(HitData.DamageType type) => "$inventory_" + type.ToString().ToLowerInvariant();

        public static PetRole Role(ZDO zdo) => GearPrefabs.RoleOf(Get(zdo, GearSlot.Collar));

        // Which slot an item goes in: this mod's gear, a base game charm, or a
        // trinket.
        public static bool TrySlot(string prefab, out GearSlot slot)
        {
            // This mod's own gear is checked first. Only after that is an item taken as a base
            // game charm, and anything else goes in the trinket slot only if IsTrinket accepts it.
            if (GearPrefabs.TrySlot(prefab, out slot))
            {
                return true;
            }
            if (GearPrefabs.IsVanillaCharm(prefab))
            {
                slot = GearSlot.Charm;
                return true;
            }
            slot = GearSlot.Trinket;
            return GearPrefabs.IsTrinket(prefab);
        }

        // Puts an item from the player's inventory on their own pet, handing
        // back what was in that slot: true when the item was handled.
        public static bool Equip(Tameable tameable, Humanoid user, ItemDrop.ItemData item)
        {
            var nview = tameable.m_nview;
            var prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            // Only the local player's own equip request is handled; anything else returns false
            // and is left to the game.
            if (!(user is Player player) || player != Player.m_localPlayer || nview == null || !nview.IsValid() || !TrySlot(prefab, out var slot))
            {
                return false;
            }
            var zdo = nview.GetZDO();
            // The pet has to be a companion, and its recorded owner has to be this player.
            if (!CompanionZdo.IsCompanion(zdo) || CompanionZdo.Owner(zdo) != player.GetPlayerID())
            {
                return false;
            }
            if (!Pouch.CanSwap(player, zdo, slot, prefab))
            {
                return true; // Refused, but handled, so the game doesn't equip it itself.
            }

            // The item is taken from the inventory before any write, so if that fails the pet is
            // left as it was.
            if (!player.GetInventory().RemoveOneItem(item))
            {
                return false;
            }

            // Only the object that owns the pet writes, the same rule as the
            // companion's other writes, so everyone's view is the same.
            nview.ClaimOwnership();
            // The old item and its quality are read before Set overwrites them.
            var worn = Get(zdo, slot);
            var quality = Quality(zdo, slot);
            Set(zdo, slot, prefab, item.m_quality);
            // An empty slot gives nothing back, because Item returns null for an empty name.
            Give(player, worn, quality);
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$bondedcompanion_gear_on", CompanionText.Name(zdo, null), item.m_shared.m_name));
            return true;
        }

        // Takes one back off, reading straight off the pet.
        public static void Unequip(Player player, ZDO zdo, GearSlot slot)
        {
            var prefab = Get(zdo, slot);
            // Nothing happens for an empty slot, for someone else's pet, or when the pouch refuses
            // the swap.
            if (prefab.Length == 0 || CompanionZdo.Owner(zdo) != player.GetPlayerID() || !Pouch.CanSwap(player, zdo, slot, ""))
            {
                return;
            }
            // Only the object that owns the pet writes, the same rule as Equip.
            CompanionKeeper.TakeOwnership(zdo);
            // Read before Set resets the slot's quality to 1.
            var quality = Quality(zdo, slot);
            Set(zdo, slot, "", 1);
            Give(player, prefab, quality);
        }

        public static void UnequipAll(Player player, ZDO zdo)
        {
            foreach (var slot in Slots)
            {
                Unequip(player, zdo, slot);
            }
        }

        public static void DropAll(ZDO zdo, Vector3 position)
        {
            foreach (var slot in Slots)
            {
                // Each worn item is dropped as a fresh copy, slightly above the given position.
                var item = Item(Get(zdo, slot), Quality(zdo, slot));
                if (item != null)
                {
                    ItemDrop.DropItem(item, 1, position + Vector3.up, Quaternion.identity);
                }
            }
        }

        public static Dictionary<string, string> Save(ZDO zdo)
        {
            var gear = new Dictionary<string, string>();
            foreach (var slot in Slots)
            {
                var prefab = Get(zdo, slot);
                if (prefab.Length == 0)
                {
                    continue;
                }
                // For example, a charm of quality 3 saves "Charm" with its prefab name and
                // "CharmQuality" as "3". At quality 1 the quality entry is left out, and Load
                // reads a missing one as 1.
                gear[slot.ToString()] = prefab;
                var quality = Quality(zdo, slot);
                if (quality > 1)
                {
                    gear[slot + QualitySuffix] = quality.ToString(CultureInfo.InvariantCulture);
                }
            }

            // Only kept when it isn't the default and a trinket is worn.
            var brightness = zdo.GetInt(HeadlampBrightnessKey, NormalBrightness);
            if (brightness != NormalBrightness && Get(zdo, GearSlot.Trinket).Length > 0)
            {
                gear[BrightnessName] = brightness.ToString(CultureInfo.InvariantCulture);
            }
            return gear;
        }

        public static void Load(ZDO zdo, Dictionary<string, string> gear)
        {
            foreach (var slot in Slots)
            {
                // Every slot is overwritten; a slot missing from the dictionary, or a null
                // dictionary, leaves it empty.
                var prefab = gear is not null && gear.TryGetValue(slot.ToString(), out var worn) ? worn : "";
                // A quality that is missing or doesn't parse becomes 1.
                var quality = gear is not null && gear.TryGetValue(slot + QualitySuffix, out var qualityText) && int.TryParse(qualityText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 1;
                Set(zdo, slot, prefab, quality);
            }
            // Without a saved brightness, the ZDO keeps whatever value it already had.
            if (gear is not null && gear.TryGetValue(BrightnessName, out var brightness) && int.TryParse(brightness, NumberStyles.Integer, CultureInfo.InvariantCulture, out var state))
            {
                zdo.Set(HeadlampBrightnessKey, state);
            }
        }

        // The game's item prefab by name, or null.
        public static GameObject ItemPrefab(string prefab)
            => prefab is { Length: > 0 } && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;

        // A fresh copy of the item as a player would be handed it: one of it,
        // at least normal quality, and with no wear.
        private static ItemDrop.ItemData Item(string prefab, int quality)
        {
            var source = ItemPrefab(prefab);
            if (source == null || !source.TryGetComponent(out ItemDrop drop))
            {
                return null;
            }
            // A copy of the prefab's item data, with its drop prefab set so the item can be
            // dropped and saved like any other.
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = source;
            item.m_stack = 1;
            // For example, quality 5 on an item whose maximum is 4 gives 4; a maximum of 0 is
            // treated as 1.
            item.m_quality = Mathf.Clamp(quality, 1, Mathf.Max(1, item.m_shared.m_maxQuality));
            item.m_durability = item.GetMaxDurability();
            return item;
        }

        private static void Give(Player player, string prefab, int quality)
        {
            var item = Item(prefab, quality);
            if (item == null)
            {
                return;
            }
            if (!player.GetInventory().AddItem(item))
            {
                ItemDrop.DropItem(item, 1, player.transform.position + Vector3.up, Quaternion.identity);
            }
        }
    }
}
