/*
 * Three lich ability effects: raising corpses as shamblers, a lightning strike and a crow swarm.
 * The raise effect only accepts the caster itself and needs at least three corpses within ability
 * range. It then turns every corpse in that radius into a shambler in the caster's lord. For AI
 * casts, the lightning and crow effects target only hostiles and only unroofed cells. The crow
 * effect drops 3 or 4 crows around a target pawn and sets them on it.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace AnomalyLich;

public class CompAbilityEffect_ShamblersRaise : CompAbilityEffect
{
    public override bool CanApplyOn(LocalTargetInfo target, LocalTargetInfo dest)
    {
        // Only the caster itself is a valid target, matching the self-cast job giver.
        if (target != parent.pawn)
        {
            return false;
        }
        if (!base.CanApplyOn(target, dest))
        {
            return false;
        }

        // Counting stops at the third corpse within the ability range. Example: with range 10 and
        // corpses 4, 7 and 12 cells away, only two count, so the cast is refused.
        var count = 0;
        var corpses = parent.pawn.Map.listerThings.ThingsInGroup(ThingRequestGroup.Corpse);
        foreach (Corpse corpse in corpses)
        {
            if (corpse.Position.InHorDistOf(parent.pawn.Position, parent.def.verbProperties.range))
            {
                count++;
                if (count >= 3)
                {
                    return true;
                }
            }
        }

        return false;
    }

    public override void Apply(LocalTargetInfo target, LocalTargetInfo dest)
    {
        base.Apply(target, dest);
        var lord = parent.pawn.lord;
        // The radial cells include the center, so a corpse under the caster is raised too.
        foreach (IntVec3 cell in GenRadial.RadialCellsAround(target.Cell, parent.def.verbProperties.range, true))
        {
            var thingList = cell.GetThingList(parent.pawn.Map);
            // The list is walked from the end, so changes to the cell's contents during
            // resurrection don't skip an entry.
            for (int i = thingList.Count - 1; i >= 0; i--)
            {
                Thing thing = thingList[i];
                if (thing is not Corpse corpse)
                {
                    continue;
                }
                var pawn = corpse.InnerPawn;
                pawn.ResurrectAsShambler();
                // Raised shamblers join the caster's lord when it has one.
                lord?.AddPawn(pawn);
            }
        }
    }
}

public class CompAbilityEffect_Lightning : CompAbilityEffect_OnlyTargetHostiles
{
    public override bool AICanTargetNow(LocalTargetInfo target)
    {
        // The AI won't aim lightning at a roofed cell.
        if (target.Cell.Roofed(parent.pawn.Map))
        {
            return false;
        }
        return base.AICanTargetNow(target);
    }

    public override void Apply(LocalTargetInfo target, LocalTargetInfo dest)
    {
        // base.Apply runs first, then a single strike lands on the target cell.
        base.Apply(target, dest);
        parent.pawn.Map.weatherManager.eventHandler.AddEvent(new WeatherEvent_LightningStrike(
            parent.pawn.Map, target.Cell));
    }
}

public class CompAbilityEffect_CrowsAttack : CompAbilityEffect_OnlyTargetHostiles
{
    public override bool AICanTargetNow(LocalTargetInfo target)
    {
        if (target.Cell.Roofed(parent.pawn.Map))
        {
            return false;
        }
        return base.AICanTargetNow(target);
    }

    public override void Apply(LocalTargetInfo target, LocalTargetInfo dest)
    {
        // Only pawn targets get crows; a bare cell does nothing.
        if (target.Pawn == null)
        {
            return;
        }

        // The bound is re-rolled on each pass, but only the roll at i = 3 decides. A 3 stops there
        // and a 4 allows one more, so 3 or 4 crows are tried.
        for (int i = 0; i < Rand.RangeInclusive(3, 4); i++)
        {
            var pawn = PawnGenerator.GeneratePawn(PawnKindDefOfLocal.Crow, Faction.OfEntities);
            if (!CellFinder.TryFindRandomCellNear(target.Cell, parent.pawn.Map, 3,
                x => !x.Roofed(parent.pawn.Map), out var spawnPosition)) continue;
            var skyfaller = SkyfallerMaker.MakeSkyfaller(ThingDefOf.FlyerArrival, pawn);
            GenPlace.TryPlaceThing(skyfaller, spawnPosition, parent.pawn.Map,
                ThingPlaceMode.Near);
            parent.pawn.lord?.AddPawn(pawn);
            // Each crow starts a melee attack job right away, and its training and mind-state
            // targets are also set to the same target.
            FloatMenuUtility.GetMeleeAttackAction(pawn, target, out _)?.Invoke();
            pawn.training.attackTarget = target.Thing;
            pawn.mindState.enemyTarget = target.Thing;
        }
    }
}
