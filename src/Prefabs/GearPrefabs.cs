/*
 * Defines the companion gear items as a static table, turns each into a game item copied from a
 * vanilla prefab when Register runs, and answers lookups about them for the rest of the mod.
 * Register is the only place ByPrefab is filled. Until it has run, and for any entry it had to
 * skip, the prefab-keyed lookups (CharmOf, CharmResistanceOf, ArmourOf, ResistanceOf, RoleOf,
 * TrySlot) report none or zero. CollarPrefab and Options read the static table directly instead.
 * Trinket-slot options are found lazily from ObjectDB and cached, and so is each IsTrinket answer.
 */
using System.Collections.Generic;
using System.Linq;
using BondedCompanion.Gear;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BondedCompanion.Prefabs;

// The companion gear offered in the crafting menu: a collar per role, a piece of barding at each armour tier (leather, bronze, iron,
// silver, padded, carapace, flametal, gold), charms, and saddlebags.
//
// Each piece is a copy of a vanilla item with its own name, recipe and stats: collars copy a belt, charms a trinket, saddlebags the
// lox saddle and barding the chest armour of its tier. Collars and charms get their icon tinted in their own colour.
internal static class GearPrefabs
{
    // Every collar costs leather scraps plus one material of its own.
    private static readonly Item[] Items =
    {
        Collar(PetRole.Hunter, new Color(0.85f, 0.28f, 0.2f), new RequirementConfig("BoneFragments", 4)),
        Collar(PetRole.Healer, new Color(0.3f, 0.5f, 0.95f), new RequirementConfig("Raspberry", 4), id: "guardian"),
        Collar(PetRole.Forager, new Color(0.45f, 0.8f, 0.3f), new RequirementConfig("Dandelion", 4)),
        Collar(PetRole.Scout, new Color(0.95f, 0.8f, 0.25f), new RequirementConfig("Feathers", 4)),
        Collar(PetRole.Hauler, new Color(0.6f, 0.4f, 0.25f), new RequirementConfig("DeerHide", 2)),

        // The barding tiers, each with more armour than the last and a resistance of its own.
        Barding("leather", "ArmorLeatherChest", 6f, HitData.DamageType.Slash, 0.2f, Workbench, 2,
            new RequirementConfig("LeatherScraps", 10), new RequirementConfig("DeerHide", 4)),
        Barding("bronze", "ArmorBronzeChest", 14f, HitData.DamageType.Blunt, 0.2f, Forge, 1,
            new RequirementConfig("Bronze", 6), new RequirementConfig("DeerHide", 4)),
        Barding("iron", "ArmorIronChest", 22f, HitData.DamageType.Poison, 0.2f, Forge, 2,
            new RequirementConfig("Iron", 8), new RequirementConfig("LeatherScraps", 6)),
        Barding("silver", "ArmorWolfChest", 30f, HitData.DamageType.Frost, 0.2f, Forge, 2,
            new RequirementConfig("Silver", 8), new RequirementConfig("LeatherScraps", 6)),
        Barding("padded", "ArmorPaddedCuirass", 38f, HitData.DamageType.Pierce, 0.2f, Forge, 2,
            new RequirementConfig("BlackMetal", 8), new RequirementConfig("LinenThread", 8)),
        Barding("carapace", "ArmorCarapaceChest", 46f, HitData.DamageType.Blunt | HitData.DamageType.Pierce, 0.25f, Blackforge, 1,
            new RequirementConfig("Carapace", 12), new RequirementConfig("ScaleHide", 4)),
        Barding("flametal", "ArmorFlametalChest", 54f, HitData.DamageType.Pierce | HitData.DamageType.Fire, 0.3f, Blackforge, 3,
            new RequirementConfig("FlametalNew", 8), new RequirementConfig("AskHide", 4)),
        Barding("gold", "ArmorDeepNorthHeavyChest", 62f, HitData.DamageType.Blunt | HitData.DamageType.Frost, 0.35f,
            Blackforge, 4,
            new RequirementConfig("Gold", 10), new RequirementConfig("SealHide", 4)),

        // One charm per elemental damage type, each resisting it.
        Charm(PetCharm.Ember, HitData.DamageType.Fire, new Color(1f, 0.45f, 0.15f), Forge, 1,
            new RequirementConfig("SurtlingCore", 2), new RequirementConfig("Bronze", 2)),
        Charm(PetCharm.Bog, HitData.DamageType.Poison, new Color(0.45f, 0.75f, 0.25f), Workbench, 2,
            new RequirementConfig("Bloodbag", 3), new RequirementConfig("Guck", 2)),
        Charm(PetCharm.Frost, HitData.DamageType.Frost, new Color(0.55f, 0.85f, 1f), Workbench, 3,
            new RequirementConfig("FreezeGland", 3), new RequirementConfig("WolfPelt", 2)),
        Charm(PetCharm.Storm, HitData.DamageType.Lightning, new Color(1f, 0.9f, 0.3f), Forge, 3,
            new RequirementConfig("Thunderstone", 1), new RequirementConfig("Silver", 4)),

        // A charm that adds to the damage the companion deals; it resists nothing.
        Charm(PetCharm.Strength, default, new Color(0.85f, 0.2f, 0.2f), Forge, 2,
            new RequirementConfig("TrollHide", 4), new RequirementConfig("Iron", 4)),

        // A charm that strengthens the bond; it resists nothing.
        Charm(PetCharm.Bond, default, new Color(0.72f, 0.5f, 1f), Workbench, 2,
            new RequirementConfig("Honey", 4), new RequirementConfig("LeatherScraps", 2)),

        // Saddlebags go in the charm slot and keep the lox saddle's icon.
        new Item("bondedcompanion_charm_saddlebags", "SaddleLox", GearSlot.Charm, PetRole.None, 0f, default, 0f, Workbench, 2, null,
            new[]
            {
                new RequirementConfig("LeatherScraps", 10), new RequirementConfig("DeerHide", 4), new RequirementConfig("BronzeNails", 10)
            }, PetCharm.Saddlebags)
    };

