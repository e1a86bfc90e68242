/*
 * Answers two questions: whether a hit on a piece comes from a tame creature, and whether a
 * piece's area of effect hits a tame creature. The first checks that the piece was placed by a
 * player, then reads the tamed flag from the attacker's ZDO. The second needs fire damage, a tamed
 * Character behind the collider, and a player-placed Piece among the area of effect's parents.
 */
namespace BondedCompanion.Behaviour
{
  /// <summary>
  /// Companions and the base leave each other alone: a tame creature's hits on
  /// player-built pieces, and the fire of player-built pieces on tame creatures,
  /// are recognised here.
  /// </summary>
  internal static class BaseSafety
  {
    /// <summary>
    /// An empty attacker ID, or one with no ZDO, counts as not tame.
    /// </summary>
    private static bool IsTame(ZDOID attacker) => !attacker.IsNone() && (ZDOMan.instance.GetZDO(attacker)?.GetBool(ZDOVars.s_tamed) ?? false);

    public static bool IsTameHitOnBuilt(Piece piece, HitData hit) => piece != null && piece.IsPlacedByPlayer() && IsTame(hit.m_attacker);

    public static bool IsBuiltFireOnTame(Aoe aoe, UnityEngine.Collider collider)
    {
      if (aoe.m_damage.m_fire <= 0f) return false;   // fire only
      UnityEngine.GameObject hit = Projectile.FindHitObject(collider);
      if (hit == null || !hit.TryGetComponent(out Character character) || !character.IsTamed()) return false;

      // Searches the parents, so fire from a child object of a built piece counts as the piece's
      // own.
      Piece piece = aoe.GetComponentInParent<Piece>();
      return piece != null && piece.IsPlacedByPlayer();
    }
  }
}
