/*
 * Keeps one tamed creature with its player: each throttled tick finds it among the loaded
 * characters, claims it and reports changes in its state, and every few seconds copies that state
 * into a record stored with the character. When it can't be found it is spawned again from that
 * record, and on logout it is saved and removed. Leftover copies, home companions and breeding are
 * handled on their own cadence in the same tick. A following companion that falls too far behind,
 * is cut off by water or stops closing the gap while the player moves is moved to a free spot
 * behind the player.
 */
using BepInEx.Configuration;
using BondedCompanion.Care;
using BondedCompanion.Roles;
using BondedCompanion.Core;
using BondedCompanion.Gear;
using BondedCompanion.Taming;
using UnityEngine;

namespace BondedCompanion.Companion;

/// <summary>
/// Keeps the player's companion beside them. It lives as an ordinary tamed creature, with its state kept
/// in a record on the player, so it comes back the way you left it.
///
/// Each tick the companion is checked for being claimed by the player's character, and claimed again when
/// it isn't.
/// </summary>
internal static class CompanionKeeper
{
    /// <summary>
    /// Seconds between ticks. With 0.25, Update does its work at most four times a second, however
    /// often the game calls it.
    /// </summary>
    private const float TickInterval = 0.25f;
    private const float SnapshotInterval = 2f;
    private const float LeftoverInterval = 2f;
    /// <summary>
    /// Seconds after the local player spawns before any tick work runs, counted from the time
    /// OnLocalPlayerSpawned stores.
    /// </summary>
    private const float ArrivalDelay = 3f;
    private const float MovingSpeed = 1f;
    /// <summary>
    /// Water between the two is only checked past this many metres, so a companion standing beside
    /// the player is never moved because of water.
    /// </summary>
    private const float WaterCatchUpDistance = 10f;

    /// <summary>
    /// These entries are assigned in BindConfig, which must run before the first Update reads their
    /// values.
    /// </summary>
    private static ConfigEntry<float> _catchUpDistance = null!;
    private static ConfigEntry<float> _stuckDistance = null!;
    private static ConfigEntry<float> _stuckSeconds = null!;

    public static void BindConfig(ConfigFile config)
    {
        ConfigurationManagerAttributes locked = new() { IsAdminOnly = true };
        _catchUpDistance = config.Bind("Following", "Catch Up Distance", 50f,
            new ConfigDescription(
                "A following companion further away than this many metres appears behind you, for example after you use a portal. (Synced with server)",
                new AcceptableValueRange<float>(20f, 200f), locked));
        _stuckDistance = config.Bind("Following", "Stuck Distance", 20f,
            new ConfigDescription(
                "A following companion can only get stuck further away than this many metres, so it never jumps to you around your base. (Synced with server)",
                new AcceptableValueRange<float>(10f, 100f), locked));
        _stuckSeconds = config.Bind("Following", "Stuck Seconds", 8f,
            new ConfigDescription(
                "A following companion that hasn't got any closer while you've been on the move for this many seconds appears behind you. (Synced with server)",
                new AcceptableValueRange<float>(3f, 60f), locked));
    }

    /// <summary>
    /// Physics layer masks built on the first ArrivalSpot call; a value of zero means they haven't
    /// been built yet.
    /// </summary>
    private static int _solidMask;
    private static int _blockMask;

    /// <summary>
    /// The player whose record is loaded, that record, and the companion it was last found as. The record
    /// and the companion are the source; <see cref="Current"/> is just a quick way back to it and is dropped
    /// when it's gone.
    /// </summary>
    private static Player? _recordPlayer;
    private static CompanionRecord? _record;
    /// <summary>
    /// ZDO id of the companion last found; ZDOID.None means there isn't one yet and Find has to
    /// search.
    /// </summary>
    private static ZDOID _current = ZDOID.None;
    private static float _nextTick;
    private static float _nextSnapshot;
    private static float _nextLeftoverCheck;
    private static float _arrivedAt;

    // State used to work out where the companion goes this frame.
    private static float _closestDistance;
    private static float _stuckFor;
    private static float _lastCatchUp;

    // Changes worth reporting to the player.
    private static bool _wasInjured;
    private static bool _wasRested;
    private static int _lastLevel;
    private static int _lastSlots;

