/*
 * Each tick, while its pawn is awake, spawned and not in pain shock, gives a hediff to nearby
 * pawns and keeps it alive. With the same-faction option on and a faction present, only shamblers
 * of that faction are candidates; otherwise every pawn on the map is. A target within range gets
 * the hediff on its brain if it lacks one, linked back to the source, and its disappear timer is
 * reset to 5 ticks. The hediff therefore fades soon after the target leaves range or the source
 * stops ticking.
 */
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace AnomalyLich;

public class HediffComp_GiveHediffsInRangeLich : HediffComp_GiveHediffsInRange
{
    private Mote mote;

    public override void CompPostTick(ref float severityAdjustment)
    {
        if (!parent.pawn.Awake() || parent.pawn.health == null ||
            parent.pawn.health.InPainShock || !parent.pawn.Spawned)
        {
            return;
        }

        // With the hide option on and the pawn undrafted, the mote is neither made nor maintained.
        if (!Props.hideMoteWhenNotDrafted || parent.pawn.Drafted)
        {
            // A mote that has been destroyed is replaced with a new attached overlay.
            if (Props.mote != null && (mote == null || mote.Destroyed))
            {
                mote = MoteMaker.MakeAttachedOverlay(parent.pawn, Props.mote, Vector3.zero);
            }

            mote?.Maintain();
        }

        var pawns = !Props.onlyPawnsInSameFaction || parent.pawn.Faction == null
            ? parent.pawn.Map.mapPawns.AllPawns
            : parent.pawn.Map.mapPawns.PawnsInFaction(parent.pawn.Faction).Where(x => x.IsShambler).ToList();
        foreach (var pawn in pawns)
        {
            // The dead, the source itself, pawns beyond range and pawns the targeting parameters
            // reject are skipped.
            if (pawn.Dead || pawn.health == null || pawn == parent.pawn ||
                !(pawn.Position.DistanceTo(parent.pawn.Position) <= Props.range) ||
                !Props.targetingParameters.CanTarget(pawn))
            {
                continue;
            }

            var hediff = pawn.health.hediffSet.GetFirstHediffOfDef(Props.hediff);
            if (hediff == null)
            {
                // A new hediff starts at the configured severity, and a link comp, if present,
                // draws a line back to the source.
                hediff = pawn.health.AddHediff(Props.hediff, pawn.health.hediffSet.GetBrain());
                hediff.Severity = Props.initialSeverity;
                var linkable = hediff.TryGetComp<HediffComp_Link>();
                if (linkable != null)
                {
                    linkable.drawConnection = true;
                    linkable.other = parent.pawn;
                }
            }

            var hediffCompDisappears = hediff.TryGetComp<HediffComp_Disappears>();
            if (hediffCompDisappears == null)
            {
                Log.Error(
                    "HediffComp_GiveHediffsInRange has a hediff in props which does not have a HediffComp_Disappears");
            }
            else
            {
                // The timer is reset every tick the target qualifies, so it only runs out once the
                // target stops qualifying.
                hediffCompDisappears.ticksToDisappear = 5;
            }
        }
    }
}
