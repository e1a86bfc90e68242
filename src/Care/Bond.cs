/*
 * Derives the bond level from the companion's stored experience and turns that level into stat
 * multipliers. Experience enters through AddXp: from kills via OnDeath, from time following via
 * AddTimeTogether, and from callers using the public per-event constants. AddXp writes only on the
 * ZDO's owner and scales the gain by the configured rate and the companion's charms. Level walks
 * the XpForLevel thresholds up to the configured maximum. BindConfig must run before Level,
 * IsMaxLevel or the factors, which read the entries it creates.
 */
using BepInEx.Configuration;
using BondedCompanion.Gear;
using BondedCompanion.Companion;
using BondedCompanion.Behaviour;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BondedCompanion.Care
{
    /// <summary>
    /// The experience that measures the bond, and what is gained from it.
    /// </summary>
    internal static class Bond
    {
        /// <summary>
		/// Experience points for owning the companion, per in-game minute.
		/// </summary>
		public const float TimeXpPerMinute = 1f;

		/// <summary>
		/// Experience points for one tier for food.
		/// </summary>
		public const float FeedXpPerTier = 2f;

		/// <summary>
		/// Experience points for a pat.
		/// </summary>
		public const float PetXp = 3f;

		/// <summary>
		/// Experience points for a rest in a sheltered bed.
		/// </summary>
		public const float RestXp = 5f;

		/// <summary>
		/// Experience points per HP of the enemy that dies nearby.
		/// </summary>
		private const float KillXpPerHealth = 0.02f;

		/// <summary>
		/// Maximum distance between the companion and a dead enemy to count it.
		/// </summary>
		private const float KillRange = 30f;

	    /// <summary>
	    /// The highest bond level, on the server and synced onto everyone else.
	    /// </summary>
	    private static ConfigEntry<int> _maxLevel;

	    /// <summary>
	    /// How fast the bond grows, for everything that gains experience for it.
	    /// </summary>
	    private static ConfigEntry<float> _xpRate;

	    /// <summary>
	    /// Extra health, per bond level above the first, as a fraction of the base.
	    /// </summary>
	    private static ConfigEntry<float> _healthPerLevel;

	    /// <summary>
	    /// Extra attack, per bond level above the first, as a fraction of the base.
	    /// </summary>
	    private static ConfigEntry<float> _damagePerLevel;

	    /// <summary>
	    /// How much stronger buffs and cleaning cantrips get, per bond level above the first.
	    /// </summary>
	    private static ConfigEntry<float> _buffPerLevel;

	    /// <summary>
	    /// How much experience the first bond level costs.
	    /// </summary>
	    public const float Level1Xp = 25f;

	    /// <summary>
	    /// The bond level at which the first perks are unlocked.
	    /// </summary>
	    public const int PerksLevel = 1;

	    /// <summary>
	    /// Registers the bond settings, synced with the server.
	    /// </summary>
	    public static void BindConfig(ConfigFile config)
	    {
		    // Jotunn treats IsAdminOnly entries as set by the server admin and synced to clients.
		    var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
		    _maxLevel = config.Bind("Bond", "Max Level", 10,
			    new ConfigDescription("The highest bond level. (Synced with server)",
				    new AcceptableValueRange<int>(1, 30), admin));
		    _xpRate = config.Bind("Bond", "Experience Rate", 1f,
			    new ConfigDescription("How fast the bond grows, compared with normal. (Synced with server)",
				    new AcceptableValueRange<float>(0.1f, 10f), admin));
		    _healthPerLevel = config.Bind("Bond", "Health Per Level", 0.10f,
			    new ConfigDescription("Extra maximum health for the companion for each bond level above 1. (Synced with server)",
				    new AcceptableValueRange<float>(0f, 0.5f), admin));
		    _damagePerLevel = config.Bind("Bond", "Damage Per Level", 0.03f,
			    new ConfigDescription("Extra damage for the companion for each bond level above 1. (Synced with server)",
				    new AcceptableValueRange<float>(0f, 0.5f), admin));
		    _buffPerLevel = config.Bind("Bond", "Buff Strength Per Level", 0.05f,
			    new ConfigDescription("How much stronger the buffs from petting get for each bond level above 1. (Synced with server)",
				    new AcceptableValueRange<float>(0f, 0.5f), admin));
	    }

	    /// <summary>
		/// The experience needed to reach the given bond level: level 1 costs <see cref="Level1Xp"/>, each after it more.
		/// </summary>
		public static float XpForLevel(int level)
		{
			// The threshold is a total, not a per-level cost. Level 1 is a flat 25; from level 2
			// it is 100·(level−1)^1.5, so level 2 needs 100, level 3 ≈ 282.8 and level 4 ≈ 519.6.
			return level <= 0 ? 0f : level == 1 ? Level1Xp : 100f * Mathf.Pow(level - 1, 1.5f);
		}

	    /// <summary>
	    /// How far along the next bond level the companion is, between 0 and 1.
	    /// At the top, it's always full.
	    /// </summary>
	    public static float LevelProgress(ZDO zdo)
	    {
		    int level = Level(zdo);
		    if (IsMaxLevel(level)) return 1f;

		    float from = XpForLevel(level);
		    float to = XpForLevel(level + 1);
		    // The fraction between the current and next thresholds: 190 xp at level 2 gives
		    // (190−100)/(282.8−100) ≈ 0.49. The to ≤ from check avoids a division by zero.
		    return to <= from ? 1f : Mathf.Clamp01((CareZdo.BondXp(zdo) - from) / (to - from));
	    }

	    /// <summary>
	    /// Whether the companion's first perks have been earned yet.
	    /// </summary>
	    public static bool PerksUnlocked(ZDO zdo) { return Level(zdo) >= PerksLevel; }

	    /// <summary>
		/// The bond level of the given experience, up to the configured maximum.
		/// </summary>
		public static int Level(float xp)
		{
			int level = 0;
			while (level < _maxLevel.Value && xp >= XpForLevel(level + 1)) level++;
			return level;
		}

	    /// <summary>
		/// The bond level of a companion, up to the configured maximum.
		/// </summary>
		public static int Level(ZDO zdo) { return Level(CareZdo.BondXp(zdo)); }

	    /// <summary>
	    /// Whether a bond level is the highest the config allows.
	    /// </summary>
	    public static bool IsMaxLevel(int level) { return level >= _maxLevel.Value; }

	    /// <summary>
		/// Adds experience to a companion, on its owner only.
		/// Multiplied by the experience rate and the companion's charms.
		/// </summary>
		public static void AddXp(ZDO zdo, float xp)
		{
			// Only the owning client adds the gain; zero or negative gains are ignored.
			if (zdo == null || !zdo.IsOwner() || xp <= 0f) return;
			// A rest of 5 xp at rate 2 with a charm factor of 1 adds 10.
			CareZdo.SetBondXp(zdo, CareZdo.BondXp(zdo) + xp * _xpRate.Value * PetCharms.BondFactor(zdo));
		}

		/// <summary>
		/// The multiplier for a companion's maximum health, for its current bond level.
		/// </summary>
		public static float HealthFactor(int level) { return 1f + _healthPerLevel.Value * Mathf.Max(0, level - 1); }

		/// <summary>
		/// The multiplier for the companion's attack, for its current bond level.
		/// </summary>
		public static float DamageFactor(int level) { return 1f + _damagePerLevel.Value * Mathf.Max(0, level - 1); }

		/// <summary>
		/// The multiplier for buffs and cleaning cantrips, for a bond level.
		/// </summary>
		public static float BuffScale(int level) { return 1f + _buffPerLevel.Value * Mathf.Max(0, level - 1); }

		/// <summary>
		/// For each enemy that dies near a companion owned here, killed by that companion or its owner,
		/// the companion gains experience.
		/// </summary>
	    public static void OnDeath(Character dead)
	    {
		    // The deaths of players and tames give nothing, and neither does a death with no
		    // recorded last hit.
		    if (dead.IsPlayer() || dead.IsTamed() || dead.m_lastHit == null) return;

		    Character attacker = dead.m_lastHit.GetAttacker();
		    if (attacker == null) return;

		    // At least 1 per kill, before rate and charms: a 200 HP enemy gives 4, and a 30 HP one
		    // gives 0.6, raised to 1.
		    float gain = Mathf.Max(1f, dead.GetMaxHealth() * KillXpPerHealth);
		    foreach (Character character in Character.GetAllCharacters())
		    {
			    // Only characters whose ZDO this client owns are considered, matching AddXp's
			    // owner check. Injured companions, companions at home and any more than KillRange
			    // away get nothing.
			    ZDO czdo = character.m_nview != null && character.m_nview.IsOwner() ? character.m_nview.GetZDO() : null;
			    if (czdo == null || !CompanionZdo.IsCompanion(czdo) || CompanionZdo.IsInjured(czdo) || CompanionZdo.IsHome(czdo)
			        || Vector3.Distance(character.transform.position, dead.transform.position) > KillRange) continue;
			    
			    // Killed by the companion itself or by its owner.
			    bool mine = attacker == character || (attacker is Player player && player.GetPlayerID() == CompanionZdo.Owner(czdo));
			    if (mine) AddXp(czdo, gain);
		    }
	    }

	    /// <summary>
	    /// Time spent following you counts towards the bond: only while it follows and isn't injured,
	    /// and you're alive, nearby and outside any base.
	    /// </summary>
	    public static void AddTimeTogether(MonsterAI ai, ZDO zdo, float seconds)
	    {
		    if (CompanionZdo.Order(zdo) != CompanionOrder.Follow || CompanionZdo.IsInjured(zdo)) return;
		    Player player = CompanionBrain.FindOwner(zdo);
		    // KillRange doubles as the "nearby" distance. No time counts while the owner is inside
		    // a player base area.
		    if (player == null || player.IsDead() || Vector3.Distance(player.transform.position, ai.transform.position) > KillRange
		                   || EffectArea.IsPointInsideArea(player.transform.position, EffectArea.Type.PlayerBase, 1f) != null) return;
		    // Seconds become minutes: 30 s gives 0.5 before AddXp's multipliers.
		    AddXp(zdo, seconds / 60f * TimeXpPerMinute);
	    }

	    
    }
}