    // Vanilla trinkets a companion can also wear in its charm slot.
    private static readonly string[] VanillaCharms =
    {
        "TrinketBronzeHealth", "TrinketIronHealth", "TrinketBloodGoldHealth", "TrinketFlametalStaminaHealth", "TrinketSilverResist",
        "TrinketChitinSwim", "TrinketBronzeStamina", "TrinketIronStamina", "TrinketBloodGoldStamina"
    };

    /// <summary>
    /// Filled by Register, keyed by prefab name, only after an item has been added to the game.
    /// </summary>
    private static readonly Dictionary<string, Item> ByPrefab = new();
    private static List<string> _lights;          // resolved on demand: prefabs don't exist yet when our lists go up

    // The helmets that carry a light, for the trinket slot. At most this many are shown.
    private const int MaxLights = 16;
    /// <summary>
    /// Memoised IsTrinket answers per prefab name, negative ones included, so each prefab is
    /// inspected only once.
    /// </summary>
    private static readonly Dictionary<string, bool> Trinkets = new();

    private const string Workbench = "piece_workbench";   // ...and these are the names the vanilla pieces all call themselves.
    private const string Forge = "forge";
    private const string Blackforge = "blackforge";

    public const float CharmResistance = 0.4f;   // the resistance a charm gives against its damage type
    public const float StrengthBonus = 0.1f;      // what a strength charm adds to the damage the companion deals
    public const float BondBonus = 0.25f;         // what a bond charm adds to the bond

    // Whether a prefab is one of the vanilla trinkets offered for the charm slot.
    public static bool IsVanillaCharm(string prefab) => System.Array.IndexOf(VanillaCharms, prefab) >= 0;

    /// <summary>
    /// Only charm entries carry a PetCharm. Collars, barding, a null name and an unregistered name
    /// all give None.
    /// </summary>
    public static PetCharm CharmOf(string prefab) => ByPrefab.TryGetValue(prefab ?? "", out var item) ? item.Charm : PetCharm.None;

    /// <summary>
    /// Charm resistance is flat: CharmResistance at any quality. Strength, Bond and Saddlebags
    /// resist nothing, so like non-charms they come back as (default, 0).
    /// </summary>
    public static (HitData.DamageType type, float factor) CharmResistanceOf(string prefab)
    {
        return ByPrefab.TryGetValue(prefab ?? "", out var item) && item.Charm != PetCharm.None && item.Resists != default
            ? (item.Resists, CharmResistance)
            : (default, 0f);
    }

    /// <summary>
    /// For an unknown name the default Item is read, so slot gets GearSlot's default value and the
    /// method returns false. Callers must check the result before using slot.
    /// </summary>
    public static bool TrySlot(string prefab, out GearSlot slot)
    {
        var known = ByPrefab.TryGetValue(prefab ?? "", out var item);
        slot = item.Slot;
        return known;
    }

    // What barding adds to the pet's armour rating, rising per quality above the first. 0 for anything that isn't our barding.
    public const int BardingMaxQuality = 4;
    public const float ArmourPerLevel = 2f;
    private const float ResistancePerLevel = 0.1f;

