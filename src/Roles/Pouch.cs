/*
 * Gives each tamed companion a storage pouch built as a Container on a hidden child object, sized
 * in rows of five slots. The row count comes from a per-species base, bond level and worn gear,
 * and an integer stored on the companion's ZDO acts as a floor the base never drops below. Update
 * resizes the live containers once a second. Items, Save, Load and Empty work straight on the item
 * data in the ZDO, so they need no live container. BindConfig must run before anything that counts
 * rows, since the row math reads its config entries.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BondedCompanion.Care;
using UnityEngine;

namespace BondedCompanion.Roles
{
    /// <summary>
    /// A companion's pouch, as a container on a child object of the companion.
    ///
    /// Its size is counted in rows of <see cref="Width"/> slots: a base per species, more with
    /// bond level, and more again for gear that adds to it.
    /// </summary>
    internal static class Pouch
    {
        /// <summary>
        /// Slots per row; slot count is always Width times Rows, so three rows hold 15 items.
        /// </summary>
        public const int Width = 5;

        private const string ChildName = "BondedCompanion_Pouch";
        /// <summary>
        /// ZDO int holding the highest base row count recorded so far; Grow and Load only ever
        /// raise it, which keeps items in rows that would otherwise be cut.
        /// </summary>
        private const string RowsKey = "bondedcompanion_pouch_rows";
        private const string DefaultRows = "Boar:1, Wolf:1, Asksvin:2, Lox:3, Moose:3";
        /// <summary>
        /// Upper bound on rows from every source combined, so a pouch never exceeds 60 slots.
        /// </summary>
        private const int MaxRows = 12;
        private const float CheckInterval = 1f;
        private const float OpenRange = 12f;

        /// <summary>
        /// Time.time before which Update does nothing; it starts at zero, so the first call always
        /// runs.
        /// </summary>
        private static float _nextCheck;

        private static ConfigEntry<string> _baseRows;
        private static ConfigEntry<int> _levelsPerRow;

        /// <summary>
        /// Parse cache for Rows By Species, keyed by lowercase species name and rebuilt only when
        /// the config text differs from _parsedText.
        /// </summary>
        private static Dictionary<string, int> _parsedRows = new Dictionary<string, int>();
        private static string _parsedText;

        public static void BindConfig(ConfigFile config)
        {
            // Both settings are admin-only, so the server's values decide pouch sizes for
            // everyone.
            ConfigurationManagerAttributes locked = new ConfigurationManagerAttributes
            {
                IsAdminOnly = true
            };

            _baseRows = config.Bind(
                "Pouch",
                "Rows By Species",
                DefaultRows,
                new ConfigDescription(
                    "How many rows of " + Width.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " slots each species' pouch has at bond level 1, as Species:Rows. Others get 1. (Synced with server)",
                    null,
                    locked));

            _levelsPerRow = config.Bind(
                "Pouch",
                "Levels Per Extra Row",
                3,
                new ConfigDescription(
                    "The pouch gains a row every this many bond levels: at levels 4, 7 and 10 by default. 0 turns it off. (Synced with server)",
                    new AcceptableValueRange<int>(0, 30),
                    locked));
        }

        /// <summary>
        /// Rows at level 1, from Rows By Species. The text is only parsed again when it changed.
        /// </summary>
        private static int BaseRows(string species)
        {
            string text = _baseRows.Value;
            // _parsedText starts null, so the first call always parses; after that, only a changed
            // config string rebuilds the map.
            if (text != _parsedText)
            {
                _parsedText = text;
                _parsedRows = new Dictionary<string, int>();
                foreach (string pair in text.Split(','))
                {
                    string[] kv = pair.Split(':');
                    // Entries without exactly one colon are skipped, so "Lox3" or "Lox:3:1" are
                    // ignored rather than failing the whole list.
                    if (kv.Length != 2)
                    {
                        continue;
                    }
                    int rows;
                    if (int.TryParse(kv[1].Trim(), System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out rows))
                    {
                        // A repeated species overwrites the earlier one, so "Wolf:1, Wolf:2" gives
                        // 2.
                        _parsedRows[kv[0].Trim().ToLowerInvariant()] = rows;
                    }
                }
            }

            int found;
            // Unlisted species get 1, and listed values are clamped to 1..12, so "Lox:0" still
            // yields one row.
            return _parsedRows.TryGetValue(species.ToLowerInvariant(), out found) ? Mathf.Clamp(found, 1, MaxRows) : 1;
        }

        public static int Rows(string species, int level)
        {
            // With the default of 3, level 7 gives (7-1)/3 = 2 extra rows and level 1 gives none;
            // levels below 1 count as 1, and a setting of 0 skips the division entirely.
            int extra = _levelsPerRow.Value > 0 ? Mathf.Max(0, level - 1) / _levelsPerRow.Value : 0;
            return Mathf.Clamp(BaseRows(species) + extra, 1, MaxRows);
        }

        /// <summary>
        /// How many rows the companion's pouch has right now: the base for its species and bond
        /// level, plus what its worn gear adds.
        /// </summary>
        public static int Rows(ZDO zdo)
        {
            // Gear rows are added on top of the base, then capped; a Lox at level 10 (3+3) wearing
            // both bonus pieces gets 8.
            return Mathf.Min(MaxRows, BaseRows(zdo) + ExtraRows(zdo));
        }

        /// <summary>
        /// What the collar and charm this companion wears add.
        /// </summary>
        private static int ExtraRows(ZDO zdo)
        {
            // A Hauler collar and a Saddlebags charm each add one row, so gear adds at most 2.
            return zdo == null ? 0 : ExtraRows(Gear.GearSlot.Collar, Gear.PetGear.Get(zdo, Gear.GearSlot.Collar)) +
                                     ExtraRows(Gear.GearSlot.Charm, Gear.PetGear.Get(zdo, Gear.GearSlot.Charm));
        }

        /// <summary>
        /// What one piece of gear adds on its own, read from its prefab so a piece can be checked
        /// before it is worn.
        /// </summary>
        private static int ExtraRows(Gear.GearSlot slot, string prefab)
        {
            switch (slot)
            {
                // The prefab name is checked rather than the worn state, which lets CanSwap price
                // a piece that is not yet equipped.
                case Gear.GearSlot.Collar: return Prefabs.GearPrefabs.RoleOf(prefab) == Gear.PetRole.Hauler ? 1 : 0;
                case Gear.GearSlot.Charm: return Prefabs.GearPrefabs.CharmOf(prefab) == Gear.PetCharm.Saddlebags ? 1 : 0;
                default: return 0;
            }
        }

        /// <summary>
        /// Whether this piece of gear can replace what the companion wears in that slot without
        /// shrinking the pouch below an item it holds.
        /// </summary>
        public static bool CanSwap(Player player, ZDO zdo, Gear.GearSlot slot, string prefab)
        {
            // Rows the swap would remove; swapping a Hauler collar for any other collar gives 1 -
            // 0 = 1, while a gain or no change is always allowed.
            int less = ExtraRows(slot, Gear.PetGear.Get(zdo, slot)) - ExtraRows(slot, prefab);
            if (less <= 0)
            {
                return true;
            }

            // Rows after the swap; any stored item with a zero-based row at or past this count
            // blocks it and messages the player, so player must be non-null when rows are lost.
            int rows = Mathf.Min(MaxRows, BaseRows(zdo) + ExtraRows(zdo) - less);
            foreach (ItemDrop.ItemData item in Items(zdo))
            {
                if (item.m_gridPos.y < rows)
                {
                    continue;
                }

                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$bondedcompanion_pouch_row_full"));
                return false;
            }

            return true;
        }

        /// <summary>
        /// The rows without gear: from species and bond level, but never fewer than the rows
        /// stored on the ZDO.
        /// </summary>
        private static int BaseRows(ZDO zdo)
        {
            // The species name is taken from the prefab registered for the ZDO's prefab hash; with
            // no scene or no match the base falls back to 1 row.
            GameObject prefab = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            int rows = prefab != null ? Rows(prefab.name, Bond.Level(zdo)) : 1;
            // The stored floor wins over the computed value, so a pouch grown by Load keeps that
            // size even if species and level say less.
            return zdo == null ? rows : Mathf.Max(rows, zdo.GetInt(RowsKey, 0));
        }

        public static int Slots(ZDO zdo) { return Width * Rows(zdo); }

        /// <summary>
        /// Once a second, resizes the pouch of every loaded companion.
        /// </summary>
        public static void Update()
        {
            // Throttles the scan to once per CheckInterval instead of every frame.
            if (Time.time < _nextCheck)
            {
                return;
            }

            _nextCheck = Time.time + CheckInterval;

            foreach (Character character in Character.GetAllCharacters())
            {
                ZNetView view = character.m_nview;
                // Only valid, non-player characters whose ZDO marks them as companions are
                // resized.
                if (character.IsPlayer() || view == null || !view.IsValid() || !Companion.CompanionZdo.IsCompanion(view.GetZDO()))
                {
                    continue;
                }

                // Of creates the pouch child when it is missing, so this scan also attaches
                // pouches to newly loaded companions.
                Grow(Of(character), view.GetZDO());
            }
        }

        private static void Grow(Container container, ZDO zdo)
        {
            Inventory inventory = container.GetInventory();
            int rows = Rows(zdo);
            // The base on its own is what is stored, as gear is applied again from the ZDO.
            int baseRows = BaseRows(zdo);

            // Only the ZDO's owner writes the floor, and only upward.
            if (zdo.IsOwner() && zdo.GetInt(RowsKey, 0) < baseRows)
            {
                zdo.Set(RowsKey, baseRows);
            }

            // Grow when too small; shrink only when nothing is stored past the smaller size.
            if (inventory == null || (inventory.m_height >= rows && (inventory.m_height <= rows || !Fits(inventory, rows))))
            {
                return;
            }

            // Reached when the inventory is shorter than rows, or taller with every item inside
            // rows; a height of 5 against 4 rows with an item at y 4 stays at 5. Both heights are
            // set so the container and its inventory agree, then Changed signals the edit to the
            // inventory.
            container.m_height = rows;
            inventory.m_height = rows;
            inventory.Changed(false, false);
        }

        /// <summary>
        /// Whether every item of the inventory lies within the given number of rows.
        /// </summary>
        private static bool Fits(Inventory inventory, int rows)
        {
            // Grid rows are zero-based, so fitting in 3 rows means every y is 0, 1 or 2.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_gridPos.y >= rows)
                {
                    return false;
                }
            }

            return true;
        }

        public static Container Of(Character character)
        {
            // The pouch is found by child name, which makes Of idempotent per companion.
            Transform child = character.transform.Find(ChildName);
            if (child != null)
            {
                return child.GetComponent<Container>();
            }

            GameObject go = new GameObject(ChildName);
            // Kept inactive while configured, since Unity defers a component's Awake on an
            // inactive object until activation, so the Container starts with these settings.
            go.SetActive(false);
            go.transform.SetParent(character.transform, false);

            Container container = go.AddComponent<Container>();
            container.m_name = "$bondedcompanion_pouch";
            container.m_width = Width;
            container.m_height = Rows(character.m_nview.GetZDO());
            // The guard-stone check is off, so the pouch opens whatever area the companion stands
            // in.
            container.m_checkGuardStone = false;
            // Points the container at the companion's ZNetView and so its ZDO, which is where Data
            // reads the item data.
            container.m_rootObjectOverride = character.m_nview;

            go.SetActive(true);
            return container;
        }

        public static bool IsPouch(Container container)
        {
            return container != null && container.gameObject.name == ChildName;
        }

        public static float CloseDistance(Container container, float vanilla)
        {
            // A pouch stays open up to 12 units away; any other container keeps the given
            // distance.
            return IsPouch(container) ? OpenRange : vanilla;
        }

        /// <summary>
        /// Whether the companion's pouch holds anything at all.
        /// </summary>
        public static bool HasItems(ZDO zdo)
        {
            return Items(zdo).Count > 0;
        }

        private static byte[] Data(ZDO zdo)
        {
            if (zdo == null)
            {
                return null;
            }

            // The base64 string under the same key is read first: the live container saves as text,
            // and SetData blanks it, so a string that is there is newer than the byte-array form.
            string saved = zdo.GetString(ZDOVars.s_items, "");
            if (saved.Length > 0)
            {
                return new ZPackage(saved).GetArray();
            }

            byte[] direct = zdo.GetByteArray(ZDOVars.s_items, null);
            return direct != null && direct.Length > 0 ? direct : null;
        }

        private static void SetData(ZDO zdo, Inventory inventory)
        {
            ZPackage package = new ZPackage();
            inventory.Save(package);
            zdo.Set(ZDOVars.s_items, package.GetArray());
            // After the byte array is written, the string form is blanked so the items live only
            // as bytes.
            zdo.Set(ZDOVars.s_items, "");
        }

        public static List<ItemDrop.ItemData> Items(ZDO zdo)
        {
            byte[] data = Data(zdo);
            // A detached Inventory at the current row count, filled from ZDO data, so this works
            // whether or not the companion is loaded.
            Inventory inventory = new Inventory("", null, Width, Rows(zdo));

            if (data != null)
            {
                inventory.Load(new ZPackage(data));
            }

            return inventory.GetAllItems();
        }

        /// <summary>
        /// The whole pouch, grid positions and all, as a base64 ZPackage.
        /// </summary>
        public static string Save(ZDO zdo)
        {
            byte[] data = Data(zdo);
            // Returns "" when nothing is stored, which Load treats as nothing to restore.
            return data == null ? "" : new ZPackage(data).GetBase64();
        }

        public static void Load(ZDO zdo, string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            // Loaded at the largest height a pouch can have, so no saved row is lost.
            Inventory inventory = new Inventory("", null, Width, MaxRows);
            // Loaded into a 12-row inventory, so items in any row up to the cap keep their
            // positions before SetData writes them back.
            inventory.Load(new ZPackage(data));
            SetData(zdo, inventory);

            int used = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Rows in use are the highest row index plus one; items at y 0 and y 3 give 4.
                used = Mathf.Max(used, item.m_gridPos.y + 1);
            }

            // The rows in use, less what worn gear adds, become the stored base.
            used -= ExtraRows(zdo);
            // With a Hauler collar worn, 4 - 1 = 3 becomes the floor if it beats the stored one.
            if (used > zdo.GetInt(RowsKey, 0))
            {
                zdo.Set(RowsKey, used);
            }
        }

        public static void Open(Character character, Player player)
        {
            // Goes through Of, so opening works even before the first Update has attached the
            // pouch.
            Of(character).Interact(player, false, false);
        }

        public static void Empty(ZDO zdo, Player player, Vector3 position)
        {
            // Items are read before the data is cleared, since they are what gets handed out
            // below.
            List<ItemDrop.ItemData> items = Items(zdo);
            if (items.Count == 0)
            {
                return;
            }

            // The stored data becomes an empty one-row inventory.
            SetData(zdo, new Inventory("", null, Width, 1));

            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            // A loaded companion's live container is emptied too, so it matches the cleared data.
            Container container = view != null ? view.transform.Find(ChildName)?.GetComponent<Container>() : null;
            if (container != null)
            {
                container.GetInventory()?.RemoveAll();
            }

            foreach (ItemDrop.ItemData item in items)
            {
                // With no player, every item is dropped at the given position.
                if (player == null || !player.GetInventory().AddItem(item))
                {
                    // What the player cannot take is dropped at the player, or at the given position.
                    Vector3 at = player != null ? player.transform.position + Vector3.up : position;
                    ItemDrop.DropItem(item, item.m_stack, at, Quaternion.identity);
                }
            }
        }

        public static bool Add(Character character, GameObject prefab, int amount)
        {
            Inventory inventory = Of(character).GetInventory();
            // Checks room for the full amount first, so nothing is added when it would not all
            // fit.
            if (inventory == null || !inventory.CanAddItem(prefab, amount))
            {
                return false;
            }

            inventory.AddItem(prefab, amount);
            return true;
        }

        public static bool Add(Character character, ItemDrop.ItemData item)
        {
            Inventory inventory = Of(character).GetInventory();
            // Stops at the first false, so AddItem only runs once CanAddItem says the item fits.
            return inventory != null && inventory.CanAddItem(item, -1) && inventory.AddItem(item);
        }

        public static bool HasEmptySlot(Character character)
        {
            Inventory inventory = Of(character).GetInventory();
            // True only when at least one slot is fully empty; a partly filled stack does not
            // count.
            return inventory != null && inventory.GetEmptySlots() > 0;
        }

        public static bool HasRoom(Character character, GameObject prefab)
        {
            Inventory inventory = Of(character).GetInventory();
            // Room for one unit, which can include stacking onto a matching item.
            return inventory != null && inventory.CanAddItem(prefab, 1);
        }

        /// <summary>
        /// Whether the pouch can be opened: always for a companion with a role or gear that adds
        /// rows, otherwise only while it holds something.
        /// </summary>
        public static bool CanOpen(ZDO zdo)
        {
            // Hunter, Forager and Hauler companions can always open it; any other companion needs
            // gear that adds rows or an item already inside.
            switch (Gear.PetGear.Role(zdo))
            {
                case Gear.PetRole.Hunter:
                case Gear.PetRole.Forager:
                case Gear.PetRole.Hauler:
                    return true;
                default:
                    return ExtraRows(zdo) > 0 || HasItems(zdo);
            }
        }
    }
}
