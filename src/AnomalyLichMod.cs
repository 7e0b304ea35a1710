/*
 * Creates one Harmony instance when the mod loads and applies every patch class in this assembly.
 * The instance stays reachable through a static property.
 */
using HarmonyLib;
using RimWorld;
using System.Reflection;
using Verse;

namespace AnomalyLich
{
    public class AnomalyLichMod : Mod
    {
        private static Harmony harmonyInstance;

        public static Harmony HarmonyInstance => harmonyInstance;

        public AnomalyLichMod(ModContentPack content) : base(content)
        {
            harmonyInstance = new Harmony("raltalor.anomalylich");
            harmonyInstance.PatchAll(Assembly.GetExecutingAssembly());
        }
    }
}
