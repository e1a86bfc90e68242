/*
 * Keeps tame companions out of water deeper than they can wade and checks paths for such water.
 * AfterMoveTowards and IsWaterBetween both compare Depth, the height of liquid above solid ground
 * at a point, with WadeDepth, a limit taken from the character's collider height and swim depth.
 */
using BondedCompanion.Riding;
using UnityEngine;

namespace BondedCompanion.Behaviour;

// Companions stop at the water's edge instead of wading in deeper than they can stand.

internal static class WaterAvoidance
{
    private const float LookAhead = 1f;        // distance checked ahead of the body's edge
    private const float WadeShare = 0.35f;     // share of their height they may stand in water
    private const float CrossingStep = 2f;     // a path between two points is checked every two meters

    public static void AfterMoveTowards(BaseAI ai)
    {
        Character c = ai.m_character;
        Vector3 dir = c.GetMoveDir();
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f || RideControls.IsRidden(ai) || CompanionBrain.CompanionZdoOf(ai) == null)
            return;
        Vector3 pos = c.transform.position;
        float ahead = Depth(pos + dir.normalized * (c.GetRadius() + LookAhead));
        // Both tests must pass before stopping, so a companion already standing in deep water can
        // still move toward shallower water.
        if (ahead > WadeDepth(c) && ahead > Depth(pos))
            ai.StopMoving(); // at the water's edge rather than in it
    }

    // Is there water deeper than the character can wade between two points?
    public static bool IsWaterBetween(Vector3 from, Vector3 to, Character character)
    {
        float threshold = character != null ? WadeDepth(character) : 1.4f;
        int steps = Mathf.CeilToInt(Utils.DistanceXZ(from, to) / CrossingStep);
        // Starting at 1 and stopping below steps skips both endpoints: a 5 m path gives three
        // steps, sampled at one third and two thirds of the way.
        for (int i = 1; i < steps; i++)
        {
            if (Depth(Vector3.Lerp(from, to, (float)i / steps)) > threshold)
                return true;
        }
        return false;
    }

    // True when liquid stands more than 0.3 m above the given ground point.
    public static bool IsWet(Vector3 ground)
    {
        return Floating.GetLiquidLevel(ground + Vector3.up * 0.1f, 1f, LiquidType.All) > ground.y + 0.3f;
    }

    private static float WadeDepth(Character character)
    {
        // A 2 m collider gives 0.7, kept between 0.3 and the swim depth less 0.6, and never below
        // 0.3.
        return Mathf.Clamp((character.m_collider != null ? character.m_collider.height : 1.5f) * WadeShare, 0.3f, Mathf.Max(0.3f, character.m_swimDepth - 0.6f));
    }

    private static float Depth(Vector3 point)
    {
        float ground = ZoneSystem.instance.GetSolidHeight(point);
        float surface = Floating.GetLiquidLevel(new Vector3(point.x, ground + 0.1f, point.z), 1f, LiquidType.All);
        return Mathf.Max(0f, surface - ground);
    }
}
