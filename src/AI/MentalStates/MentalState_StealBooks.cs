/*
 * Mental state that picks the nearest book to take when it starts and keeps that target valid
 * until the book is hauled. The job giver reads book and alreadyHauledBook to decide whether to
 * issue a theft job. The theft job calls Notify_BookHauled when it finishes, which stops further
 * jobs.
 */
using RimWorld;
using Verse;
using Verse.AI;

namespace AnomalyLich.AI.MentalStates
{
    public class MentalState_StealBooks : MentalState
    {
        public Thing book = null;
        public bool alreadyHauledBook = false;

        public override void MentalStateTick(int delta)
        {
            if (!alreadyHauledBook)
            {
                // While nothing has been hauled, every 500 ticks an invalid target is swapped for
                // the closest takeable book. With no book left, the pawn recovers and the base
                // tick is skipped.
                if (pawn.IsHashIntervalTick(500, delta))
                {
                    if (!Utility.IsBookValid(book, pawn, false))
                    {
                        book = Utility.GetClosestBookToTake(pawn);
                        if (book == null)
                        {
                            RecoverFromState();
                            return;
                        }
                    }
                }
                base.MentalStateTick(delta);
            }
            else
            {
                base.MentalStateTick(delta);
            }
        }

        public override void PostStart(string reason)
        {
            base.PostStart(reason);
            book = Utility.GetClosestBookToTake(pawn);
        }

        /// <summary>
        /// Called by the theft job's last toil. Setting the flag stops the job giver, and the
        /// message is shown only when there is a book to name.
        /// </summary>
        public void Notify_BookHauled()
        {
            alreadyHauledBook = true;
            if (book != null)
            {
                Messages.Message("AnomalyLich.MentalState_StealBooks.Notify_BookHauled".Translate(book.LabelNoParenthesis), pawn, MessageTypeDefOf.NegativeEvent);
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            // Saving the target and the flag lets a loaded game resume either the theft or the
            // state after it.
            Scribe_References.Look(ref book, "book");
            Scribe_Values.Look(ref alreadyHauledBook, "alreadyHauledBook", false, false);
        }
    }
}
