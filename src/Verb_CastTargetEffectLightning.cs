/*
 * Targeting verb for a lightning effect that refuses roofed cells and pawns that any of the
 * equipment's target-effect comps can't act on. OnGUI draws the cannot-shoot cursor for those
 * targets, and ValidateTarget rejects them before the base checks run.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace AnomalyLich;

public class Verb_CastTargetEffectLightning : Verb_CastTargetEffect
{
    public override void OnGUI(LocalTargetInfo target)
    {
        if (CanHitTarget(target) &&
            verbProps.targetParams.CanTarget(target.ToTargetInfo(caster.Map)))
        {
            var pawn = target.Pawn;
            if (pawn != null)
            {
                // The reject flag starts as whether the cell is roofed and is set true as soon as
                // any CompTargetEffect refuses the pawn.
                var rejected = target.Cell.Roofed(Caster.Map);
                foreach (var compTarget in EquipmentSource.GetComps<CompTargetEffect>())
                {
                    if (compTarget.CanApplyOn(pawn)) continue;
                    rejected = true;
                    break;
                }

                if (rejected)
                {
                    GenUI.DrawMouseAttachment(TexCommand.CannotShoot);
                    if (!verbProps.invalidTargetPawn.NullOrEmpty())
                        Widgets.MouseAttachedLabel(verbProps.invalidTargetPawn.CapitalizeFirst());
                }
                else
                {
                    base.OnGUI(target);
                }
            }
            else
            {
                // Non-pawn targets fall back to the base cursor drawing.
                base.OnGUI(target);
            }
        }
        else
        {
            GenUI.DrawMouseAttachment(TexCommand.CannotShoot);
        }
    }

    public override bool ValidateTarget(LocalTargetInfo target, bool showMessages = true)
    {
        // Roofed cells are rejected first, before the comp and base checks.
        if (target.Cell.Roofed(Caster.Map))
        {
            return false;
        }

        var pawn = target.Pawn;
        if (pawn != null)
        {
            // Every target-effect comp on the equipment must accept the pawn, so one refusal
            // rejects the target.
            foreach (var compTarget in EquipmentSource.GetComps<CompTargetEffect>())
            {
                if (!compTarget.CanApplyOn(target.Pawn)) return false;
            }
        }

        return base.ValidateTarget(target, showMessages);
    }
}
