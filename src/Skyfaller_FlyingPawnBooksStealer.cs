/*
 * Skyfaller that lands its carried pawn, readies its render tree, forces the book-stealing mental
 * state and turns it east. With no pawn it spawns nothing.
 */
using RimWorld;
using Verse;

namespace AnomalyLich;

public class Skyfaller_FlyingPawnBooksStealer : Skyfaller_FlyingPawn
{
    protected override void SpawnThings()
    {
        var pawn = Pawn;
        if (pawn == null)
        {
            return;
        }

        GenSpawn.Spawn(pawn, Position, Map);
        pawn.Drawer?.renderer?.renderTree?.EnsureInitialized(PawnRenderFlags.None);
        pawn.mindState.mentalStateHandler.TryStartMentalState(MentalStateDefOfLocal.StealBooks, null, true, true);
        pawn.Rotation = Rot4.East;
    }
}
