/* Stand-in game content: the item prefabs the mod names by string (gear it copies, recipe materials, trinkets,
   a helmet with a light, the foods in its diet tables, the hammer), made in code as plain GameObjects with a
   ZNetView, an ItemDrop filled with plain values and a collider on the "item" layer. They hang under an inactive
   holder, so they are templates: Instantiate gives a live copy. GameHost.AddItemPrefabs hands them (and the
   pieces of PiecePrefabs) to the host, which registers them with ZNetScene and ObjectDB. */
using System.Collections.Generic;
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;

public static partial class GameHost
{
    static partial void AddItemPrefabs(List<GameObject> prefabs)
    {
        prefabs.AddRange(global::ItemPrefabs.All());
        prefabs.AddRange(PiecePrefabs.All());
    }
}

/// <summary>The item prefabs, built once per boot (the engine's reset destroys them).</summary>
public static class ItemPrefabs
{
    private static List<GameObject> s_items;
    private static GameObject s_holder;
    private static Texture2D s_iconTexture;

    /// <summary>The status effects the items carry (trinket bursts, the belt's effect), for ObjectDB.</summary>
    public static readonly List<StatusEffect> StatusEffects = new List<StatusEffect>();

    static ItemPrefabs()
    {
        EngineLoop.OnReset += () =>
        {
            s_items = null;
            s_holder = null;
            s_iconTexture = null;
            StatusEffects.Clear();
        };
    }

    /// <summary>The inactive object every prefab made in code hangs under.</summary>
    public static Transform Holder
    {
        get
        {
            if (s_holder == null)
            {
                s_holder = new GameObject("THINGS_Prefabs");
                s_holder.SetActive(false);
            }
            return s_holder.transform;
        }
    }

    /// <summary>Every item prefab, made on the first call after a reset.</summary>
    public static List<GameObject> All()
    {
        if (s_items == null) Build();
        return s_items;
    }

    /// <summary>The item prefab of that name, or null.</summary>
    public static GameObject Get(string name)
    {
        foreach (GameObject prefab in All())
            if (prefab.name == name) return prefab;
        return null;
    }

    /// <summary>A new item prefab: a template GameObject with ZNetView, ItemDrop and a small box collider on the
    /// "item" layer, named prefab, with the item's name token "$item_" + the lower-case prefab name.</summary>
    public static ItemDrop Make(string prefab, Type type, int maxStack = 1, float weight = 1f, int maxQuality = 1)
    {
        GameObject go = new GameObject(prefab);
        go.transform.SetParent(Holder, false);
        go.layer = LayerMask.NameToLayer("item");
        go.AddComponent<ZNetView>();
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(0.4f, 0.2f, 0.4f);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        string token = "$item_" + prefab.ToLowerInvariant();
        shared.m_name = token;
        shared.m_description = token + "_description";
        shared.m_itemType = type;
        shared.m_maxStackSize = maxStack;
        shared.m_weight = weight;
        shared.m_maxQuality = maxQuality;
        shared.m_icons = new[] { Icon(prefab) };
        drop.m_itemData.m_dropPrefab = go;
        AddWord(token, prefab);
        AddWord(token + "_description", prefab);
        return drop;
    }

