/*
 * Harmony patches that change game methods for lich pawns and guard one engine call. A prefix that
 * returns false skips the original method, while a postfix runs after it and may rewrite its
 * result. Each lich check goes through the IsLich extension, so the patches share no state and
 * need no call order.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace AnomalyLich.Patches
{
    [HarmonyPatch(typeof(Pawn_FlightTracker))]
    [HarmonyPatch("Notify_JobStarted")]
    public class Pawn_FlightTracker_Notify_JobStarted_AnomalyLichPatch
    {
        /// <summary>
        /// When the job or its def is missing, this logs a warning and skips the original flight
        /// tracker method. In every other case the original runs unchanged.
        /// </summary>
        private static bool Prefix(ref Pawn_FlightTracker __instance, ref Pawn ___pawn, Job job)
        {
            if (job == null || job.def == null)
            {
                Log.Warning($"Pawn_FlightTracker Notify_JobStarted has null job or job.def for {___pawn}. Strange behavior: method aborted.");
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(MutantUtility))]
    [HarmonyPatch("SetFreshPawnAsMutant")]
    public class MutantUtility_SetFreshPawnAsMutant_AnomalyLichPatch
    {
        /// <summary>
        /// Only the Lich mutant is diverted. It is set instantly with dessicated rot in place of
        /// the normal path, and the original is skipped. Every other mutant passes through.
        /// </summary>
        private static bool Prefix(Pawn pawn, MutantDef mutant)
        {
            if (mutant != MutantDefOfLocal.Lich)
            {
                return true;
            }

            MutantUtility.SetPawnAsMutantInstantly(pawn, mutant, RotStage.Dessicated);
            return false;
        }
    }
    
    [HarmonyPatch(typeof(Pawn))]
    [HarmonyPatch("Kill")]
    public class Pawn_Kill_AnomalyLichPatch
    {
        /// <summary>
        /// Runs after Kill. The null and Destroyed checks avoid destroying a corpse that is absent
        /// or already removed, so a dead lich leaves no body.
        /// </summary>
        private static void Postfix(ref Pawn __instance)
        {
            if (__instance.IsLich())
            {
                if (__instance.Corpse != null && !__instance.Corpse.Destroyed)
                {
                    __instance.Corpse.Destroy();
                }
            }
        }
    }

    /// <summary>
    /// Prevents lich from becoming a royalty heir.
    /// </summary>
    [HarmonyPatch(typeof(Pawn_RoyaltyTracker))]
    [HarmonyPatch(nameof(Pawn_RoyaltyTracker.AssignHeirIfNone))]
    public class Pawn_RoyaltyTracker_AssignHeirIfNone_AnomalyLichPatch
    {
        /// <summary>
        /// Returning false for a lich skips heir assignment entirely. Other pawns keep the original
        /// behaviour.
        /// </summary>
        private static bool Prefix(ref Pawn_RoyaltyTracker __instance, RoyalTitleDef t, Faction faction)
        {
            if (__instance.pawn.IsLich())
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Overrides royalty title name for lich.
    /// </summary>
    [HarmonyPatch(typeof(RoyalTitleDef))]
    [HarmonyPatch(nameof(RoyalTitleDef.GetLabelFor))]
    [HarmonyPatch(new[] { typeof(Pawn) })]
    public class RoyalTitleDef_GetLabelFor_AnomalyLichPatch
    {
        // For a lich, the label the original computed is replaced by one translated key, whatever
        // the title.
        private static void Postfix(ref RoyalTitleDef __instance, ref string __result, Pawn p)
        {
            if (p.IsLich())
            {
                __result = "AnomalyLich.RoyalTitleDef_GetLabelFor_AnomalyLichPatch.King".Translate();
            }
        }
    }

    [HarmonyPatch(typeof(Hediff_Psylink))]
    [HarmonyPatch(nameof(Hediff_Psylink.TryGiveAbilityOfLevel))]
    public class Hediff_Psylink_TryGiveAbilityOfLevel_AnomalyLichPatch
    {
        /// <summary>
        /// Skips granting the psylink ability of the given level when the pawn is a lich.
        /// </summary>
        private static bool Prefix(ref Hediff_Psylink __instance)
        {
            if (__instance.pawn.IsLich())
            {
                return false;
            }
            return true;
        }
    }
}
