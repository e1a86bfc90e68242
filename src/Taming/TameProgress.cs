/*
 * Replaces the game's taming tick with one whose pace depends on the animal's state. StateOf sorts
 * an untamed animal that has eaten at least once into calm, hungry or frightened. Speed turns that
 * state into a multiplier, which rises further when PetHelps finds a matching companion that is
 * away from home and within the animal's taming range. BeforeTamingUpdate applies that multiplier
 * to the remaining time. BindConfig must run before Speed is called, because the two config
 * entries are only assigned there.
 */
using BondedCompanion.Companion;
using BepInEx.Configuration;
using UnityEngine;

namespace BondedCompanion.Taming;

internal static class TameProgress
{
    /// <summary>
    /// How often Tameable.UpdateTaming runs, and how much it removes at once: the base gain is worth TickSeconds of
    /// time a second, which is how vanilla counts the remaining time it shows.
    /// </summary>
    private const float TickSeconds = 3f;

    /// <summary>
    /// Left null until BindConfig runs, and Speed reads it without a check.
    /// </summary>
    private static ConfigEntry<float> _hungrySpeed = null!;
    private static ConfigEntry<float> _petHelpSpeed = null!;

    public static void BindConfig(ConfigFile config)
    {
        // Both entries share one attribute object that marks them admin-only. Their ranges clamp
        // what the config accepts: 0..1 for hungry speed and 1..5 for the helper multiplier.
        var synced = new ConfigurationManagerAttributes { IsAdminOnly = true };
        _hungrySpeed = config.Bind("Taming", "Hungry Speed", 0.5f,
            new ConfigDescription("How fast taming goes on while the animal is hungry, once it has eaten at least" +
                                  " once (vanilla stops: 0). (Synced with server)",
                new AcceptableValueRange<float>(0f, 1f), synced));
        _petHelpSpeed = config.Bind("Taming", "Pet Helps Speed", 2f,
            new ConfigDescription("How much faster taming goes while a follower of the same kind is near the" +
                                  " animal. (Synced with server)",
                new AcceptableValueRange<float>(1f, 5f), synced));
    }

    public enum State
    {
        None,
        Calm,
        Hungry,
        Frightened,
    }

    /// <summary>
    /// What has to be right for taming to go on: the animal has eaten once (fed by the player or a pet at home), and
    /// isn't alerted. Hunger only slows it down.
    /// </summary>
    public static State StateOf(Tameable tameable)
    {
        // None covers every case where neither a bar nor a speed applies: already tamed, no valid
        // network view, or never fed. The view checks come first because HasEaten reads the ZDO
        // without checking it.
        if (tameable.IsTamed() || tameable.m_nview is not { } nview || !nview.IsValid() || !HasEaten(tameable)) return State.None;
        // Alertness is tested before hunger, so an animal that is both alerted and hungry counts
        // as frightened.
        if (tameable.m_monsterAI is { } ai && ai.IsAlerted()) return State.Frightened;
        return tameable.IsHungry() ? State.Hungry : State.Calm;
    }

    /// <summary>The taming speed for the state: vanilla while calm, slower while hungry, nothing while frightened.</summary>
    public static float Speed(Tameable tameable, State state)
    {
        // With the defaults, hungry gives 0.5, and a helping pet lifts that to 0.5 × 2 = 1, the
        // calm pace. Frightened and None give 0.
        float speed = state switch
        {
            State.Calm => 1f,
            State.Hungry => _hungrySpeed.Value,
            _ => 0f,
        };
        // The PetHelps scan over all characters only runs when the speed is above zero.
        return speed > 0f && PetHelps(tameable) ? speed * _petHelpSpeed.Value : speed;
    }

    /// <summary>
    /// A pet of the same kind is near enough that taming it eases doubt: the animal's own taming range is the natural
    /// reading of "near", and the pet must be a companion that isn't at home.
    /// </summary>
    public static bool PetHelps(Tameable tameable)
    {
        // Matching is by prefab name, so only companions of the same creature kind count.
        var name = Utils.GetPrefabName(tameable.gameObject);
        var range = tameable.m_tamingSpeedMultiplierRange;
        foreach (var character in Character.GetAllCharacters())
        {
            // Characters without a valid network view are skipped, since the companion flags are
            // read from the ZDO.
            var zdo = character.m_nview is { } nv && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo == null || !CompanionZdo.IsCompanion(zdo) || CompanionZdo.IsHome(zdo) ||
                Utils.GetPrefabName(character.gameObject) != name ||
                Vector3.Distance(character.transform.position, tameable.transform.position) > range)
                continue;
            return true;
        }

        return false;
    }

    /// <summary>Taming progress in 0..1, for the bar above the animal.</summary>
    public static float Progress(Tameable tameable) => tameable.GetTameness() / 100f;

    /// <summary>
    /// Tameable.UpdateTaming with the speed changed: vanilla taming effect and decay while calm, slower gain while
    /// hungry, nothing while frightened so no effect is wasted. Runs in place of the original.
    /// </summary>
    public static bool BeforeTamingUpdate(Tameable tameable)
    {
        var nview = tameable.m_nview;
        // Only the owner of the network object advances taming. Returning false on every path
        // keeps the original method from running, so peers and tamed animals do nothing.
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || tameable.IsTamed() || tameable.m_monsterAI == null) return false;
        var speed = Speed(tameable, StateOf(tameable));
        // At zero speed nothing happens at all: no soothe effect plays and the despawn flags are
        // left as they were.
        if (speed <= 0f) return false;
        // Once taming makes progress, the creature no longer despawns in daylight and is no longer
        // treated as an event creature.
        tameable.m_monsterAI.SetDespawnInDay(false);
        tameable.m_monsterAI.SetEventCreature(false);
        // With the defaults, a hungry animal loses 3 × 0.5 = 1.5 seconds per tick, and a calm one
        // with a helping pet loses 3 × 2 = 6.
        tameable.DecreaseRemainingTime(TickSeconds * speed);
        // Reaching zero tames the animal at once; otherwise the soothe effect marks the tick.
        if (tameable.GetRemainingTime() <= 0f)
        {
            tameable.Tame();
        }
        else
        {
            tameable.m_sootheEffect.Create(tameable.transform.position, tameable.transform.rotation);
        }

        return false;
    }

    /// <summary>Whether the animal has eaten at least once, which is what taming waits for.</summary>
    private static bool HasEaten(Tameable tameable) =>
        tameable.m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L) != 0L;
}
