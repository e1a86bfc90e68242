/* Stand-in game content: the creatures the mod names by string (Boar, Wolf, Lox, Asksvin, Moose) and their young
   (Boar_piggy, Wolf_cub, Lox_Calf, Asksvin_hatchling, the AsksvinEgg), made in code as plain template prefabs under an
   inactive holder: a GameObject with ZNetView, a kinematic Rigidbody, a CapsuleCollider on the "character" layer, a
   SkinnedMeshRenderer the capsule's size, ZSyncAnimation, Humanoid (its attacks are item prefabs in m_defaultItems),
   MonsterAI (its consume list from the item prefabs), Tameable, Procreation (breeding kinds), CharacterDrop, a ragdoll death effect and, for mounts, an
   inactive "Saddle" child with a Sadle and its attach point. The young
   have MonsterAI and Growup but no Tameable, Procreation or saddle. The numbers are plain values of each creature's kind. */
using System.Collections.Generic;
using UnityEngine;

public static partial class GameHost
{
    static partial void AddCreaturePrefabs(List<GameObject> prefabs) => prefabs.AddRange(global::CreaturePrefabs.All());
}

/// <summary>The creature prefabs, built once per boot (the engine's reset destroys them).</summary>
public static class CreaturePrefabs
{
    private static List<GameObject> s_prefabs;
    private static GameObject s_holder;
    private static readonly Dictionary<string, GameObject> s_weapons = new Dictionary<string, GameObject>();

    static CreaturePrefabs()
    {
        EngineLoop.OnReset += () => { s_prefabs = null; s_holder = null; s_weapons.Clear(); };
    }

    private static Transform Holder
    {
        get
        {
            if (s_holder == null)
            {
                s_holder = new GameObject("BEINGS_Prefabs");
                s_holder.SetActive(false);
            }
            return s_holder.transform;
        }
    }

    /// <summary>Every creature prefab (and the egg and the creatures' attack items), made on the first call after a reset.</summary>
    public static List<GameObject> All()
    {
        if (s_prefabs == null) Build();
        return s_prefabs;
    }

    public static GameObject Get(string name)
    {
        foreach (GameObject prefab in All())
            if (prefab.name == name) return prefab;
        return null;
    }

    /// <summary>One kind: (prefab, faction, health, walk, jog, run speed, radius, height, attacks (name, damage, range, interval),
    /// foods, drops, taming seconds, fed seconds, saddle item or null).</summary>
    private sealed class Kind
    {
        public string Name;
        public Character.Faction Faction = Character.Faction.AnimalsVeg;
        public float Health, Walk, Jog, Run, Radius, Height, TamingTime = 1800f, FedDuration = 600f;
        public (string name, HitData.DamageTypes damage, float range, float interval)[] Attacks;
        public string[] Foods = new string[0];
        public string[] Drops = new string[0];
        public string Saddle;
        public bool FleeIfNotAlerted;
    }

    private static HitData.DamageTypes Blunt(float v) => new HitData.DamageTypes { m_blunt = v };
    private static HitData.DamageTypes Slash(float v) => new HitData.DamageTypes { m_slash = v };
    private static HitData.DamageTypes Pierce(float v) => new HitData.DamageTypes { m_pierce = v };

    /// <summary>The English words of the game's tokens that the creature stand-ins show.</summary>
    private static readonly Dictionary<string, string> Words = new Dictionary<string, string>
    {
        ["enemy_boar"] = "Boar", ["enemy_wolf"] = "Wolf", ["enemy_lox"] = "Lox", ["enemy_asksvin"] = "Asksvin", ["enemy_moose"] = "Moose",
        ["enemy_boar_piggy"] = "Piggy", ["enemy_wolf_cub"] = "Wolf cub", ["enemy_lox_calf"] = "Lox calf",
        ["enemy_asksvin_hatchling"] = "Asksvin hatchling", ["item_asksvinegg"] = "Asksvin egg",
        ["hud_tame"] = "Tame", ["hud_wild"] = "Wild", ["hud_tameness"] = "Tameness", ["hud_tamehungry"] = "Hungry",
        ["hud_tamehappy"] = "Happy", ["hud_tamefrightened"] = "Frightened", ["hud_tameinprogress"] = "Taming",
        ["hud_tamedone"] = "is now tame", ["hud_tamelove"] = "loves you", ["hud_pet"] = "Pet", ["hud_rename"] = "Rename",
        ["hud_saddle"] = "Saddle", ["hud_ride"] = "Ride", ["hud_saddle_ready"] = "is ready to be ridden",
        ["hud_saddle_already"] = "already has a saddle", ["msg_inuse"] = "In use", ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Left Shift",
    };