    /// <summary>
    /// Tests Armour &gt; 0 rather than the slot; only barding entries are built with non-zero
    /// armour. Example: iron barding (22) at quality 3 gives 22 + 2 × 2 = 26. Quality 9 is clamped
    /// to 4, giving 28, and quality 0 is clamped to 1, giving 22.
    /// </summary>
    public static float ArmourOf(string prefab, int quality = 1)
    {
        return ByPrefab.TryGetValue(prefab ?? "", out var item) && item.Armour > 0f
            ? item.Armour + ArmourPerLevel * (Mathf.Clamp(quality, 1, BardingMaxQuality) - 1)
            : 0f;
    }

    // The resistance barding gives, rising per quality above the first. (0, 0) for anything that isn't our barding.
    public static (HitData.DamageType type, float factor) ResistanceOf(string prefab, int quality = 1)
    {
        // Example: gold barding at quality 4 gives its Blunt | Frost flags together with 0.35 +
        // 0.1 × 3 = 0.65, one factor for both flags.
        return ByPrefab.TryGetValue(prefab ?? "", out var item) && item.Slot == GearSlot.Armour && item.Resists != default
            ? (item.Resists, item.Resistance + ResistancePerLevel * (Mathf.Clamp(quality, 1, BardingMaxQuality) - 1))
            : (default, 0f);
    }

    /// <summary>
    /// Only collars are built with a role, so every other entry and every unknown name gives
    /// PetRole.None.
    /// </summary>
    public static PetRole RoleOf(string prefab) => ByPrefab.TryGetValue(prefab ?? "", out var item) ? item.Role : PetRole.None;

    /// <summary>
    /// Reads the static table, so it works before Register. The first collar with the role wins,
    /// and a role with no collar, such as None, gives an empty string. Healer's collar is named
    /// with the id guardian rather than the role.
    /// </summary>
    public static string CollarPrefab(PetRole role)
    {
        foreach (var item in Items)
            if (item.Slot == GearSlot.Collar && item.Role == role) return item.Prefab;

        return "";
    }

    /// <summary>
    /// The non-trinket lists are built fresh on each call. The trinket list is the cached list from
    /// ResolveLights itself, not a copy.
    /// </summary>
    public static List<string> Options(GearSlot slot)
    {
        if (slot == GearSlot.Trinket)
            return ResolveLights();

        var options = Items.Where(i => i.Slot == slot).Select(i => i.Prefab).ToList();

        // Vanilla trinkets are appended after the mod's own charms, and only when ObjectDB exists
        // and holds that prefab.
        if (slot == GearSlot.Charm && ObjectDB.instance != null)
            // the vanilla trinkets, where the game has them
            foreach (var prefab in VanillaCharms)
                if (ObjectDB.instance.GetItemPrefab(prefab) != null)
                    options.Add(prefab);

        return options;
    }

    // The game's helmets that carry a light, found on first asking since the prefabs aren't loaded any earlier.
    private static List<string> ResolveLights()
    {
        // Waits until ObjectDB has items. Before that nothing is cached and an empty list is
        // returned, so a later call tries again. Once built, the list is never rebuilt.
        if (_lights == null && ObjectDB.instance != null && ObjectDB.instance.m_items.Count > 0)
        {
            _lights = new List<string>();

            // Scans in ObjectDB order and stops adding after MaxLights, so only the first 16
            // qualifying helmets appear.
            foreach (var prefab in ObjectDB.instance.m_items)
                if (prefab != null && _lights.Count < MaxLights && IsTrinket(prefab.name)) _lights.Add(prefab.name);
        }

        return _lights ?? new List<string>();
    }

    public static bool IsTrinket(string prefab)
    {
        if (string.IsNullOrEmpty(prefab)) return false;

        if (!Trinkets.TryGetValue(prefab, out var trinket))
        {
            var item = PetGear.ItemPrefab(prefab);
            // A trinket here is an item prefab whose ItemDrop is a helmet and which has a Light
            // somewhere in its children, inactive ones included. A null prefab counts as not a
            // trinket.
            trinket = item != null && item.TryGetComponent(out ItemDrop drop) &&
                      drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet &&
                      item.GetComponentInChildren<Light>(true) != null;
            Trinkets[prefab] = trinket;
        }

        return trinket;
    }

