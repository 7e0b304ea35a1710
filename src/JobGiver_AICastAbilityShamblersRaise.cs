/*
 * Gives an AI pawn a job to cast this ability on itself. It returns no job when the ability is
 * already being cast, is missing or can't be cast, or when no valid target is found.
 */
using RimWorld;
using Verse;
using Verse.AI;

namespace AnomalyLich;

public class JobGiver_AICastAbilityShamblersRaise : JobGiver_AICastAbilityOnSelf
{
    protected override Job TryGiveJob(Pawn pawn)
    {
        // Skipping while the current job already uses this ability keeps the pawn from starting
        // the same cast again in the middle of a cast.
        if (pawn.CurJob?.ability?.def == this.ability)
        {
            return null;
        }

        var ability = pawn.abilities?.GetAbility(this.ability, true);
        if (ability is not { CanCast: true })
        {
            return null;
        }

        var target = GetTarget(pawn, ability);
        if (!target.IsValid)
        {
            return null;
        }

        return ability.GetJob(target, target);
    }
}