    private static void Build()
    {
        s_prefabs = new List<GameObject>();
        s_weapons.Clear();
        foreach (var word in Words) Localization.instance.AddWord(word.Key, word.Value);
        var kinds = new[]
        {
            new Kind { Name = "Boar", Health = 10f, Walk = 2f, Jog = 4f, Run = 6f, Radius = 0.4f, Height = 0.9f, TamingTime = 1800f, FedDuration = 600f,
                Attacks = new[] { ("boar_base_attack", Slash(10f), 1.5f, 2f) },
                Foods = new[] { "Raspberry", "Blueberries", "Mushroom", "Carrot", "Turnip", "MushroomYellow", "Onion" },
                Drops = new[] { "RawMeat", "LeatherScraps", "TrophyBoar" } },
            new Kind { Name = "Wolf", Faction = Character.Faction.MountainMonsters, Health = 80f, Walk = 2f, Jog = 7f, Run = 10f, Radius = 0.5f, Height = 1.2f,
                TamingTime = 1800f, FedDuration = 600f,
                Attacks = new[] { ("Wolf_Attack1", Slash(20f), 2f, 2f), ("Wolf_Attack2", Slash(25f), 2.2f, 3f) },
                Foods = new[] { "RawMeat", "DeerMeat", "NeckTail", "FishRaw", "LoxMeat", "ChickenMeat", "MooseMeat" },
                Drops = new[] { "WolfPelt", "WolfMeat", "TrophyWolf" } },
            new Kind { Name = "Lox", Faction = Character.Faction.PlainsMonsters, Health = 1000f, Walk = 2f, Jog = 4f, Run = 7f, Radius = 1.6f, Height = 3.5f,
                TamingTime = 3000f, FedDuration = 600f, FleeIfNotAlerted = true,
                Attacks = new[] { ("lox_bite", Blunt(70f), 3f, 2f), ("lox_stomp", new HitData.DamageTypes { m_blunt = 120f, m_chop = 100f, m_pickaxe = 100f }, 3.5f, 4f) },
                Foods = new[] { "Barley", "Flax", "Cloudberry" },
                Drops = new[] { "LoxMeat", "LoxPelt", "TrophyLox" }, Saddle = "SaddleLox" },
            new Kind { Name = "Asksvin", Faction = Character.Faction.Demon, Health = 850f, Walk = 2f, Jog = 6f, Run = 10f, Radius = 0.8f, Height = 2f,
                TamingTime = 1800f, FedDuration = 600f,
                Attacks = new[] { ("Asksvin_Bite", Pierce(80f), 2.5f, 2f), ("Asksvin_Headbutt", Blunt(90f), 2.5f, 3f), ("Asksvin_Pounce", Pierce(100f), 5f, 5f) },
                Foods = new[] { "Fiddleheadfern", "Vineberry", "MushroomSmokePuff" },
                Drops = new[] { "AsksvinMeat", "AskHide", "TrophyAsksvin" }, Saddle = "SaddleAsksvin" },
            new Kind { Name = "Moose", Faction = Character.Faction.AnimalsVeg, Health = 1000f, Walk = 2f, Jog = 5f, Run = 9f, Radius = 1.2f, Height = 3f,
                TamingTime = 2400f, FedDuration = 600f, FleeIfNotAlerted = true,
                Attacks = new[] { ("moose_hooves", Blunt(90f), 2.5f, 2f), ("moose_horns_sweep", Slash(100f), 3f, 3f), ("moose_horns", Pierce(120f), 3.5f, 4f) },
                Foods = new[] { "Lingonberry", "Oat", "Kale" },
                Drops = new[] { "MooseMeat", "TrophyMoose" }, Saddle = "SaddleMoose" },
        };

        foreach (Kind kind in kinds)
        {
            GameObject adult = Make(kind, kind.Name, "$enemy_" + kind.Name.ToLowerInvariant(), 1f);
            s_prefabs.Add(adult);
        }

        // Young ones grow up into their kind; the asksvin lays an egg that hatches into a hatchling.
        AddYoung("Boar_piggy", kinds[0], 0.5f);
        AddYoung("Wolf_cub", kinds[1], 0.5f);
        AddYoung("Lox_Calf", kinds[2], 0.4f);
        GameObject hatchling = AddYoung("Asksvin_hatchling", kinds[3], 0.4f);
        GameObject egg = MakeEgg("AsksvinEgg", hatchling);

        Get("Boar").GetComponent<Procreation>().m_offspring = Get("Boar_piggy");
        Get("Wolf").GetComponent<Procreation>().m_offspring = Get("Wolf_cub");
        Get("Lox").GetComponent<Procreation>().m_offspring = Get("Lox_Calf");
        Get("Asksvin").GetComponent<Procreation>().m_offspring = egg;
        Object.DestroyImmediate(Get("Moose").GetComponent<Procreation>());
    }

    private static GameObject AddYoung(string name, Kind kind, float scale)
    {
        GameObject grown = Get(kind.Name);
        GameObject young = Make(kind, name, "$enemy_" + name.ToLowerInvariant(), scale);
        Object.DestroyImmediate(young.GetComponent<Procreation>());
        // The young have no Tameable (nor saddle): they are tame or not as they were born, and grow up.
        Transform saddle = young.transform.Find("Saddle");
        if (saddle != null) Object.DestroyImmediate(saddle.gameObject);
        Object.DestroyImmediate(young.GetComponent<Tameable>());
        Growup growup = young.AddComponent<Growup>();
        growup.m_growTime = 3000f;
        growup.m_grownPrefab = grown;
        s_prefabs.Add(young);
        return young;
    }

