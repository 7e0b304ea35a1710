/*
 * Turns the book-stealing mental state's chosen book into a theft job for one item. It gives no
 * job when no book is set, the book was already hauled, or the pawn cannot reserve and reach it.
 */
using RimWorld;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using AnomalyLich.AI.MentalStates;

namespace AnomalyLich.AI.JobGivers
{
    public class JobGiver_StealBooks : ThinkNode_JobGiver
    {
        protected override Job TryGiveJob(Pawn pawn)
        {
            var mentalState = pawn.MentalState as MentalState_StealBooks;
            if (mentalState?.book == null || mentalState.alreadyHauledBook)
            {
                return null;
            }
            Thing book = mentalState.book;
            if (!pawn.CanReserveAndReach(book, PathEndMode.Touch, Danger.Deadly))
            {
                return null;
            }
            Job job = JobMaker.MakeJob(JobDefOfLocal.StealBooks, book);
            job.count = 1;

            return job;
        }
    }
}
