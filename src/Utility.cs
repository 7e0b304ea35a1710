/*
 * Static helpers for the lich and book stealing. At startup it takes the psychic amplifier off the
 * lich mutant's list of hediffs to remove, so the amplifier granted by Hediff_Lich isn't on that
 * list. IsLich tests the mutant type. GetClosestBookToTake finds the nearest reachable, reservable
 * bookshelf user. IsBookValid decides whether a book can still be taken.
 */
using RimWorld;
using Verse;
using Verse.AI;

namespace AnomalyLich;

[StaticConstructorOnStartup]
public static class Utility
{
    static Utility()
    {
        LichMutantPatch();
    }

    private static void LichMutantPatch()
    {
        MutantDefOfLocal.Lich.removesHediffs?.RemoveAll(x => x == HediffDefOf.PsychicAmplifier);
    }

    public static bool IsLich(this Pawn pawn)
    {
        return pawn.IsMutant && pawn.mutant.Def == MutantDefOfLocal.Lich;
    }

    public static Thing GetClosestBookToTake(Pawn pawn)
    {
        if (!pawn.Spawned)
        {
            return null;
        }

        // Candidates are bookshelf users. For a spawned shelf, IsBookValid comes down to the
        // reserve and reach checks in its Spawned branch.
        var thing = GenClosest.ClosestThingReachable(pawn.Position, pawn.Map,
            ThingRequest.ForGroup(ThingRequestGroup.BookshelfUser), PathEndMode.ClosestTouch,
            TraverseParms.For(pawn), validator: x =>
            {
                if (!pawn.CanReserve(x))
                {
                    return false;
                }

                return IsBookValid(x, pawn);
            });
        return thing;
    }

    public static bool IsBookValid(Thing book, Pawn pawn, bool ignoreReachability = false)
    {
        if (book == null || book.Destroyed)
        {
            return false;
        }

        // A book the pawn already carries counts as valid without any reservation or reach check.
        if ( pawn.carryTracker.CarriedThing == book)
        {
            return true;
        }

        if (book.Spawned)
        {
            if (!pawn.CanReserve(book))
            {
                return false;
            }

            // ignoreReachability skips only the path check; reservation is always checked.
            if (!ignoreReachability && !pawn.CanReach(book, PathEndMode.Touch, Danger.Deadly))
            {
                return false;
            }

            return true;
        }

        // An unspawned book inside a spawned bookcase is judged by the bookcase, which must be
        // reservable and reachable at its interaction cell.
        if (book.ParentHolder is Building_Bookcase { Spawned: true } bookcase)
        {
            if (!pawn.CanReserve(bookcase))
            {
                return false;
            }

            if (!ignoreReachability && !pawn.CanReach(bookcase, PathEndMode.InteractionCell, Danger.Deadly))
            {
                return false;
            }

            return true;
        }

        // Any other unspawned book, such as one carried by another pawn, is rejected.
        return false;
    }
}
