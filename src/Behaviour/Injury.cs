/*
 * Keeps companions alive at zero health unless the death rule says they die for good.
 * BeforeCheckDeath marks them injured until a game time and keeps them on a sliver of health. The
 * brain's UpdateRecovery and the feeding path through HealFromFood later clear that mark and raise
 * health to a set share. A real death drops the companion's gear and pouch, then broadcasts a
 * routed call, which only the owner's client uses to remove it from its records. The settings are
 * admin-only and synced.
 */
using BepInEx.Configuration;
using BondedCompanion.Companion;
using BondedCompanion.Gear;
using BondedCompanion.Roles;
using UnityEngine;

namespace BondedCompanion.Behaviour;

/// <summary>What happens when a companion is knocked out: it stays injured and slowed until it
/// recovers by itself or is fed.</summary>
internal static class Injury
{
    public enum DeathRule
    {
        HardcoreWorlds,
        Always,
        Never,
    }

    public const string DiedRpc = "BondedCompanion_Died";

    private static ConfigEntry<DeathRule> _permanentDeath;
    private static ConfigEntry<float> _injuryMinutes;
    private static ConfigEntry<float> _recoveredHealth;
    private static ConfigEntry<float> _fedHealth;
    private static ConfigEntry<float> _injuredSpeed;

    /// <summary>Binds the injury settings.</summary>
    public static void BindConfig(ConfigFile config)
    {
        // AdminOnly: only the server's (the host's) settings bind; everyone else's copy is
        // overwritten by theirs on sync, so a player's changes to these never take.
        var synced = new ConfigurationManagerAttributes { IsAdminOnly = true };
        // Each range limits what the config accepts; for example, the injury time stays between
        // half a minute and an hour.
        _permanentDeath = config.Bind(
            "Injury",
            "Permanent Death",
            DeathRule.HardcoreWorlds,
            new ConfigDescription(
                "When a companion at 0 health dies for good instead of being injured. HardcoreWorlds: only where dying deletes your items. (Synced with server)",
                null,
                synced));
        _injuryMinutes = config.Bind(
            "Injury",
            "Injury Minutes",
            5f,
            new ConfigDescription(
                "How long an injured companion that isn't fed takes to recover. (Synced with server)",
                new AcceptableValueRange<float>(0.5f, 60f),
                synced));
        _recoveredHealth = config.Bind(
            "Injury",
            "Recovered Health",
            0.25f,
            new ConfigDescription(
                "Share of its health a companion has when it recovers by itself. (Synced with server)",
                new AcceptableValueRange<float>(0.05f, 1f),
                synced));
        _fedHealth = config.Bind(
            "Injury",
            "Fed Health",
            0.5f,
            new ConfigDescription(
                "Share of its health an injured companion has after it eats. (Synced with server)",
                new AcceptableValueRange<float>(0.05f, 1f),
                synced));
        _injuredSpeed = config.Bind(
            "Injury",
            "Injured Speed",
            0.6f,
            new ConfigDescription(
                "How fast an injured companion moves, compared with normal. (Synced with server)",
                new AcceptableValueRange<float>(0.2f, 1f),
                synced));
    }

    public static bool IsInjured(Character character) =>
        character != null && character.m_nview != null && CompanionZdo.IsInjured(character.m_nview.GetZDO());

