/*
 * Incident that places the lich spawner on a map, lays a gray pall over it and sends the standard
 * letter. CellValidator is the shared rule for placement. CanFireNowSub only checks that some
 * valid cell exists. TryFindOptimalLichSpawnPosition prefers the valid book cell with the most
 * books nearby and falls back to a random valid cell when no book sits on one.
 */
using RimWorld;
using Verse;

namespace AnomalyLich;

public class IncidentWorker_LichAttack : IncidentWorker
{
    protected virtual bool CellValidator(Map map, IntVec3 x)
    {
        // A cell must be in bounds, standable, unfogged and unroofed, and must lie outside the
        // 5-cell edge margin.
        if (!(x.InBounds(map) && x.Standable(map) && !x.Fogged(map) && !x.Roofed(map)) || x.CloseToEdge(map, 5))
        {
            return false;
        }

        // A cell already holding a lich spawner is refused, so two spawners can't share one cell.
        if (x.GetFirstThing(map, ThingDefOfLocal.LichSpawner) != null)
        {
            return false;
        }

        var terrain = x.GetTerrain(map);
        if (terrain.IsWater)
        {
            return false;
        }

        return true;
    }

    protected override bool CanFireNowSub(IncidentParms parms)
    {
        if (!base.CanFireNowSub(parms))
        {
            return false;
        }

        if (parms.target is Map map)
        {
            if (CellFinder.TryFindRandomCell(map, x => CellValidator(map, x), out _))
            {
                return true;
            }
        }

        return false;
    }

    protected override bool TryExecuteWorker(IncidentParms parms)
    {
        // Assumes the target is a Map, which CanFireNowSub requires.
        var target = (Map)parms.target;
        if (TryFindOptimalLichSpawnPosition(target, out var optimalPosition))
        {
            var thing = GenSpawn.Spawn(ThingDefOfLocal.LichSpawner, optimalPosition, target);
            MakeGrayPall(target);
            SendStandardLetter(parms, thing);
            return true;
        }

        return false;
    }

    private bool TryFindOptimalLichSpawnPosition(Map map, out IntVec3 bestCell)
    {
        bestCell = IntVec3.Invalid;
        // bestScore starts at 0, and each valid book scores at least 1 by counting itself, so any
        // valid book cell beats the start.
        int bestScore = 0;
        var books = map.listerThings.ThingsInGroup(ThingRequestGroup.Book);
        foreach (var book in books)
        {
            var pos = book.Position;
            if (!CellValidator(map, pos))
            {
                continue;
            }

            // Example: with books at (10,10), (12,10) and (30,30), the first two each score 2 and
            // the third scores 1. (10,10) wins because a later tie doesn't replace it. Nearby
            // books count even if their own cells fail the validator.
            int score = 0;
            foreach (var otherBook in books)
            {
                if (otherBook.Position.InHorDistOf(pos, 8))
                {
                    score++;
                }
            }

            if (score > bestScore)
            {
                bestScore = score;
                bestCell = pos;
            }
        }

        // With no valid book cell, the result comes from a random validator-approved cell. False
        // means neither search found anything.
        return bestCell.IsValid ||
               CellFinder.TryFindRandomCell(map, x => CellValidator(map, x), out bestCell);
    }

    private void MakeGrayPall(Map map)
    {
        // Duration is in ticks: one day.
        var duration = GenDate.TicksPerDay;
        var condition = GameConditionMaker.MakeCondition(GameConditionDefOf.GrayPall, duration);
        map.GameConditionManager.RegisterCondition(condition);
    }
}