    private static GameObject MakeEgg(string name, GameObject hatchling)
    {
        ItemDrop drop = ItemPrefabs.Make(name, ItemDrop.ItemData.ItemType.Misc, 20, 1f);
        drop.transform.SetParent(Holder, false);
        EggGrow egg = drop.gameObject.AddComponent<EggGrow>();
        egg.m_growTime = 1800f;
        egg.m_grownPrefab = hatchling;
        egg.m_tamed = true;
        s_prefabs.Add(drop.gameObject);
        return drop.gameObject;
    }

    private static GameObject Make(Kind kind, string name, string token, float scale)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Holder, false);
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = kind.Radius * scale;
        capsule.height = kind.Height * scale;
        capsule.center = new Vector3(0f, kind.Height * scale / 2f, 0f);
        // The body's mesh, the size of its capsule.
        go.AddComponent<SkinnedMeshRenderer>().localBounds = new Bounds(capsule.center, new Vector3(capsule.radius * 2f, capsule.height, capsule.radius * 2f));
        go.AddComponent<ZSyncAnimation>();

        Humanoid character = go.AddComponent<Humanoid>();
        character.m_name = token;
        character.m_faction = kind.Faction;
        character.m_health = kind.Health * scale;
        character.m_walkSpeed = kind.Walk;
        character.m_speed = kind.Jog;
        character.m_runSpeed = kind.Run;
        character.m_swimDepth = kind.Height * scale * 0.8f;
        var attacks = new List<GameObject>();
        foreach (var attack in kind.Attacks)
        {
            GameObject weapon = Weapon(attack.name, attack.damage, attack.range, attack.interval);
            if (weapon != null) attacks.Add(weapon);
        }
        character.m_defaultItems = attacks.ToArray();
        character.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Ragdoll(name) } };

        MonsterAI ai = go.AddComponent<MonsterAI>();
        ai.m_viewRange = 30f;
        ai.m_hearRange = 10f;
        ai.m_alertRange = 10f;
        ai.m_fleeIfNotAlerted = kind.FleeIfNotAlerted;
        ai.m_minAttackInterval = 1f;
        ai.m_consumeItems = new List<ItemDrop>();
        foreach (string food in kind.Foods)
        {
            GameObject item = ItemPrefabs.Get(food);
            if (item != null && item.TryGetComponent(out ItemDrop drop)) ai.m_consumeItems.Add(drop);
        }

        Tameable tameable = go.AddComponent<Tameable>();
        tameable.m_tamingTime = kind.TamingTime;
        tameable.m_fedDuration = kind.FedDuration;
        tameable.m_commandable = true;
        if (kind.Saddle != null)
        {
            var saddle = new GameObject("Saddle");
            saddle.transform.SetParent(go.transform, false);
            saddle.SetActive(false);
            var attach = new GameObject("attach");
            attach.transform.SetParent(saddle.transform, false);
            attach.transform.localPosition = new Vector3(0f, kind.Height * scale, 0f);
            Sadle sadle = saddle.AddComponent<Sadle>();
            sadle.m_attachPoint = attach.transform;
            tameable.m_saddle = sadle;
            GameObject saddleItem = ItemPrefabs.Get(kind.Saddle);
            tameable.m_saddleItem = saddleItem != null ? saddleItem.GetComponent<ItemDrop>() : null;
        }

        Procreation procreation = go.AddComponent<Procreation>();
        procreation.m_pregnancyDuration = 60f;

        CharacterDrop drops = go.AddComponent<CharacterDrop>();
        foreach (string loot in kind.Drops)
        {
            GameObject item = ItemPrefabs.Get(loot);
            if (item != null) drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = item, m_amountMin = 1, m_amountMax = 2 });
        }
        return go;
    }

    /// <summary>A creature's attack: an item prefab (one-handed weapon) with its damage and AI reach.</summary>
    private static GameObject Weapon(string name, HitData.DamageTypes damage, float range, float interval)
    {
        if (s_weapons.TryGetValue(name, out GameObject made) && made != null) return made;
        GameObject existing = ItemPrefabs.Get(name);
        if (existing != null) return existing;
        ItemDrop drop = ItemPrefabs.Make(name, ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 0f);
        drop.transform.SetParent(Holder, false);
        var shared = drop.m_itemData.m_shared;
        shared.m_damages = damage;
        shared.m_aiAttackRange = range;
        shared.m_aiAttackInterval = interval;
        shared.m_aiAttackMaxAngle = 30f;
        s_weapons[name] = drop.gameObject;
        return drop.gameObject;
    }

    /// <summary>The body a death leaves: a networked object with a Ragdoll that keeps the loot.</summary>
    private static GameObject Ragdoll(string creature)
    {
        var go = new GameObject(creature + "_ragdoll");
        go.transform.SetParent(Holder, false);
        go.AddComponent<ZNetView>();
        // The ragdoll is an empty object with only a ZNetView and a Ragdoll, and no model, bones
        // or rigidbodies. The game's ragdoll prefabs carry the creature's body.
        go.AddComponent<Ragdoll>();
        s_prefabs.Add(go);
        return go;
    }
}
