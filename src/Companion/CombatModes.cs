/*
 * Defines the companions' combat stances and the standing orders they can be given.
 */
namespace BondedCompanion.Companion;

internal enum CombatMode { Passive, Defensive, Offensive }

internal enum CompanionOrder { Follow, Stay, Guard }
