/*
 * When the player lies down, moves the companion to a free bed near them, and restores its earlier
 * order when they get up. OnLayDown saves the order, guard point and ZDO id in static fields and
 * sets _waiting. OnWake may grant a rest first, then calls GetUp. Both go through Waiting, which
 * returns the saved companion only if it is the one loaded now. The state covers one sleep and is
 * cleared on every GetUp.
 */
using BondedCompanion.Companion;
using HarmonyLib;
using UnityEngine;

namespace BondedCompanion.Care
{
    /// <summary>
    /// Bedtime. When you lie down, the companion stops and lies down by its bed: its shelter is counted where it is
    /// and not where you are. It gets up when you do and goes back to what it was doing.
    /// </summary>
    internal static class Bedtime
    {
	    /// <summary>
	    /// How far the companion may be from your bed and still sleep there.
	    /// </summary>
	    public const float Range = 60f;

	    private static bool _waiting;
	    private static CompanionOrder _order;
	    private static Vector3 _guardPoint;

	    /// <summary>
	    /// When you finish lying down: if the companion is nearby and has a bed that can take it in.
	    /// </summary>
	    public static void OnLayDown(Player player)
	    {
		    ZDO zdo = CompanionKeeper.Current();
		    // _waiting stops a second lie-down from overwriting the saved order with Stay.
		    if (_waiting || zdo == null || CompanionZdo.IsInjured(zdo)
		                 || Vector3.Distance(zdo.GetPosition(), player.transform.position) > Range)
		    {
			    return;
		    }

		    // The bed is searched around the player, within Range.
		    CompanionBed bed = CompanionBed.FindFree(zdo, player.transform.position, Range);
		    if (bed == null) return;

		    _waiting = true;
		    _companion = zdo.m_uid;
		    _order = CompanionZdo.Order(zdo);
		    _guardPoint = CompanionZdo.GuardPoint(zdo);
		    CompanionKeeper.TakeOwnership(zdo);
		    CompanionZdo.SetOrder(zdo, CompanionOrder.Stay, bed.transform.position);
		    CompanionZdo.SetBed(zdo, bed.transform.position);
		    player.Message(MessageHud.MessageType.TopLeft,
			    Localization.instance.Localize("$bondedcompanion_bedtime",
				    CompanionText.Name(zdo)));
	    }

	    /// <summary>
	    /// When you get up. If its bed is sheltered and it's still nearby and not injured, it gets rested,
	    /// as in its own bed. Either way it gets up.
	    /// </summary>
	    public static void OnWake(Player player)
	    {
		    ZDO zdo = Waiting();
		    if (zdo != null)
		    {
			    CompanionBed bed = CompanionBed.At(CompanionZdo.Bed(zdo));
			    if (bed != null && bed.IsSheltered() && !CompanionZdo.IsInjured(zdo)
			                    && Vector3.Distance(zdo.GetPosition(), player.transform.position) <= Range)
			    {
				    Resting.MakeRested(zdo, bed);
			    }
		    }
		    GetUp();
	    }

	    /// <summary>
	    /// Up. If it's still staying by the bed, it goes back to the order it had before you lay down,
	    /// with its guard point.
	    /// </summary>
	    public static void GetUp()
	    {
		    ZDO zdo = Waiting();
		    _waiting = false;
		    _companion = ZDOID.None;
		    // The old order comes back only while it is still Stay. An order given during the
		    // night is kept.
		    if (zdo != null && CompanionZdo.Order(zdo) == CompanionOrder.Stay)
		    {
			    CompanionKeeper.TakeOwnership(zdo);
			    CompanionZdo.SetOrder(zdo, _order, _guardPoint);
		    }
	    }

	    /// <summary>
	    /// Who's waiting for you, among the companions loaded here.
	    /// </summary>
	    private static ZDO Waiting()
	    {
		    ZDO zdo = _waiting ? CompanionKeeper.Current() : null;
		    // The id check keeps a different companion, loaded in the meantime, from getting the
		    // saved order.
		    return zdo != null && zdo.m_uid == _companion ? zdo : null;
	    }

	    private static ZDOID _companion = ZDOID.None;
	}
}
