/*
 * Tracks how well fed each companion is and feeds it by hand. BeforeLookForFood and
 * AfterLookForFood set and clear _injuredLooking around a food search, and IsHungry reads it, so
 * an injured companion searches even when it's fed. Feed takes one item from the player and stores
 * its prefab name in _handFed only while it calls OnConsumedItem(null). OnAte falls back to that
 * name when it gets no ItemDrop. OnAte then records the well-fed tier and expiry in the ZDO, helps
 * an injured companion heal, and adds bond experience.
 */
using BepInEx.Configuration;
using BondedCompanion.Behaviour;
using BondedCompanion.Companion;
using UnityEngine;

namespace BondedCompanion.Care
{
  /// <summary>Feeding a companion, vanilla's way.</summary>
  /// <remarks>
  /// A fed companion heals faster and has a bit more health for a while.
  /// Food of the same or a higher tier replaces what it's already fed on.
  /// </remarks>
  internal static class Feeding
  {
    /// <summary>
    /// Sets the well-fed duration per tier, read by WellFedSeconds and by OnAte. At the default 10,
    /// tier 2 food lasts 20 minutes, or 1200 seconds.
    /// </summary>
    private static ConfigEntry<float> _minutesPerTier;
    /// <summary>
    /// Used by HealthFactor. At the default 0.1, tier 3 gives a factor of 1.3.
    /// </summary>
    private static ConfigEntry<float> _healthPerTier;

    // What's being fed by hand right now: OnConsumedItem gets no ItemDrop then,
    // so this is the only place the food still has a name.
    private static string _handFed;

    // While an injured companion looks for food, it counts as hungry (see IsHungry),
    // even when it's well fed.
    private static Tameable _injuredLooking;

    /// <summary>
    /// Must run before any other member, since they all read these entries' Value without a null
    /// check.
    /// </summary>
    public static void BindConfig(ConfigFile config)
    {
      ConfigurationManagerAttributes admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
      _minutesPerTier = config.Bind("Care", "Well Fed Minutes Per Tier", 10f,
        new ConfigDescription("How long food keeps the companion well fed, for each tier of the food (1-3). (Synced with server)",
        new AcceptableValueRange<float>(1f, 60f), admin));
      _healthPerTier = config.Bind("Care", "Well Fed Health Per Tier", 0.1f,
        new ConfigDescription("Extra maximum health while well fed, for each tier of the food. It also heals 1 + tier times as fast. (Synced with server)",
        new AcceptableValueRange<float>(0f, 1f), admin));
    }

    public static void BeforeLookForFood(MonsterAI ai)
    {
      Tameable tameable = ai.m_tamable;
      ZNetView nview = tameable != null ? tameable.m_nview : null;
      // Any companion that isn't injured, and any creature that isn't a companion, clears the
      // field, so nothing is left over from an earlier search.
      _injuredLooking = nview != null && nview.IsValid() && nview.GetZDO().IsCompanion() && nview.GetZDO().IsInjured() ? tameable : null;
    }

    /// <summary>
    /// Without this, IsHungry would keep reporting the last injured searcher as hungry after its
    /// search.
    /// </summary>
    public static void AfterLookForFood() => _injuredLooking = null;

    /// <summary>Whether a companion is hungry; null when it isn't a companion.</summary>
    public static bool? IsHungry(Tameable tameable)
    {
      ZNetView nview = tameable.m_nview;
      ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
      // A companion is hungry when its well-fed tier is 0 or it is the injured one searching now.
      // Anything that isn't a companion gives null.
      if (zdo != null && zdo.IsCompanion())
        return tameable == _injuredLooking || CareZdo.WellFedTier(zdo) == 0;
      return null;
    }

    /// <summary>
    /// Tier 3 at 10 minutes per tier gives 3 × 10 × 60 = 1800 seconds.
    /// </summary>
    public static float WellFedSeconds(int tier) => tier * _minutesPerTier.Value * 60f;

    /// <summary>
    /// Tier 2 at 0.1 per tier gives 1.2.
    /// </summary>
    public static float HealthFactor(int tier) => 1f + _healthPerTier.Value * tier;

    public static void OnAte(Tameable tameable, ItemDrop food)
    {
      ZNetView nview = tameable.m_nview;
      // Only the ZDO's owner records the meal, so a meal is counted once, on one machine.
      if (nview == null || !nview.IsValid() || !nview.IsOwner() || !nview.GetZDO().IsCompanion()) return;

      ZDO zdo = nview.GetZDO();
      // The name comes from the dropped food, or from _handFed when fed by hand. The tier is
      // clamped to at least 1, so food Diet ranks 0 still counts as tier 1.
      int tier = Mathf.Max(1, Diet.Tier(Utils.GetPrefabName(tameable.gameObject), food != null ? Utils.GetPrefabName(food.gameObject) : _handFed));
      // Equal or higher tier replaces the meal and restarts its timer. If a companion on tier 3
      // then eats tier 1, the tier and expiry are left alone, but it still gets XP below.
      if (tier >= CareZdo.WellFedTier(zdo))
        CareZdo.SetWellFed(zdo, tier, CareZdo.Until(tier * _minutesPerTier.Value * 60f));

      // An injured companion heals from food too.
      if (zdo.IsInjured() && tameable.TryGetComponent(out Character character))
        Injury.HealFromFood(character, zdo);

      // Every meal earns 2 XP per tier, so tier 3 gives 6, even when the tier wasn't replaced.
      Bond.AddXp(zdo, Bond.FeedXpPerTier * tier);
    }

    /// <summary>Tries to feed a hovering item to a companion; true when it ate.</summary>
    public static bool Feed(Tameable tameable, Humanoid user, ItemDrop.ItemData item)
    {
      ZNetView nview = tameable.m_nview;
      MonsterAI ai = tameable.m_monsterAI;
      string prefab = Utils.GetPrefabName(tameable.gameObject);
      // Returns false before touching the inventory, so food the companion won't eat is never
      // spent.
      if (nview == null || !nview.IsValid() || ai == null || !nview.GetZDO().IsCompanion() || !Diet.Eats(ai, prefab, item)) return false;

      // Claimed before the item is consumed, because OnAte only writes as owner.
      nview.ClaimOwnership();   // it levels up from eating

      user.GetInventory().RemoveOneItem(item);
      // An item with no drop prefab leaves an empty name for Diet.Tier.
      _handFed = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
      // The finally clears _handFed even if consumption throws, so a later call with no ItemDrop
      // can't pick up this name.
      try { tameable.OnConsumedItem(null); }
      finally { _handFed = null; }

      // The consume effect only plays for characters that are Humanoids. The animation trigger
      // below always fires.
      if (ai.m_character is Humanoid humanoid)
        humanoid.m_consumeItemEffects.Create(tameable.transform.position, Quaternion.identity, null, 1f);
      ai.m_animator.SetTrigger("consume");

      // The tier is worked out again, with the same clamp as OnAte, only to name it in the
      // message.
      int tier = Mathf.Max(1, Diet.Tier(prefab, item.m_dropPrefab != null ? item.m_dropPrefab.name : ""));
      user.Message(MessageHud.MessageType.Center,
        Localization.instance.Localize("$bondedcompanion_ate", tameable.GetHoverName(), Localization.instance.Localize(item.m_shared.m_name),
          Localization.instance.Localize("$bondedcompanion_tier_" + tier)));
      return true;
    }
  }
}
