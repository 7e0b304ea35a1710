/*
 * Job that picks up a book the way the base inventory-taking job does, then tells the pawn's
 * book-stealing mental state that the haul is finished.
 */
using RimWorld;
using Verse;
using Verse.AI;
using System.Collections.Generic;
using AnomalyLich.AI.MentalStates;

namespace AnomalyLich.AI.Jobs
{
    public class JobDriver_StealBooks : JobDriver_TakeInventory
    {
        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            // Reserves the book for this pawn alone, covering job.count items.
            return pawn.Reserve(job.targetA, job, 1, job.count, null, errorOnFailed, false);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            foreach (Toil toil in base.MakeNewToils())
            {
                yield return toil;
            }
            this.FailOnDestroyedOrNull(TargetIndex.A);

            // The notify toil comes last, so the mental state flags the haul only after every base
            // toil has finished.
            yield return Notify_MentalStateToil();
        }

        private Toil Notify_MentalStateToil()
        {
            Toil toil = ToilMaker.MakeToil("Notify_MentalStateToil");
            toil.initAction = delegate
            {
                MentalState_StealBooks mentalState = pawn.MentalState as MentalState_StealBooks;
                if (mentalState != null)
                {
                    mentalState.Notify_BookHauled();
                }
            };
            // Atomic with the previous toil, so the notice follows the pickup without a break.
            // Outside the mental state the toil does nothing.
            toil.atomicWithPrevious = true;
            return toil;
        }
    }
}