    /// <summary>Gives the $token an English word made from the name: "CookedDeerMeat" or "cooked_deer_meat" reads
    /// "Cooked deer meat".</summary>
    public static void AddWord(string token, string name)
    {
        if (Localization.instance == null) return;
        System.Text.StringBuilder words = new System.Text.StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            char ch = name[i];
            if (ch == '_') { words.Append(' '); continue; }
            if (char.IsUpper(ch) && i > 0 && name[i - 1] != '_' && !char.IsUpper(name[i - 1])) words.Append(' ');
            words.Append(words.Length == 0 ? char.ToUpperInvariant(ch) : char.ToLowerInvariant(ch));
        }
        Localization.instance.AddWord(token.TrimStart('$'), words.ToString());
    }

    /// <summary>A plain sprite named after the item (all icons share one blank texture).</summary>
    public static Sprite Icon(string name)
    {
        if (s_iconTexture == null) s_iconTexture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "THINGS_icon" };
        Sprite sprite = Sprite.Create(s_iconTexture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        return sprite;
    }

    private static void Build()
    {
        s_items = new List<GameObject>();
        StatusEffects.Clear();

        // The game's own words for what items, containers and pickables show.
        if (Localization.instance != null)
            foreach ((string key, string word) in new[]
                     {
                         ("inventory_pickup", "Pick up"), ("piece_container_open", "Open"), ("piece_container_empty", "Empty"),
                         ("msg_cantopen", "You can't open this"), ("hud_itemstucktar", "Stuck in tar"), ("item_weight", "Weight"),
                         ("item_quality", "Quality"), ("item_durability", "Durability"), ("item_food_health", "Health"),
                         ("item_food_stamina", "Stamina"), ("item_food_duration", "Duration"), ("item_food_regen", "Healing"),
                         ("item_armor", "Armor"), ("item_movement_modifier", "Movement"), ("item_fulladrenaline", "Adrenaline")
                     })
                Localization.instance.AddWord(key, word);

        // Materials: recipe ingredients of the mod's beds and gear.
        foreach (string name in new[]
                 {
                     "Wood", "FineWood", "Blackwood", "Frostwood", "Feathers", "LeatherScraps", "DeerHide", "BoneFragments", "Bronze",
                     "Iron", "Silver", "BlackMetal", "LinenThread", "JuteRed", "NornThread", "Carapace", "ScaleHide", "FlametalNew",
                     "AskHide", "Gold", "SealHide", "SurtlingCore", "Bloodbag", "Guck", "FreezeGland", "WolfPelt", "Thunderstone",
                     "TrollHide", "BronzeNails", "Dandelion", "Stone"
                 })
            Add(Make(name, Type.Material, 50, name.EndsWith("Nails") ? 0.5f : 1f));

        // Foods of the diet tables (and honey, for a charm): (prefab, health, stamina, minutes); raw materials have no food value.
        foreach ((string name, float health, float stamina, float minutes) in new[]
                 {
                     ("Raspberry", 7f, 20f, 10f), ("Blueberries", 8f, 25f, 10f), ("Mushroom", 15f, 15f, 15f), ("Carrot", 10f, 32f, 15f),
                     ("Turnip", 0f, 0f, 0f), ("MushroomYellow", 10f, 30f, 10f), ("Onion", 13f, 40f, 15f), ("CarrotSoup", 15f, 45f, 25f),
                     ("TurnipStew", 18f, 55f, 25f), ("QueensJam", 14f, 40f, 30f), ("NeckTail", 0f, 0f, 0f), ("RawMeat", 0f, 0f, 0f),
                     ("DeerMeat", 0f, 0f, 0f), ("FishRaw", 0f, 0f, 0f), ("LoxMeat", 0f, 0f, 0f), ("ChickenMeat", 0f, 0f, 0f),
                     ("MooseMeat", 0f, 0f, 0f), ("CookedMeat", 30f, 10f, 20f), ("CookedDeerMeat", 35f, 12f, 20f),
                     ("NeckTailGrilled", 25f, 8f, 20f), ("FishCooked", 45f, 15f, 20f), ("Sausages", 55f, 18f, 25f),
                     ("CookedLoxMeat", 50f, 16f, 30f), ("CookedChickenMeat", 60f, 20f, 25f), ("CookedAsksvinMeat", 70f, 24f, 30f),
                     ("CookedBoneMawSerpentMeat", 70f, 24f, 30f), ("CookedMooseMeat", 75f, 25f, 30f), ("Barley", 0f, 0f, 0f),
                     ("Flax", 0f, 0f, 0f), ("Cloudberry", 13f, 40f, 15f), ("Bread", 23f, 70f, 25f), ("Salad", 26f, 80f, 25f),
                     ("Fiddleheadfern", 30f, 30f, 15f), ("Vineberry", 30f, 30f, 15f), ("MushroomSmokePuff", 15f, 15f, 15f),
                     ("MarinatedGreens", 60f, 60f, 30f), ("SizzlingBerryBroth", 80f, 26f, 30f), ("SparklingShroomshake", 26f, 80f, 30f),
                     ("Lingonberry", 25f, 25f, 15f), ("Oat", 0f, 0f, 0f), ("Kale", 30f, 30f, 15f), ("Poteitr", 30f, 30f, 15f),
                     ("OatmealLingonberryJam", 70f, 70f, 30f), ("Lingondricka", 40f, 40f, 20f),
                     ("Honey", 8f, 35f, 15f)
                 })
        {
            if (Get(name) != null) continue;
            ItemDrop food = Make(name, health > 0f ? Type.Consumable : Type.Material, health > 0f ? 10 : 20, health > 0f ? 1f : 0.5f);
            food.m_itemData.m_shared.m_food = health;
            food.m_itemData.m_shared.m_foodStamina = stamina;
            food.m_itemData.m_shared.m_foodBurnTime = minutes * 60f;
            food.m_itemData.m_shared.m_foodRegen = health > 0f ? Mathf.Max(1f, Mathf.Round(health / 10f)) : 0f;
            Add(food);
        }

        // Chest armour the barding copies: (prefab, armour, weight, movement).
        foreach ((string name, float armour, float weight, float movement) in new[]
                 {
                     ("ArmorLeatherChest", 2f, 5f, 0f), ("ArmorBronzeChest", 8f, 15f, -0.05f), ("ArmorIronChest", 14f, 15f, -0.05f),
                     ("ArmorWolfChest", 20f, 10f, 0f), ("ArmorPaddedCuirass", 26f, 10f, 0f), ("ArmorCarapaceChest", 32f, 10f, 0f),
                     ("ArmorFlametalChest", 38f, 15f, -0.05f), ("ArmorDeepNorthHeavyChest", 44f, 15f, -0.05f)
                 })
        {
            ItemDrop chest = Make(name, Type.Chest, 1, weight, 4);
            ItemDrop.ItemData.SharedData shared = chest.m_itemData.m_shared;
            shared.m_armor = armour;
            shared.m_armorPerLevel = 2f;
            shared.m_movementModifier = movement;
            shared.m_useDurability = true;
            shared.m_maxDurability = 1000f;
            shared.m_durabilityPerLevel = 200f;
            chest.m_itemData.m_durability = chest.m_itemData.GetMaxDurability();
            Add(chest);
        }

        // The belt the collars copy, with its equip effect.
        ItemDrop belt = Make("BeltStrength", Type.Utility, 1, 1f);
        belt.m_itemData.m_shared.m_equipStatusEffect = Effect("BeltStrength", "$se_megingjord_name", 0f);
        Add(belt);

        // The saddles that make tames rideable (the lox saddle is also the one the saddlebags copy).
        foreach (string name in new[] { "SaddleLox", "SaddleAsksvin", "SaddleMoose" }) Add(Make(name, Type.Misc, 1, 10f));

        // The creatures' trophies, which their drop tables name.
        foreach (string name in new[] { "TrophyBoar", "TrophyWolf", "TrophyLox", "TrophyAsksvin", "TrophyMoose" })
            Add(Make(name, Type.Trophy, 20, 2f));

        // Trinkets: each bursts with its own status effect when its adrenaline is full. (prefab, adrenaline, stamina)
        foreach ((string name, float adrenaline, float stamina) in new[]
                 {
                     ("TrinketBronzeHealth", 30f, 0f), ("TrinketIronHealth", 40f, 0f), ("TrinketBloodGoldHealth", 50f, 0f),
                     ("TrinketFlametalStaminaHealth", 60f, 50f), ("TrinketSilverResist", 40f, 0f), ("TrinketChitinSwim", 40f, 0f),
                     ("TrinketBronzeStamina", 30f, 30f), ("TrinketIronStamina", 40f, 40f), ("TrinketBloodGoldStamina", 50f, 50f)
                 })
        {
            ItemDrop trinket = Make(name, Type.Trinket, 1, 0.5f, 3);
            trinket.m_itemData.m_shared.m_maxAdrenaline = adrenaline;
            trinket.m_itemData.m_shared.m_fullAdrenalineSE = Effect("SE_" + name, "$se_" + name.ToLowerInvariant(), stamina);
            Add(trinket);
        }

        // A helmet that carries a light (the dvergr circlet), and one that doesn't.
        ItemDrop circlet = Make("HelmetDverger", Type.Helmet, 1, 1f);
        circlet.m_itemData.m_shared.m_armor = 2f;
        GameObject light = new GameObject("Light");
        light.transform.SetParent(circlet.transform, false);
        light.AddComponent<Light>();
        Add(circlet);
        ItemDrop leather = Make("HelmetLeather", Type.Helmet, 1, 1f, 4);
        leather.m_itemData.m_shared.m_armor = 2f;
        Add(leather);

        // The hammer, whose piece table lists what can be built.
        ItemDrop hammer = Make("Hammer", Type.Tool, 1, 2f, 3);
        GameObject table = new GameObject("_HammerPieceTable");
        table.transform.SetParent(Holder, false);
        hammer.m_itemData.m_shared.m_buildPieces = table.AddComponent<PieceTable>();
        Add(hammer);
    }

    private static void Add(ItemDrop drop) => s_items.Add(drop.gameObject);

    /// <summary>A plain status effect for an item (name, token, stamina it gives at once).</summary>
    private static StatusEffect Effect(string name, string token, float staminaUpFront)
    {
        SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
        effect.name = name;
        effect.m_name = token;
        effect.m_staminaUpFront = staminaUpFront;
        AddWord(token, name.StartsWith("SE_") ? name.Substring(3) : name == "BeltStrength" ? "Megingjord" : name);
        StatusEffects.Add(effect);
        return effect;
    }
}
