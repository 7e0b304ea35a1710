/*
 * Static def handles that RimWorld fills at startup by matching each field name to a loaded def of
 * the field's type, grouped by def type.
 */
using RimWorld;
using Verse;

namespace AnomalyLich
{
    [DefOf]
    public static class EffecterDefOfLocal
    {
        public static EffecterDef PsionicDispersion;
        public static EffecterDef LichDeath;
        public static EffecterDef LichBook;
    }

    [DefOf]
    public static class JobDefOfLocal
    {
        public static JobDef StealBooks;
    }

    [DefOf]
    public static class MentalStateDefOfLocal
    {
        public static MentalStateDef StealBooks;
    }

    [DefOf]
    public static class MutantDefOfLocal
    {
        public static MutantDef Lich;
    }

    [DefOf]
    public static class PawnKindDefOfLocal
    {
        public static PawnKindDef Crow;
        public static PawnKindDef Lich;
        public static PawnKindDef ShamblerLichCultist;
    }

    [DefOf]
    public static class RoyalTitleDefOfLocal
    {
        /// <summary>
        /// MayRequireRoyalty lets Duke stay unset when the Royalty expansion is absent, in place of
        /// a missing-def error.
        /// </summary>
        [MayRequireRoyalty]
        public static RoyalTitleDef Duke;
    }

    [DefOf]
    public static class ThingDefOfLocal
    {    
        public static ThingDef FlyerArrival_BooksStealer;
        public static ThingDef LichSpawner;
        public static ThingDef Apparel_LichSkull;
    }
}
