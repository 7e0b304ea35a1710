/*
 * Psychic shield that turns damage taken into psychic entropy and shows its severity as the
 * entropy fill level. Each hit adds entropy equal to the damage divided by psychic sensitivity,
 * with sensitivity floored at 1. While entropy stays below full, a dispel text and effect appear
 * on the pawn.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace AnomalyLich;

public class Hediff_PsionicDispersion : HediffWithComps
{
    private float EntropyAmount => pawn.psychicEntropy != null
        ? pawn.psychicEntropy.EntropyRelativeValue
        : 0f;

    public override void Tick()
    {
        base.Tick();
        // Severity follows the entropy relative value but never drops below the def's minimum.
        Severity = Mathf.Max(def.minSeverity, EntropyAmount);
    }

    public override void Notify_PawnPostApplyDamage(DamageInfo dinfo, float totalDamageDealt)
    {
        if (pawn.Dead)
        {
            base.Notify_PawnPostApplyDamage(dinfo, totalDamageDealt);
            return;
        }

        // Example: 20 damage at sensitivity 2 adds 10 entropy. At sensitivity 0.5, the floor of 1
        // keeps it at 20.
        float sensitivity = Mathf.Max(pawn.GetStatValue(StatDefOf.PsychicSensitivity), 1f);
        pawn.psychicEntropy.TryAddEntropy(dinfo.Amount / sensitivity, null, true, true);
        if (EntropyAmount < 1f)
        {
            if (pawn.Spawned)
            {
                MoteMaker.ThrowText(pawn.Position.ToVector3(), pawn.Map,
                    "AnomalyLich.Hediff_PsionicDispersion.Dispel".Translate());
                EffecterDefOfLocal.PsionicDispersion.SpawnAttached(pawn, pawn.Map);
            }
        }

        base.Notify_PawnPostApplyDamage(dinfo, totalDamageDealt);
    }
}