    /// <summary>True when the current rule means a companion at 0 health dies for good.
    /// HardcoreWorlds follows the world's global key, which is synced, so every client reads the
    /// host's setting.</summary>
    public static bool DiesForGood()
    {
        // Default, HardcoreWorlds, is decided by the SoftDeath global key. It counts as dying for
        // good when no zone system exists yet.
        return _permanentDeath.Value switch
        {
            DeathRule.Always => true,
            DeathRule.Never => false,
            _ => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.SoftDeath),
        };
    }

    /// <summary>Runs before the game's death check. A companion at 0 health that is not meant to
    /// die for good is kept up on a sliver of health and marked injured instead. Only the client
    /// that drives it does this.</summary>
    public static bool BeforeCheckDeath(Character character)
    {
        // Players, the already dead, and anyone above zero health go through the game's normal
        // death check.
        if (character.IsPlayer() || character.IsDead() || character.GetHealth() > 0f)
        {
            return true;
        }
        var view = character.m_nview;
        // Only the driving client intervenes, and only for companions not ruled to die for good;
        // otherwise the game's death proceeds.
        if (view == null || !view.IsValid() || !view.IsOwner() || !CompanionZdo.IsCompanion(view.GetZDO()) || DiesForGood())
        {
            return true;
        }
        var zdo = view.GetZDO();
        // Health becomes 2% of max, but never below 1. A 300-health beast is left on 6; a
        // 30-health one on 1.
        character.SetHealth(Mathf.Max(1f, character.GetMaxHealth() * 0.02f));
        // A companion already injured keeps its original deadline; being knocked down again does
        // not extend it.
        if (!CompanionZdo.IsInjured(zdo))
        {
            // Stored as network-time ticks, so every client compares against the same clock.
            CompanionZdo.SetInjuredUntil(zdo, (ZNet.instance.GetTime().AddMinutes(_injuryMinutes.Value)).Ticks);
        }
        return false;
    }

    /// <summary>When a companion really dies, its gear and pouch are dropped where it fell and its
    /// owner is told.</summary>
    public static void OnDeath(Character character)
    {
        // Only the owning client drops the items, so they are not duplicated across clients.
        var zdo = character.m_nview != null ? character.m_nview.GetZDO() : null;
        if (zdo == null || !character.m_nview.IsOwner() || !CompanionZdo.IsCompanion(zdo))
        {
            return;
        }
        PetGear.DropAll(zdo, character.transform.position);
        // The pouch spills one unit above the body so the items do not start inside the ground.
        Pouch.Empty(zdo, null, character.transform.position + Vector3.up);

        // Every client hears of it; only the owner's acts on it.
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, DiedRpc, CompanionZdo.Owner(zdo), CompanionZdo.CompanionId(zdo), CompanionText.Name(zdo));
    }

    /// <summary>The routed half of <see cref="OnDeath"/>, on the owner's client.</summary>
    public static void RPC_Died(long sender, long owner, string companionId, string name)
    {
        var player = Player.m_localPlayer;
        // Every client receives the call; all but the owner's stop here.
        if (player == null || player.GetPlayerID() != owner)
        {
            return;
        }
        // The active companion's record is forgotten. Otherwise the roster entry is removed and
        // home tracking stopped. With neither match, no message is shown.
        var record = CompanionKeeper.Record(player);
        if (record != null && record.Id == companionId)
        {
            CompanionKeeper.Forget(player);
        }
        else if (PetRoster.Remove(player, companionId))
        {
            HomeKeeper.Untrack(companionId);
        }
        else
        {
            return;
        }
        player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$bondedcompanion_died", name));
    }

    /// <summary>Gets an injured companion back up once its injury time has passed.</summary>
    public static void UpdateRecovery(MonsterAI ai, ZDO zdo)
    {
        var until = CompanionZdo.InjuredUntil(zdo);
        // Zero means not injured; otherwise nothing happens until network time reaches the stored
        // deadline.
        if (until == 0 || ZNet.instance.GetTime().Ticks < until)
        {
            return;
        }
        Recover(ai.m_character, zdo, _recoveredHealth.Value);
    }

    /// <summary>A fed injured companion gets back on its feet, at the fed share of its health.</summary>
    public static void HealFromFood(Character character, ZDO zdo)
    {
        Recover(character, zdo, _fedHealth.Value);
    }

    /// <summary>How fast a companion may go right now: slowed while injured.</summary>
    public static float SpeedFactor(Character character)
    {
        // Injured companions move at the configured share of normal speed; 0.6 means 60%.
        if (!IsInjured(character))
        {
            return 1f;
        }
        return _injuredSpeed.Value;
    }

    private static void Recover(Character character, ZDO zdo, float healthShare)
    {
        // The mark is cleared first, so the companion is no longer injured even if its health
        // already exceeds the share.
        CompanionZdo.SetInjuredUntil(zdo, 0);
        var floor = character.GetMaxHealth() * healthShare;
        // Health is only raised, never lowered. With a max of 200 and a share of 0.25 the floor is
        // 50, and a companion already at 80 keeps 80.
        if (character.GetHealth() < floor)
        {
            character.SetHealth(floor);
        }
    }
}