    // Copied off the vanilla gear once the vanilla prefabs are available.
    public static void Register()
    {
        // Unhooks itself first, so a later raise of the event doesn't add the items a second time.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;

        foreach (var item in Items)
        {
            // Name and description are looked up by the "$item_" + prefab name key.
            string nameKey = "$item_" + item.Prefab;
            // Armour recipes are rewritten with per-level costs so that barding can be upgraded
            // through its quality levels.
            var config = new ItemConfig
            {
                Name = nameKey,
                Description = nameKey + "_description",
                CraftingStation = item.Station,
                MinStationLevel = item.Level,
                Requirements = item.Slot == GearSlot.Armour ? Upgradable(item.Requirements) : item.Requirements
            };
            var custom = new CustomItem(item.Prefab, item.CopyOf, config);

            // When the source prefab is missing the item is skipped and never entered in ByPrefab,
            // so every lookup treats it as unknown.
            if (custom.ItemDrop == null)
            {
                BondedCompanionPlugin._log.LogWarning($"Couldn't make {item.Prefab}: there's no {item.CopyOf} to copy.");
                continue;
            }

            // MakePlain caps quality at 1, so barding's higher cap has to be set after this call,
            // not before it.
            MakePlain(custom.ItemDrop.m_itemData.m_shared);

            if (item.Slot == GearSlot.Armour)
                custom.ItemDrop.m_itemData.m_shared.m_maxQuality = BardingMaxQuality;

            // Only entries with a colour are tinted, which are the collars and charms. Barding and
            // saddlebags have none and keep the copied icon. A null or empty icon array is left
            // alone.
            if (item.Colour is { } colour && custom.ItemDrop.m_itemData.m_shared.m_icons is { Length: > 0 } icons)
            {
                var shared = custom.ItemDrop.m_itemData.m_shared;
                // Only the first icon is tinted, and the array is replaced by that single sprite.
                shared.m_icons = new[] { Repaint(shared.m_icons[0], colour, item.Prefab) };
            }

            ItemManager.Instance.AddItem(custom);
            // Recorded only after the item is added, so lookups answer only for items that exist
            // in the game.
            ByPrefab[item.Prefab] = item;
        }
    }

    /// <summary>
    /// Every collar copies the same belt and needs workbench level 1. Its name uses the id when one
    /// is given, otherwise the lower-cased role.
    /// </summary>
    private static Item Collar(PetRole role, Color colour, RequirementConfig extra, string id = null) => new(
        "bondedcompanion_collar_" + (id ?? role.ToString().ToLowerInvariant()), "BeltStrength", GearSlot.Collar, role, 0f, default, 0f,
        Workbench, 1, colour, new[] { new RequirementConfig("LeatherScraps", 4), extra });

    /// <summary>
    /// A charm's resistance factor is set only when it resists a damage type. Passing default gives
    /// 0, which is how Strength and Bond resist nothing.
    /// </summary>
    private static Item Charm(PetCharm charm, HitData.DamageType resists, Color colour, string station, int level, params RequirementConfig[] requirements) =>
        new("bondedcompanion_charm_" + charm.ToString().ToLowerInvariant(), "TrinketBronzeHealth", GearSlot.Charm, PetRole.None, 0f, resists,
            resists != default ? CharmResistance : 0f, station, level, colour, requirements, charm);

    // Barding has no role and keeps its source's icon untinted.
    private static Item Barding(string tier, string copyOf, float armour, HitData.DamageType resists, float resistance, string station, int level,
                                params RequirementConfig[] requirements) => new("bondedcompanion_barding_" + tier, copyOf, GearSlot.Armour,
        PetRole.None, armour, resists, resistance, station, level, null, requirements);

    /// <summary>
    /// One table entry: what it copies, where it is crafted and at what level, and the stats the
    /// lookups read. Resists may combine several damage flags, and they all share one Resistance
    /// factor.
    /// </summary>
    private readonly struct Item
    {
        public Item(string prefab, string copyOf, GearSlot slot, PetRole role, float armour, HitData.DamageType resists, float resistance, string station,
                    int level, Color? colour, RequirementConfig[] requirements, PetCharm charm = PetCharm.None)
        {
            Prefab = prefab; CopyOf = copyOf; Slot = slot; Role = role; Armour = armour; Resists = resists; Resistance = resistance; Station = station;
            Level = level; Colour = colour; Requirements = requirements; Charm = charm;
        }

        public string Prefab { get; }
        public string CopyOf { get; }
        public GearSlot Slot { get; }
        public PetRole Role { get; }
        public float Armour { get; }
        public HitData.DamageType Resists { get; }
        public float Resistance { get; }
        public string Station { get; }
        public int Level { get; }
        /// <summary>
        /// Null keeps the copied icon untinted.
        /// </summary>
        public Color? Colour { get; }
        public RequirementConfig[] Requirements { get; }
        public PetCharm Charm { get; }
    }

