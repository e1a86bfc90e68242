/*
 * Drives what companions do while parked at home, through JobTarget, Steer, OnDeath, ShouldWork
 * and Work. Job gates everything: only a pet that is at home, uninjured and has perks unlocked
 * gets the role from its gear. OnDeath logs hunters' kills, and Steer walks them to the drops near
 * those kills; foragers are handed to Scavenging. Healers, scouts and haulers act from Work, and
 * haulers add their own 30-second timer. The static dictionaries keyed by ZDOID keep each pet's
 * state across ticks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BondedCompanion.Behaviour;
using BondedCompanion.Care;
using BondedCompanion.Companion;
using BondedCompanion.Gear;
using BepInEx.Configuration;
using UnityEngine;

namespace BondedCompanion.Roles;

/// <summary>
/// What a pet does at its placed home: hunters cull prey around it and stock their pouch with the loot, healers top
/// up the pets parked nearby, foragers gather around it, scouts keep a lookout, and haulers empty the pouches of the
/// pets at home into the chests there.
/// </summary>
internal static class HomeJobs
{
    /// <summary>How far past its configured range a pet still finishes off prey it has hunted.</summary>
    private const float LeashMargin = 10f;

    /// <summary>How long after a kill a hunter still goes to fetch the drop.</summary>
    private const float LootSeconds = 60f;

    /// <summary>How far around a kill a hunter looks for the drop.</summary>
    private const float LootRadius = 4f;

    /// <summary>Close enough to pick the loot up.</summary>
    private const float PickReach = 1.2f;

    /// <summary>How often a hunter looks for a drop, and how often home workers work.</summary>
    private const float SearchInterval = 1f;

    /// <summary>How often a hauler carries a haul to the storage chests, seen or not.</summary>
    private const float HaulInterval = 30f;

    /// <summary>
    /// IsPrey compares names case-insensitively, so capitalisation here does not matter.
    /// </summary>
    private const string DefaultPrey = "Deer, Hare, Neck, Boar, Chicken";

    private static BondScaled _range = null!;
    private static BondScaled _lookoutRange = null!;
    private static ConfigEntry<string> _prey = null!;
    /// <summary>
    /// The config string that was last parsed. IsPrey rebuilds _preyNames only when the current
    /// value differs, so edits take effect without a restart.
    /// </summary>
    private static string? _parsedPrey;
    private static HashSet<string> _preyNames = new();

    /// <summary>Where and when each hunter made its recent kills, to fetch the drop.</summary>
    private static readonly Dictionary<ZDOID, List<(Vector3 Where, float When)>> Kills = new();

    /// <summary>The drop a hunter is on its way to, so the search isn't redone every second.</summary>
    private static readonly Dictionary<ZDOID, ItemDrop> Fetching = new();

    /// <summary>When each pet last looked for a drop, so an untouched search isn't redone every frame.</summary>
    private static readonly Dictionary<ZDOID, float> NextSearch = new();

    /// <summary>When each hauler next carries its haul to the storage chests.</summary>
    private static readonly Dictionary<ZDOID, float> NextWork = new();

    /// <summary>Drops a hunter's pouch turned away because it was full, not to be tried and walked to again.</summary>
    private static readonly HashSet<ItemDrop> Skipped = new();

    /// <summary>
    /// Looked up on first use; zero means it has not been resolved yet.
    /// </summary>
    private static int _itemMask;
    /// <summary>
    /// Shared scratch buffer for the overlap queries; colliders beyond the first 128 around a kill
    /// are not seen.
    /// </summary>
    private static readonly Collider[] Hits = new Collider[128];

    public static void BindConfig(ConfigFile config)
    {
        // With the defaults, the range is 20 m at level 1 and 20 + 2.2 × 9 = 39.8 m at level 10,
        // never more than 100.
        _range = new BondScaled(config, "Roles", "Home Job Range",
            "How far from its bed, in metres, a pet at home hunts, heals, gathers or hauls",
            atLevel1: 20f, perLevel: 2.2f, max: 100f);
        _lookoutRange = new BondScaled(config, "Roles", "Scout Lookout Range",
            "How far around its home, in metres, a scout at home spots enemies, shows them on your minimap and" +
            " rallies your pets there",
            atLevel1: 40f, perLevel: 4f, max: 200f);
        var synced = new ConfigurationManagerAttributes { IsAdminOnly = true };
        // No acceptable range is given, so any string is accepted; names that match no prefab
        // simply never hunt anything.
        _prey = config.Bind("Roles", "Hunter Prey", DefaultPrey,
            new ConfigDescription("The wild creatures a hunter at home hunts, by prefab name, separated by commas." +
                                  " Tames are never hunted. (Synced with server)", null, synced));
    }

    /// <returns>How far from its home a pet at home's perk reaches.</returns>
    public static float Range(ZDO zdo) => _range.At(zdo);

    /// <returns>How far around its home a scout at home spots and rallies.</returns>
    public static float LookoutRange(ZDO zdo) => _lookoutRange.At(zdo);

    /// <returns>The pet's role, unless it's away from home, injured or not unlocked.</returns>
    public static PetRole Job(ZDO? zdo)
    {
        // Null, away, injured and locked pets all come back as None, which every caller here
        // treats as having no job.
        return zdo == null || !CompanionZdo.IsHome(zdo) || CompanionZdo.IsInjured(zdo) ||
               !Bond.PerksUnlocked(zdo)
            ? PetRole.None
            : PetGear.Role(zdo);
    }

    /// <returns>The pet's home, where it guards.</returns>
    private static Vector3 Home(ZDO zdo) => CompanionZdo.GuardPoint(zdo);

    /// <param name="ai">The pet's AI, which acts on behalf of the player.</param>
    /// <param name="zdo">The player's pet, so its collar is read once for the whole tick.</param>
    /// <param name="current">The follower target the AI already has.</param>
    /// <returns>The prey a hunter lunges for, overriding the follower target, or null.</returns>
    public static Character? JobTarget(MonsterAI ai, ZDO zdo, Character? current)
    {
        // Hunting pauses at night and whenever the pouch has no empty slot; null leaves the AI's
        // own target in place.
        if (Job(zdo) != PetRole.Hunter || HomeLife.IsNight || !ai.TryGetComponent(out Character pet) || !Pouch.HasEmptySlot(pet))
            return null;
        var home = Home(zdo);
        var range = Range(zdo);
        // The current target is kept while it is still wanted prey and within range plus 10 m;
        // otherwise the nearest prey inside the plain range is chosen. For example, with a 20 m
        // range, prey 27 m from home is kept if already chased but would never be picked as a new
        // target.
        return current != null && Wanted(ai, current) && Vector3.Distance(current.transform.position, home) <= range + LeashMargin
            ? current
            : Nearest(ai, home, range);
    }

    /// <summary>
    /// Prey must be alive, not a player, not tamed, hostile to the pet by the game's enemy rule,
    /// and on the configured list.
    /// </summary>
    private static bool Wanted(MonsterAI ai, Character other) =>
        other != null && !other.IsDead() && !other.IsPlayer() && !other.IsTamed() &&
        BaseAI.IsEnemy(ai.m_character, other) && IsPrey(other);

    private static Character? Nearest(MonsterAI ai, Vector3 home, float range)
    {
        Character? nearest = null;
        var distance = float.MaxValue;
        foreach (var other in Character.GetAllCharacters())
        {
            // Candidates must lie within range of home, but the winner is the one closest to the
            // pet.
            if (Vector3.Distance(other.transform.position, home) > range || !Wanted(ai, other)) continue;
            var toPet = Vector3.Distance(other.transform.position, ai.transform.position);
            if (toPet >= distance) continue;
            distance = toPet;
            nearest = other;
        }

        return nearest;
    }

    private static bool IsPrey(Character character)
    {
        var config = _prey.Value;
        if (config != _parsedPrey)
        {
            _parsedPrey = config;
            _preyNames = new();
            // Blank entries, such as those left by a trailing comma, are dropped.
            foreach (var name in config.Split(','))
                if (name.Trim().Length > 0)
                    _preyNames.Add(name.Trim().ToLowerInvariant());
        }

        return _preyNames.Contains(Utils.GetPrefabName(character.gameObject).ToLowerInvariant());
    }

    /// <summary>Remembers each hunter's recent kills, so it can fetch the drops.</summary>
    public static void OnDeath(Character dead)
    {
        // A kill is only recorded when its last hit came from a pet this client owns and that pet
        // is a hunter at home.
        if (dead.m_lastHit?.GetAttacker() is not { } attacker || attacker.m_nview is not { } nview ||
            !nview.IsValid() || !nview.IsOwner() || Job(nview.GetZDO()) != PetRole.Hunter)
            return;
        var id = nview.GetZDO().m_uid;
        if (!Kills.TryGetValue(id, out var kills)) Kills[id] = kills = new();
        // Old kills are pruned on every new one, so each list only holds the last minute.
        kills.RemoveAll(kill => Time.time - kill.When > LootSeconds);
        kills.Add((dead.transform.position, Time.time));
    }

    /// <summary>
    /// Moves a pet at home to its job: a hunter fetches the drops of its kills, a forager gathers around its home.
    /// Nothing at night.
    /// </summary>
    public static bool Steer(BaseAI ai, ZDO zdo, float dt)
    {
        // At night the job becomes None, so nothing is steered. A true result means a job took
        // over movement this tick.
        var job = HomeLife.IsNight ? PetRole.None : Job(zdo);
        // Leaving a role clears that role's per-pet state, so a later return starts fresh.
        if (job != PetRole.Forager) Scavenging.Forget(zdo);
        if (job != PetRole.Hunter) Fetching.Remove(zdo.m_uid);
        var range = Range(zdo);
        return job switch
        {
            PetRole.Hunter => FetchLoot(ai, zdo, dt),
            PetRole.Forager => Scavenging.Gather(ai, zdo, Home(zdo), range, range + LeashMargin, dt),
            _ => false,
        };
    }

    /// <summary>Walks to a free drop from a recent kill and takes it into the pouch; one the pouch turns away is skipped.</summary>
    private static bool FetchLoot(BaseAI ai, ZDO zdo, float dt)
    {
        var id = zdo.m_uid;
        // A full pouch cancels any pending fetch.
        if (!ai.TryGetComponent(out Character pet) || !Pouch.HasEmptySlot(pet))
        {
            Fetching.Remove(id);
            return false;
        }

        // With no drop chosen, or the chosen one gone, a new search runs, limited to once a second
        // per pet.
        if (!Fetching.TryGetValue(id, out var loot) || loot == null || !loot.m_nview.IsValid())
        {
            if (NextSearch.TryGetValue(id, out var nextSearch) && Time.time < nextSearch) return false;
            NextSearch[id] = Time.time + SearchInterval;
            loot = FindLoot(id);
            if (loot == null)
            {
                Fetching.Remove(id);
                return false;
            }

            Fetching[id] = loot;
        }

        var where = loot.transform.position;
        var distance = Utils.DistanceXZ(where, pet.transform.position);
        // The pet walks until it is within its own radius plus 1.2 m, running while more than 6 m
        // away.
        if (distance > pet.GetRadius() + PickReach)
        {
            ai.MoveTo(dt, where, 0f, distance > 6f);
            return true;
        }

        ai.StopMoving();
        // Picking up needs ownership of the drop, so the pet asks for it and waits on the spot; a
        // later tick tries again.
        if (!loot.CanPickup())
        {
            loot.RequestOwn();
            return true;
        }

        Fetching.Remove(id);
        // A copy of the item goes into the pouch, and the world drop is destroyed only if that
        // succeeds. A refused drop is remembered so FindLoot passes over it.
        if (Pouch.Add(pet, loot.m_itemData.Clone()))
            loot.m_nview.Destroy();
        else
            Skipped.Add(loot);
        return true;
    }

    /// <returns>The first free drop within reach of a recent kill, or null.</returns>
    private static ItemDrop? FindLoot(ZDOID hunter)
    {
        if (!Kills.TryGetValue(hunter, out var kills)) return null;
        // Stale kills and skipped drops that have since been destroyed are pruned before
        // searching.
        kills.RemoveAll(kill => Time.time - kill.When > LootSeconds);
        Skipped.RemoveWhere(item => item == null);
        if (_itemMask == 0) _itemMask = LayerMask.GetMask("item");
        foreach (var kill in kills)
        {
            // Kills are searched in the order they were logged, and the first valid drop found
            // wins.
            var count = Physics.OverlapSphereNonAlloc(kill.Where, LootRadius, Hits, _itemMask);
            for (var i = 0; i < count; i++)
            {
                var drop = Hits[i].GetComponentInParent<ItemDrop>();
                if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid() || Skipped.Contains(drop))
                    continue;
                return drop;
            }
        }

        return null;
    }

    /// <returns>Whether home workers work now: true at most once a second.</returns>
    public static bool ShouldWork()
    {
        // One static timer shared by every caller.
        if (Time.time < _nextTick) return false;
        _nextTick = Time.time + SearchInterval;
        return true;
    }

    private static float _nextTick;

    /// <summary>A pet at home's work: healers heal, scouts keep a lookout, haulers store the pouches' loot.</summary>
    public static void Work(Player player, ZDO zdo)
    {
        var job = Job(zdo);
        // Hunters and foragers are handled by Steer, not here. Haulers rest at night, while
        // healers and scouts keep working.
        if (job is not (PetRole.Healer or PetRole.Scout or PetRole.Hauler) ||
            (job == PetRole.Hauler && HomeLife.IsNight) || !Due(zdo, job)) return;
        switch (job)
        {
            case PetRole.Healer: Heal(player, zdo); break;
            case PetRole.Scout: ScoutLookout.Watch(player, zdo, Home(zdo), LookoutRange(zdo)); break;
            default: Haul(player, zdo); break;
        }
    }

    /// <summary>A hauler carries its haul on a timer, so it fills the chests whether or not the player is looking.</summary>
    private static bool Due(ZDO zdo, PetRole job)
    {
        // Healers and scouts act on every Work call; only haulers keep a per-pet timer.
        if (job != PetRole.Hauler) return true;
        if (NextWork.TryGetValue(zdo.m_uid, out var next) && Time.time < next) return false;
        // The timer is set before the haul runs, so a haul that finds no chests still waits 30 s.
        NextWork[zdo.m_uid] = Time.time + HaulInterval;
        return true;
    }

    /// <returns>The pets at the pet's home: yours, at home and alive, within its job's range.</returns>
    private static List<Character> PetsNearHome(Player player, ZDO zdo)
    {
        var home = Home(zdo);
        var range = Range(zdo);
        List<Character> pets = [];
        foreach (var character in Character.GetAllCharacters())
        {
            // Players and characters without a valid view are left out. The calling pet can itself
            // be in the list when it passes the same tests.
            var otherZdo = !character.IsPlayer() && character.m_nview != null && character.m_nview.IsValid() ? character.m_nview.GetZDO() : null;
            if (otherZdo == null || !CompanionZdo.IsCompanion(otherZdo) || !CompanionZdo.IsHome(otherZdo) ||
                CompanionZdo.Owner(otherZdo) != player.GetPlayerID() || character.IsDead() ||
                Vector3.Distance(character.transform.position, home) > range) continue;
            pets.Add(character);
        }

        return pets;
    }

    /// <summary>Heals the player's pets at this one's home and cuts a second off their injuries each tick.</summary>
    private static void Heal(Player player, ZDO zdo)
    {
        var heal = RolePerks.HealerHeal(zdo);
        foreach (var pet in PetsNearHome(player, zdo))
        {
            if (pet.GetHealth() < pet.GetMaxHealth()) pet.Heal(heal, false);
            var petZdo = pet.m_nview.GetZDO();
            var until = CompanionZdo.InjuredUntil(petZdo);
            // The injury end is kept in ticks; 10,000,000 ticks of 100 ns make one second. Only
            // the ZDO's owner writes it.
            if (until != 0 && petZdo.IsOwner()) CompanionZdo.SetInjuredUntil(petZdo, until - TimeSpan.TicksPerSecond);
        }
    }

    /// <summary>Puts what the pouches of the player's pets at home hold into the storage chests at this one's home.</summary>
    private static void Haul(Player player, ZDO zdo)
    {
        // With no usable chest, nothing is hauled and no message is shown.
        var chests = Chests(player, Home(zdo), Range(zdo));
        if (chests.Count == 0) return;
        var hauled = 0;
        foreach (var pet in PetsNearHome(player, zdo))
        {
            var pouch = Pouch.Of(pet);
            var from = pouch.GetInventory();
            // Pouches that are open in the UI, or belong to pets this client doesn't own, are
            // skipped, so this client only edits inventories it owns.
            if (from is null || pouch.IsInUse() || !pet.m_nview.IsOwner()) continue;
            // Loops over a copy, because RemoveItem changes the inventory's own list.
            foreach (var item in new List<ItemDrop.ItemData>(from.GetAllItems()))
            {
                // Items that fit no chest stay in the pouch.
                var to = ChestFor(chests, item);
                if (to == null) continue;
                // The total counts stack sizes, so 20 wood and 3 hide report 23.
                hauled += item.m_stack;
                to.AddItem(item.Clone());
                from.RemoveItem(item);
            }
        }

        if (hauled > 0)
        {
            // One message per haul names the hauler and the total.
            player.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize("$bondedcompanion_hauler_stored", CompanionText.Name(zdo, null), hauled.ToString(CultureInfo.InvariantCulture)));
        }
    }

    /// <returns>A chest that already holds the item, else any with room.</returns>
    private static Inventory? ChestFor(List<Container> chests, ItemDrop.ItemData item)
    {
        Inventory? fallback = null;
        foreach (var chest in chests)
        {
            var inventory = chest.GetInventory();
            if (!inventory.CanAddItem(item)) continue;
            // A chest that already holds an item of that name is chosen at once; otherwise the
            // first chest with room is used, in the order the piece search returned them.
            if (inventory.ContainsItemByName(item.m_shared.m_name)) return inventory;
            fallback ??= inventory;
        }

        return fallback;
    }

    /// <returns>The chests within the job's range that the player may open, ready to be filled.</returns>
    private static List<Container> Chests(Player player, Vector3 home, float range)
    {
        List<Piece> pieces = new();
        Piece.GetAllPiecesInRadius(home, range, pieces);
        List<Container> chests = new();
        foreach (var piece in pieces)
        {
            // Skips wagon and ship containers, chests the player can't access or that stand under
            // a ward the player can't use, and chests that are open or flagged in use on their
            // ZDO.
            if (!piece.TryGetComponent(out Container container) || container.m_wagon != null || container.m_nview == null ||
                !container.m_nview.IsValid() || container.GetComponentInParent<Ship>() != null ||
                container.GetInventory() is null || !container.CheckAccess(player.GetPlayerID()) ||
                !PrivateArea.CheckAccess(container.transform.position) || container.IsInUse() ||
                container.m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1) continue;
            // Ownership is claimed and the inventory reloaded before any items are added to it.
            if (!container.m_nview.IsOwner()) container.m_nview.ClaimOwnership();
            container.Load();
            chests.Add(container);
        }

        return chests;
    }
}
