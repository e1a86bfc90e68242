/* Stand-in game content: the piece prefabs the mod names by string (the rugs its beds copy, the crafting stations
   of its recipes) and a few the mod's jobs work with (a wooden chest, a cooking station, a campfire that burns, a
   roof tile, berry bushes and other pickables), made in code as plain GameObjects (ZNetView, Piece, WearNTear or
   Pickable, a box collider) under the same inactive holder as the items; crafting stations and the campfire also
   carry a player-base EffectArea. Built after the items, whose prefabs the costs and pickables point at. */
using System.Collections.Generic;
using UnityEngine;

/// <summary>The piece and pickable prefabs, built once per boot.</summary>
public static class PiecePrefabs
{
    private static List<GameObject> s_pieces;

    static PiecePrefabs() { EngineLoop.OnReset += () => s_pieces = null; }

    /// <summary>Every piece and pickable prefab, made on the first call after a reset.</summary>
    public static List<GameObject> All()
    {
        if (s_pieces == null) Build();
        return s_pieces;
    }

    /// <summary>A new piece prefab: ZNetView, Piece (name token "$piece_" + lower-case name without a "piece_"
    /// start), WearNTear and a box collider of the given size on the "piece" layer, resting on the ground.</summary>
    public static Piece Make(string prefab, Piece.PieceCategory category, Vector3 size, params (string item, int amount)[] cost)
    {
        GameObject go = new GameObject(prefab);
        go.transform.SetParent(ItemPrefabs.Holder, false);
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<ZNetView>();
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y / 2f, 0f);
        Piece piece = go.AddComponent<Piece>();
        string bare = prefab.StartsWith("piece_") ? prefab.Substring(6) : prefab;
        string token = "$piece_" + bare.ToLowerInvariant();
        ItemPrefabs.AddWord(token, bare);
        ItemPrefabs.AddWord(token + "_description", bare);
        piece.m_name = token;
        piece.m_description = token + "_description";
        piece.m_category = category;
        piece.m_icon = ItemPrefabs.Icon(prefab);
        List<Piece.Requirement> resources = new List<Piece.Requirement>();
        foreach ((string item, int amount) in cost)
        {
            GameObject material = ItemPrefabs.Get(item);
            if (material != null) resources.Add(new Piece.Requirement { m_resItem = material.GetComponent<ItemDrop>(), m_amount = amount });
        }
        piece.m_resources = resources.ToArray();
        go.AddComponent<WearNTear>();
        return piece;
    }

    private static void Build()
    {
        s_pieces = new List<GameObject>();
        GameObject tableObject = ItemPrefabs.Get("Hammer");
        PieceTable table = tableObject != null ? tableObject.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;

        // Crafting stations named by the mod's recipes.
        CraftingStation workbench = Station("piece_workbench", new Vector3(2f, 1f, 1f), ("Wood", 10));
        Station("forge", new Vector3(2f, 1.5f, 1.5f), ("Stone", 4), ("Wood", 4));
        Station("blackforge", new Vector3(2f, 2f, 1.5f), ("BlackMetal", 10));

        // The rugs the beds copy: flat furniture that comforts.
        Rug("rug_straw", new Vector3(2f, 0.05f, 3f), ("Wood", 1), ("Dandelion", 4));
        Rug("jute_carpet", new Vector3(3f, 0.05f, 4f), ("JuteRed", 4));
        Rug("jute_carpet_blue", new Vector3(3f, 0.05f, 4f), ("JuteRed", 4));

        // A wooden chest, for the hauler's loot.
        Piece chest = Make("piece_chest_wood", Piece.PieceCategory.Furniture, new Vector3(1.2f, 0.8f, 0.8f), ("Wood", 10));
        chest.m_craftingStation = workbench;
        Container container = chest.gameObject.AddComponent<Container>();
        container.m_name = chest.m_name;
        container.m_width = 5;
        container.m_height = 2;
        Add(chest);

        // A cooking station, which tells where the cooked meats come from.
        Piece cooking = Make("piece_cookingstation", Piece.PieceCategory.Food, new Vector3(1.5f, 1f, 0.5f), ("Wood", 2));
        CookingStation cook = cooking.gameObject.AddComponent<CookingStation>();
        cook.m_name = cooking.m_name;
        foreach ((string from, string to) in new[]
                 {
                     ("RawMeat", "CookedMeat"), ("DeerMeat", "CookedDeerMeat"), ("NeckTail", "NeckTailGrilled"), ("FishRaw", "FishCooked"),
                     ("LoxMeat", "CookedLoxMeat"), ("ChickenMeat", "CookedChickenMeat"), ("MooseMeat", "CookedMooseMeat")
                 })
        {
            GameObject input = ItemPrefabs.Get(from), output = ItemPrefabs.Get(to);
            if (input != null && output != null)
                cook.m_conversion.Add(new CookingStation.ItemConversion { m_from = input.GetComponent<ItemDrop>(), m_to = output.GetComponent<ItemDrop>() });
        }
        Add(cooking);

        // A campfire: warms, makes a base, and burns what stands in its flames.
        Piece fire = Make("fire_pit", Piece.PieceCategory.Misc, new Vector3(1.2f, 0.3f, 1.2f), ("Stone", 5), ("Wood", 2));
        fire.m_comfort = 1;
        fire.m_comfortGroup = Piece.ComfortGroup.Fire;
        EffectArea warmth = fire.gameObject.AddComponent<EffectArea>();
        warmth.m_type = EffectArea.Type.Heat | EffectArea.Type.Fire | EffectArea.Type.PlayerBase;
        warmth.m_radius = 5f;
        Aoe flames = fire.gameObject.AddComponent<Aoe>();
        flames.m_damage.m_fire = 5f;
        flames.m_radius = 0.8f;
        flames.m_hitInterval = 1f;
        Add(fire);

        // A flat roof tile, for something to stand under.
        Piece roof = Make("wood_roof", Piece.PieceCategory.BuildingWorkbench, new Vector3(2f, 0.1f, 2f), ("Wood", 2));
        roof.m_craftingStation = workbench;
        Add(roof);

        // Pickables: (prefab, item, amount, respawn minutes).
        foreach ((string name, string item, int amount, float respawn) in new[]
                 {
                     ("RaspberryBush", "Raspberry", 1, 300f), ("BlueberryBush", "Blueberries", 1, 300f), ("CloudberryBush", "Cloudberry", 1, 300f),
                     ("Pickable_Mushroom", "Mushroom", 1, 240f), ("Pickable_Dandelion", "Dandelion", 1, 240f), ("Pickable_Barley_Wild", "Barley", 2, 240f),
                     ("Pickable_Flax_Wild", "Flax", 2, 240f)
                 })
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(ItemPrefabs.Holder, false);
            go.layer = LayerMask.NameToLayer("piece_nonsolid");
            go.AddComponent<ZNetView>();
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(0.8f, 0.8f, 0.8f);
            box.center = new Vector3(0f, 0.4f, 0f);
            Pickable pickable = go.AddComponent<Pickable>();
            pickable.m_itemPrefab = ItemPrefabs.Get(item);
            pickable.m_amount = amount;
            pickable.m_respawnTimeMinutes = respawn;
            s_pieces.Add(go);
        }

        void Add(Piece piece)
        {
            s_pieces.Add(piece.gameObject);
            if (table != null) table.m_pieces.Add(piece.gameObject);
        }

        // A station is named like its piece, and makes the ground around it a player base.
        CraftingStation Station(string prefab, Vector3 size, params (string, int)[] cost)
        {
            Piece piece = Make(prefab, Piece.PieceCategory.Crafting, size, cost);
            CraftingStation station = piece.gameObject.AddComponent<CraftingStation>();
            station.m_name = piece.m_name;
            station.m_icon = piece.m_icon;
            EffectArea area = piece.gameObject.AddComponent<EffectArea>();
            area.m_type = EffectArea.Type.PlayerBase;
            area.m_radius = 20f;
            Add(piece);
            return station;
        }

        void Rug(string prefab, Vector3 size, params (string, int)[] cost)
        {
            Piece piece = Make(prefab, Piece.PieceCategory.Furniture, size, cost);
            piece.m_comfort = 1;
            piece.m_comfortGroup = Piece.ComfortGroup.Carpet;
            piece.m_craftingStation = workbench;
            Add(piece);
        }
    }
}