    // Barding can be upgraded: each quality level costs half the recipe, at least one of each material.
    private static RequirementConfig[] Upgradable(RequirementConfig[] requirements)
    {
        var upgrade = new RequirementConfig[requirements.Length];

        for (var i = 0; i < requirements.Length; i++)
        {
            var r = requirements[i];
            // Example: iron barding's 8 Iron and 6 LeatherScraps become 8 Iron plus 4 per level
            // and 6 LeatherScraps plus 3 per level. An amount of 1 would still cost 1 per level,
            // not 0. The last argument sets the requirement's recover flag.
            upgrade[i] = new RequirementConfig(r.Item, r.Amount, Mathf.Max(1, r.Amount / 2), true);
        }

        return upgrade;
    }

    // The copies keep none of their source's stats: no armour, set bonus, status effects, movement penalty or damage modifiers,
    // one to a stack, one quality level and a weight of at most 5.
    private static void MakePlain(ItemDrop.ItemData.SharedData shared)
    {
        shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;   // not equippable by the player
        shared.m_armor = 0f;   // the pet's armour comes from ArmourOf, not from this
        shared.m_armorPerLevel = 0f;
        // Barding has its cap raised again in Register after this runs.
        shared.m_maxQuality = 1;
        shared.m_maxStackSize = 1;
        shared.m_setName = "";
        shared.m_setSize = 0;
        shared.m_setStatusEffect = null;
        shared.m_equipStatusEffect = null;
        shared.m_movementModifier = 0f;
        // A new empty list, so the copy shares no modifier list with its source.
        shared.m_damageModifiers = new List<HitData.DamageModPair>();

        // Lighter sources keep their own weight; heavier ones drop to 5.
        shared.m_weight = Mathf.Min(shared.m_weight, 5f);
    }

    // Tints the copied icon: each pixel takes the given colour at its lightness relative to the icon's average, keeping its alpha.
    // The icon is read back through a render texture since its texture isn't readable.
    private static Sprite Repaint(Sprite icon, Color colour, string name)
    {
        // Returns the icon unchanged when there is no icon or no graphics device, since nothing
        // can be rendered then.
        if (icon == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return icon;

        var rect = icon.textureRect;
        var source = icon.texture;
        // The whole texture is copied because the sprite may fill only part of it; its textureRect
        // is cut out below.
        var wholeImage = RenderTexture.GetTemporary(source.width, source.height);
        Graphics.Blit(source, wholeImage);

        var previous = RenderTexture.active;
        // ReadPixels reads from the active render texture, so this one is made active for the read
        // and the previous one is restored straight afterwards.
        RenderTexture.active = wholeImage;
        var image = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false);

        image.ReadPixels(rect, 0, 0);
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(wholeImage);

        // average lightness of the visible pixels
        var pixels = image.GetPixels();
        float brightness = 0f;
        int count = 0;

        // Pixels with alpha at or below 0.1 are left out so that a transparent border doesn't drag
        // the average down.
        foreach (var pixel in pixels)
            if (pixel.a > 0.1f)
            {
                brightness += pixel.grayscale;
                count++;
            }

        // The mean is floored at 0.05 so a very dark icon isn't amplified without bound. An icon
        // with no visible pixels uses 1, which leaves lightness as it is.
        float mean = count > 0 ? Mathf.Max(brightness / count, 0.05f) : 1f;

        for (int i = 0; i < pixels.Length; i++)
        {
            // Example with the hunter colour (0.85, 0.28, 0.2): a pixel of grayscale 0.6 in an
            // icon averaging 0.4 gets lit 1.5 and becomes (1, 0.42, 0.3) after clamping. A pixel
            // at exactly the average gets exactly the colour.
            float lit = pixels[i].grayscale / mean;
            pixels[i] = new Color(Mathf.Clamp01(lit * colour.r), Mathf.Clamp01(lit * colour.g), Mathf.Clamp01(lit * colour.b), pixels[i].a);
        }

        image.SetPixels(pixels);
        image.Apply();

        // The sprite covers the whole new texture, pivots at its centre and keeps the icon's
        // pixels per unit, so it draws at the same size as the original.
        var sprite = Sprite.Create(image, new Rect(0f, 0f, image.width, image.height), new Vector2(0.5f, 0.5f), icon.pixelsPerUnit);
        sprite.name = name;
        return sprite;
    }
}