    /// <summary>The player's record; reads the player's data only when the player changes.</summary>
    public static CompanionRecord? Record(Player player)
    {
        // The record is loaded only when a different player is passed in. After Forget clears the
        // record, this returns null for the same player until Adopt sets a new one.
        if (player != _recordPlayer)
        {
            _recordPlayer = player;
            _record = CompanionRecord.Load(player);
            // An id found for the previous player mustn't be taken as this player's companion.
            _current = ZDOID.None;
        }
        return _record;
    }

    public static ZDO? Current()
    {
        // Returns null when no id is held or when the ZDO manager no longer knows the id.
        return _current.IsNone() ? null : ZDOMan.instance.GetZDO(_current);
    }

    /// <summary>The companion's body in this session, when it's resident here.</summary>
    public static GameObject? CurrentInstance()
    {
        ZDO? zdo = Current();
        ZNetView? view = zdo == null ? null : ZNetScene.instance.FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    /// <summary>Makes this session the companion's owner.</summary>
    public static void TakeOwnership(ZDO zdo)
    {
        // Ownership is only set when this session doesn't hold it, so an owned ZDO isn't written
        // again.
        if (!zdo.IsOwner())
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    /// <summary>Takes a companion found loaded in the world as the player's current one.</summary>
    public static void Adopt(Player player, CompanionRecord record, ZDO zdo)
    {
        _recordPlayer = player;
        _record = record;
        _current = zdo.m_uid;
        // Takes the adopted ZDO's current injury, rest, level and pouch values as the baseline, so
        // adopting it announces nothing.
        ResetReports(zdo);
        record.Save(player);
        // Writes the record's spawn id onto the player's ZDO, which is how this spawn is linked to
        // the player.
        SetPlayerSpawn(player, record.Spawn);
    }

    /// <summary>Lets go of the companion, e.g. so the world itself disposes of it.</summary>
    public static void Forget(Player player)
    {
        // The record is removed from the player's data, and the empty spawn id unlinks the player
        // from any spawn.
        CompanionRecord.Delete(player);
        _record = null;
        _current = ZDOID.None;
        SetPlayerSpawn(player, "");
    }

    public static void OnLocalPlayerSpawned()
    {
        _arrivedAt = Time.time;
        // With zero the first tick after the arrival delay runs at once rather than waiting out a
        // gap left from before.
        _nextTick = 0f;
    }

    /// <summary>Keeps the companion where it belongs, and remembers anything worth keeping.</summary>
    public static void Update(Player player)
    {
        // The throttle comes first, so even the checks below run at most once per interval; it
        // also waits until the network scene and ZDO manager exist.
        if (Time.time < _nextTick || ZNetScene.instance == null || ZDOMan.instance == null)
        {
            return;
        }
        _nextTick = Time.time + TickInterval;

        // A dead, teleporting or just-arrived player gets no work, so nothing is placed or moved
        // before the world around them has loaded.
        if (player.IsDead() || player.IsTeleporting() || Time.time - _arrivedAt < ArrivalDelay)
        {
            return;
        }

        CompanionRecord? record = Record(player);
        // Runs every two seconds even when there is no record, because that is where a companion
        // already in the world gets adopted.
        if (Time.time >= _nextLeftoverCheck)
        {
            _nextLeftoverCheck = Time.time + LeftoverInterval;
            // The returned record replaces the local one, so a companion adopted here is handled
            // in the same tick.
            record = CheckLoadedCompanions(player, record);
        }
        using (SlowCalls.Time("HomeKeeper"))
        {
            HomeKeeper.Update(player);
        }
        if (SafePatcher.IsOn("Babies"))
        {
            using (SlowCalls.Time("Breeding"))
            {
                Breeding.Update(player);
            }
        }

        if (record == null)
        {
            return;
        }

        // When no matching companion is loaded, a new one is spawned from the record and the rest
        // of this tick is skipped.
        ZDO? zdo = Find(player, record);
        if (zdo == null)
        {
            Place(player, record);
            return;
        }

        // A different ZDO than last tick gets a fresh baseline, so its existing injury, rest or
        // level isn't announced as a change.
        if (_current != zdo.m_uid)
        {
            ResetReports(zdo);
        }
        _current = zdo.m_uid;
        // The owning player id already matched in Find; this compares the character id stored on
        // the ZDO with this player's character.
        if (CompanionZdo.OwnerCharacter(zdo) != player.GetZDOID())
        {
            // Claim a companion that's recorded against another character.
            TakeOwnership(zdo);
            CompanionZdo.SetOwnerCharacter(zdo, player);
        }
        // Rewritten every tick so the player's ZDO keeps pointing at the current spawn, for
        // example after Place created a new one.
        SetPlayerSpawn(player, record.Spawn);

        ZNetView? view = ZNetScene.instance.FindInstance(zdo);
        GameObject? instance = view != null ? view.gameObject : null;
        // When the companion's body is here, this session drives it.
        if (instance != null)
        {
            TakeOwnership(zdo);
        }
        ReportChanges(player, zdo, record);

        // Every two seconds the ZDO's state is copied into the record and the record is written to
        // the player's data, so at most about two seconds of change is lost if saving stops early.
        if (Time.time >= _nextSnapshot)
        {
            _nextSnapshot = Time.time + SnapshotInterval;
            CompanionSpawner.Snapshot(zdo, record);
            record.Save(player);
        }

        // Runs last, after ownership has been taken, because moving the companion writes to a ZDO
        // this session has to own.
        CatchUp(player, zdo, instance);
    }

    /// <summary>Saves the companion and takes it out of the world when the player logs out.</summary>
    public static void OnLogout()
    {
        // Only the local player's companion is handled; without a player or the network objects
        // there is nothing to save.
        Player? player = Player.m_localPlayer;
        if (player == null || ZNetScene.instance == null || ZDOMan.instance == null)
        {
            return;
        }

        HomeKeeper.OnLogout(player);

        CompanionRecord? record = Record(player);
        ZDO? zdo = record == null ? null : Find(player, record);
        if (zdo == null)
        {
            return;
        }

        // Find only returns a ZDO when the record is non-null, so the record is known here.
        CompanionSpawner.Snapshot(zdo, record!);
        record!.Save(player);
        // The flush sends the removal at once rather than waiting for the next regular send.
        CompanionSpawner.Despawn(zdo, flush: true);
        _current = ZDOID.None;
    }

    private static ZDO? Find(Player player, CompanionRecord record)
    {
        // The cached id is tried first, so the search through every loaded character only happens
        // when it misses.
        ZDO? current = Current();
        if (IsThisSpawn(current, player, record))
        {
            return current;
        }

        foreach (Character character in Character.GetAllCharacters())
        {
            ZDO? zdo = character.m_nview != null ? character.m_nview.GetZDO() : null;
            if (IsThisSpawn(zdo, player, record))
            {
                return zdo;
            }
        }
        return null;
    }

    private static bool IsThisSpawn(ZDO? zdo, Player player, CompanionRecord record)
    {
        // A match has to be a companion that isn't at home, owned by this player, with the
        // record's companion id and the record's current spawn id. A copy from an earlier spawn
        // has an older spawn id and fails here.
        return zdo != null && zdo.IsValid() && CompanionZdo.IsCompanion(zdo) && !CompanionZdo.IsHome(zdo)
            && CompanionZdo.Owner(zdo) == player.GetPlayerID()
            && CompanionZdo.CompanionId(zdo) == record.Id
            && CompanionZdo.Spawn(zdo) == record.Spawn;
    }

    private static void Place(Player player, CompanionRecord record)
    {
        // A companion that was left guarding returns to its guard point only in the world where
        // that point was set; otherwise it appears behind the player.
        bool here = record.Order != (int)CompanionOrder.Follow && record.GuardWorld == ZNet.instance.GetWorldUID();
        GameObject? prefab = ZNetScene.instance.GetPrefab(record.Prefab);
        // The prefab's capsule gives the size for the free-spot search, since no body exists yet.
        Vector3 at = here ? record.GuardPosition : ArrivalSpot(player, prefab);
        ZDO? zdo = CompanionSpawner.Spawn(record, player, at);
        if (zdo == null)
        {
            return;
        }
        // When the spawn fails the id and record are left untouched, so the next tick tries again.
        _current = zdo.m_uid;
        ResetReports(zdo);
        record.Save(player);
        SetPlayerSpawn(player, record.Spawn);
        // A closest distance of zero means the new companion isn't counted as getting closer until
        // the stuck state is next reset.
        ResetStuck(0f);
    }

    /// <summary>
    /// Looks through the loaded characters for this player's companions: ones at home go to the home keeper,
    /// one is adopted when there's no record yet, and leftover copies are removed.
    /// </summary>
    private static CompanionRecord? CheckLoadedCompanions(Player player, CompanionRecord? record)
    {
        long owner = player.GetPlayerID();
        foreach (Character character in Character.GetAllCharacters())
        {
            ZDO? zdo = character.m_nview != null ? character.m_nview.GetZDO() : null;
            // Dead characters, other creatures and other players' companions are skipped.
            if (zdo == null || !CompanionZdo.IsCompanion(zdo) || CompanionZdo.Owner(zdo) != owner || character.IsDead())
            {
                continue;
            }
            if (CompanionZdo.IsHome(zdo))
            {
                // A companion at home is handed to the home keeper every time and never adopted or
                // removed here.
                HomeKeeper.OnLoaded(player, zdo);
                continue;
            }
            if (record == null)
            {
                // With no record, the first loaded companion found is taken over: its ids come
                // from the ZDO and the rest of the record from a snapshot.
                record = new CompanionRecord
                {
                    Id = CompanionZdo.CompanionId(zdo),
                    Spawn = CompanionZdo.Spawn(zdo)
                };
                CompanionSpawner.Snapshot(zdo, record);
                Adopt(player, record, zdo);
            }
            else if (!IsThisSpawn(zdo, player, record))
            {
                BondedCompanionPlugin._log.LogInfo("Removing a leftover copy of the companion.");
                // No flush here: the removal goes out with the next regular send.
                CompanionSpawner.Despawn(zdo, flush: false);
            }
        }
        return record;
    }

    private static void ReportChanges(Player player, ZDO zdo, CompanionRecord record)
    {
        // The name is worked out once and used in every message below.
        string name = CompanionText.Name(zdo, record);

        bool injured = CompanionZdo.IsInjured(zdo);
        // Injury is reported both ways, as becoming injured and as recovering.
        if (injured != _wasInjured)
        {
            _wasInjured = injured;
            player.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize(injured ? "$bondedcompanion_injured" : "$bondedcompanion_recovered", name));
        }
        bool rested = CareZdo.IsRested(zdo);
        // Rest is only announced when it starts, not when it ends.
        if (rested && !_wasRested)
        {
            player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$bondedcompanion_rested", name));
        }
        _wasRested = rested;

        int level = Bond.Level(zdo);
        int slots = Pouch.Slots(zdo);
        // Only a rise in level is announced; a drop only updates the stored value.
        if (level > _lastLevel)
        {
            player.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize("$bondedcompanion_level_up", name, level.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // The perks message appears once, when the level crosses from below 1 to 1 or more.
            if (level >= 1 && _lastLevel < 1)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    Localization.instance.Localize("$bondedcompanion_perks_unlocked", name));
            }
            // Pouch growth is only announced inside a level rise; slots gained without one are
            // taken into the baseline silently.
            if (slots > _lastSlots)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    Localization.instance.Localize("$bondedcompanion_pouch_grew", name, slots.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
        }
        _lastLevel = level;
        _lastSlots = slots;
    }

    private static void ResetReports(ZDO zdo)
    {
        // Sets the baseline from the ZDO so that the next ReportChanges call sees no change.
        _wasInjured = CompanionZdo.IsInjured(zdo);
        _wasRested = CareZdo.IsRested(zdo);
        _lastLevel = Bond.Level(zdo);
        _lastSlots = Pouch.Slots(zdo);
    }

    /// <summary>
    /// Brings a following companion back when you've gone too far from it, which covers portals without
    /// tracking them. A companion with water between you, or one that can't get any closer while you're on
    /// the move, is also brought back, so it never just gets left behind.
    /// </summary>
    /// <param name="instance">The companion's body when it's loaded here, or null when it isn't.</param>
    private static void CatchUp(Player player, ZDO zdo, GameObject? instance)
    {
        // Time since the last call, capped at one second. If the last call was five seconds ago,
        // only one second is added to the stuck time.
        float dt = Mathf.Min(Time.time - _lastCatchUp, 1f);
        _lastCatchUp = Time.time;

        // Only a following, uninjured companion is moved, and only while the player stands on open
        // ground. Everywhere else the stuck state is cleared.
        if (CompanionZdo.Order(zdo) != CompanionOrder.Follow || CompanionZdo.IsInjured(zdo) || !CanArriveBeside(player))
        {
            // With a closest distance of float.MaxValue, the next tick always finds the companion
            // closer and resets again with the real distance.
            ResetStuck(float.MaxValue);
            return;
        }

        // The loaded body's position is used when there is one, because the ZDO position only
        // follows the owner's updates.
        Vector3 at = instance != null ? instance.transform.position : zdo.GetPosition();
        float distance = Vector3.Distance(at, player.transform.position);

        // Beyond the configured distance (50 m by default) the companion is moved at once, as
        // happens after a portal.
        if (distance > _catchUpDistance.Value)
        {
            Teleport(player, zdo, instance);
            return;
        }

        // Water between the two can only be checked where the companion's body is loaded.
        if (instance != null && distance > WaterCatchUpDistance && SafePatcher.IsOn("Water") && BondedCompanion.Behaviour.WaterAvoidance.IsWaterBetween(at, player.transform.position, instance.GetComponent<Character>()))
        {
            // The water check needs the body's Character, so it only runs while the body is loaded
            // here.
            Teleport(player, zdo, instance);
            return;
        }

        // When it's fighting alongside you, it's not stuck no matter how far it's driven off to keep up.
        bool inCombat = instance != null
            && instance.TryGetComponent(out MonsterAI ai) && ai.GetTargetCreature() != null;

        // Not loaded here, fighting, close by or still getting closer: it isn't stuck.
        if (instance == null || inCombat || distance < _stuckDistance.Value || distance < _closestDistance - 1f)
        {
            // For example, with a closest distance of 30 m, a reading of 28.5 m resets the timer
            // and 29.5 m doesn't, so moving less than a metre closer doesn't count.
            ResetStuck(distance);
            return;
        }

        // Stuck time only adds up while the player is moving; a player standing still never causes
        // a stuck move.
        if (IsTravelling(player))
        {
            _stuckFor += dt;
        }
        // With the default 8 seconds, at 0.25 s per tick the companion is moved after about 33
        // moving ticks without getting closer.
        if (_stuckFor > _stuckSeconds.Value)
        {
            Teleport(player, zdo, instance);
        }
    }

    private static bool IsTravelling(Player player)
    {
        Vector3 velocity = player.GetVelocity();
        // Vertical speed is dropped, so falling or jumping in place doesn't count as travelling.
        velocity.y = 0f;
        // Horizontal speed has to be over 1 m/s.
        return velocity.magnitude > MovingSpeed;
    }

    private static void ResetStuck(float distance)
    {
        _closestDistance = distance;
        _stuckFor = 0f;
    }

    private static bool CanArriveBeside(Player player)
    {
        // The companion is only moved while the player stands on the ground, isn't swimming, isn't
        // attached to anything and isn't on a ship.
        return player.IsOnGround() && !player.IsSwimming() && !player.IsAttached() && player.GetStandingOnShip() == null;
    }

    private static void Teleport(Player player, ZDO zdo, GameObject? instance)
    {
        // The spot is worked out before ownership is taken, using the loaded body's size, or
        // default sizes when the body isn't loaded here.
        Vector3 at = ArrivalSpot(player, instance);

        // The position belongs to whichever session owns the ZDO, so this session takes it before moving it.
        TakeOwnership(zdo);
        if (instance != null && instance.TryGetComponent(out Character character))
        {
            character.transform.position = at;
            // The rigidbody is moved as well as the transform, so physics doesn't put the body
            // back at the old spot.
            character.m_body.position = at;
            // Clear any velocity it built up walking; otherwise it runs on from the new place.
            character.m_body.linearVelocity = Vector3.zero;
            if (instance.TryGetComponent(out Tameable tameable))
            {
                // The tame's pet effect is played at the new spot.
                tameable.m_petEffect.Create(at, Quaternion.identity);
            }
        }
        // The ZDO position is set whether or not a body is loaded, so a companion that isn't
        // loaded here also reappears by the player.
        zdo.SetPosition(at);
        // Zero as the closest distance starts the stuck state over from the new spot.
        ResetStuck(0f);
    }

    /// <summary>
    /// Distances tried beyond the body's radius: the longer gap goes through every angle before the
    /// shorter one is tried.
    /// </summary>
    private static readonly float[] ArrivalGaps = { 1.5f, 0.75f };
    /// <summary>
    /// Turns from straight behind, in degrees, alternating sides and widening up to straight in
    /// front.
    /// </summary>
    private static readonly float[] ArrivalAngles = { 0f, 35f, -35f, 70f, -70f, 110f, -110f, 145f, -145f, 180f };

    /// <summary>
    /// A free spot behind the player, trying a few gaps and angles in turn. A spot needs ground close to the
    /// player's height found by casting down at it, no water, a clear line from the player and room for the
    /// body; when none is found the player's own position is used.
    /// </summary>
    private static Vector3 ArrivalSpot(Player player, GameObject? body)
    {
        if (_solidMask == 0)
        {
            // Used to find ground, so terrain is included.
            _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            // Terrain is left out, so the line and overlap checks aren't blocked by the ground the
            // spot stands on.
            _blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
        }

        Size(body, out float radius, out float height);
        Vector3 around = player.transform.position;
        Vector3 eye = around + Vector3.up;
        Vector3 back = -player.transform.forward;
        back.y = 0f;
        // When the player's facing is nearly vertical, its flat part is close to zero and a fixed
        // world direction is used.
        back = back.sqrMagnitude > 0.01f ? back.normalized : Vector3.back;

        foreach (float gap in ArrivalGaps)
        {
            foreach (float angle in ArrivalAngles)
            {
                // For example, with a 0.5 m radius, the first candidate is 2 m straight behind the
                // player, and the last one tried is 1.25 m straight in front.
                Vector3 candidate = around + (Quaternion.Euler(0f, angle, 0f) * back) * (gap + radius);
                if (IsClear(eye, candidate, around.y, radius, height, out Vector3 spot))
                {
                    return spot;
                }
            }
        }
        // When every candidate fails, the companion goes to the player's own position.
        return around;
    }

    private static bool IsClear(Vector3 eye, Vector3 spot, float floor, float radius, float height, out Vector3 ground)
    {
        ground = spot;
        // The ray starts 2 m above the candidate and reaches 4 m down, so only ground within 2 m
        // of the player's height is found, and a hit more than 1.5 m from the player's height is
        // turned down.
        if (!Physics.Raycast(spot + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 4f, _solidMask, QueryTriggerInteraction.Ignore)
            || Mathf.Abs(hit.point.y - floor) > 1.5f)
        {
            return false;
        }
        // From here on the ground hit is returned instead of the candidate.
        ground = hit.point;

        // Ground that is wet is turned down, so the companion isn't put in water.
        if (BondedCompanion.Behaviour.WaterAvoidance.IsWet(ground))
        {
            return false;
        }

        // Nothing else in the way between you and it, and nothing overlapping it.
        if (Physics.Linecast(eye, ground + Vector3.up, _blockMask, QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        // With the defaults (radius 0.5, height 1.5) the capsule runs from 0.7 m to 1.0 m above
        // the ground with a 0.45 m radius. It starts above the ground and is slightly thinner than
        // the body, so touching walls or the floor doesn't count.
        float capsuleBottom = radius + 0.2f;
        // The top is never below the bottom, even for very short bodies.
        float capsuleTop = Mathf.Max(capsuleBottom, height - radius);
        return !Physics.CheckCapsule(ground + Vector3.up * capsuleBottom, ground + Vector3.up * capsuleTop, radius * 0.9f, _blockMask, QueryTriggerInteraction.Ignore);
    }

    private static void Size(GameObject? body, out float radius, out float height)
    {
        // Defaults used when there is no body or it has no capsule collider.
        radius = 0.5f;
        height = 1.5f;
        if (body == null || !body.TryGetComponent(out CapsuleCollider capsule))
        {
            return;
        }

        // Only the x scale is used, so the scale is taken as even on all axes.
        float scale = body.transform.lossyScale.x;
        // The radius is capped at 1.5 m: a 0.8 m radius at scale 2 gives 1.5, not 1.6.
        radius = Mathf.Min(capsule.radius * scale, 1.5f);
        // A capsule on any other axis is lying down, so its height is taken as the diameter.
        height = capsule.direction ==/* Y */ 1 ? capsule.height * scale : radius * 2f;
    }

    private static void SetPlayerSpawn(Player player, string spawn)
    {
        ZDO? zdo = player.m_nview != null ? player.m_nview.GetZDO() : null;
        // The player's ZDO is only written by its owner, and only when the stored spawn id
        // differs.
        if (zdo != null && zdo.IsOwner() && zdo.GetString(CompanionZdo.PlayerSpawnKey, "") != spawn)
        {
            zdo.Set(CompanionZdo.PlayerSpawnKey, spawn);
        }
    }
}
