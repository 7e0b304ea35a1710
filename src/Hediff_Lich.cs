/*
 * Condition that marks the lich. It keeps a book effect attached to the pawn. On creation it
 * grants a psychic amplifier at the highest psylink level and a title in the Horax cult faction.
 * On death it drops a skull trophy and the pawn's gear, strikes lightning where the body lies and
 * sends a positive letter.
 */
using RimWorld;
using Verse;

namespace AnomalyLich;

public class Hediff_Lich : HediffWithComps
{
    private Effecter effecter;

    public override void Tick()
    {
        base.Tick();
        // The effecter is created lazily, so it exists whichever of Tick or Notify_Spawned runs
        // first.
        if (effecter == null)
        {
            effecter = EffecterDefOfLocal.LichBook.SpawnAttached(pawn, pawn.Map);
        }

        effecter.EffectTick(pawn, pawn);
    }

    public override void Notify_Spawned()
    {
        base.Notify_Spawned();
        if (effecter == null)
        {
            effecter = EffecterDefOfLocal.LichBook.SpawnAttached(pawn, pawn.Map);
        }
    }

    public override void PostMake()
    {
        base.PostMake();
        // The amplifier goes on the brain and is raised to the highest psylink level the pawn can
        // have.
        var psychicAmplifier = HediffMaker.MakeHediff(HediffDefOf.PsychicAmplifier, pawn,
            pawn.health.hediffSet.GetBrain()) as Hediff_Level;
        pawn.health.AddHediff(psychicAmplifier);
        psychicAmplifier.SetLevelTo(PawnUtility.GetMaxPsylinkLevel(pawn));

        pawn.royalty.SetTitle(Faction.OfHoraxCult, RoyalTitleDefOfLocal.Duke, false, false, false);
    }

    public override void Notify_PawnDied(DamageInfo? dinfo, Hediff culprit = null)
    {
        effecter?.ForceEnd();
        // Held position and map are used, so the drops, strike and letter still land at the body's
        // place when it sits inside a holder.
        EffecterDefOfLocal.LichDeath.Spawn(pawn.PositionHeld, pawn.MapHeld);
        var thing = ThingMaker.MakeThing(ThingDefOfLocal.Apparel_LichSkull);
        GenPlace.TryPlaceThing(thing, pawn.PositionHeld, pawn.MapHeld,
            ThingPlaceMode.Near);
        pawn.apparel?.DropAll(pawn.PositionHeld);
        pawn.equipment?.DropAllEquipment(pawn.PositionHeld);
        pawn.MapHeld.weatherManager.eventHandler.AddEvent(new WeatherEvent_LightningStrike(
            pawn.MapHeld, pawn.PositionHeld));
        Find.LetterStack.ReceiveLetter("AnomalyLich.Hediff_Lich.LichKilledLabel".Translate(),
            "AnomalyLich.Hediff_Lich.LichKilledDesc".Translate(), LetterDefOf.PositiveEvent,
            new LookTargets(pawn.PositionHeld, pawn.MapHeld));
        base.Notify_PawnDied(dinfo, culprit);
    }
}
