/*
 * Strikes lightning on the target's cell, then makes two tries to find a random unroofed cell
 * within 2 cells and strikes each one found, so up to three strikes land per use.
 */
using RimWorld;
using Verse;

namespace AnomalyLich;

public class CompTargetEffect_Lightning : CompTargetEffect
{
    public override void DoEffectOn(Pawn user, Thing target)
    {
        target.Map.weatherManager.eventHandler.AddEvent(new WeatherEvent_LightningStrike(target.Map, target.Position));
        for (int i = 0; i < 2; i++)
        {
            // A failed search skips that strike, so only one or two strikes may land.
            if (CellFinder.TryFindRandomCellNear(target.Position, target.Map, 2,
                    x => !x.Roofed(target.Map), out var strikeCell))
            {
                target.Map.weatherManager.eventHandler.AddEvent(new WeatherEvent_LightningStrike(target.Map, strikeCell));
            }
        }
    }
}
