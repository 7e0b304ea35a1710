// Stand-in of the game host: pawns and their trackers, generation, factions, mutants, royalty,
// hediffs with comps, psychic entropy and stats. Not the game itself: only what the mod and its
// files use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse.AI;
using Verse.AI.Group;

namespace Verse
{
    public struct DamageInfo { public float Amount; public DamageInfo(float amount) => Amount = amount; }
    public enum PawnRenderFlags { None }
    public class PawnRenderTree { public bool Resolved; public void EnsureInitialized(PawnRenderFlags defaultRenderFlagsNow) => Resolved = true; }
    public class PawnRenderer { public readonly PawnRenderTree renderTree = new(); }
    public class Pawn_DrawTracker { public readonly PawnRenderer renderer = new(); }
    public class BodyPartRecord { }

    public class Pawn : ThingWithComps
    {
        public PawnKindDef kindDef;
        public Lord lord;
        public bool Drafted;
        internal bool dead;
        public readonly Pawn_HealthTracker health;
        public readonly Pawn_MindState mindState;
        public readonly Pawn_JobTracker jobs;
        public readonly Pawn_CarryTracker carryTracker;
        public readonly Pawn_InventoryTracker inventory;
        public readonly Pawn_ApparelTracker apparel;
        public readonly Pawn_EquipmentTracker equipment;
        public readonly Pawn_RoyaltyTracker royalty;
        public readonly Pawn_AbilityTracker abilities;
        public readonly Pawn_PsychicEntropyTracker psychicEntropy;
        public readonly Pawn_TrainingTracker training = new();
        public readonly Pawn_FlightTracker flight;
        public readonly Pawn_DrawTracker Drawer = new();
        public Pawn_MutantTracker mutant;

        public Pawn()
        {
            health = new(this); mindState = new(this); jobs = new(this); carryTracker = new(); inventory = new();
            apparel = new(this); equipment = new(this); royalty = new(this); abilities = new(this);
            psychicEntropy = new(); flight = new(this);
        }

        public bool Dead => dead;
        public bool IsMutant => mutant != null;
        public bool IsShambler => mutant?.Def == MutantDefOf.Shambler;
        public Corpse Corpse => ParentHolder as Corpse;
        public MentalState MentalState => mindState.mentalStateHandler.CurState;
        public Job CurJob => jobs.curJob;
        public override string Label => kindDef?.label ?? def.label;

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            foreach (var h in health.hediffSet.hediffs.ToList()) h.Notify_Spawned();
        }

        protected override void Tick()
        {
            health.HealthTick();
            if (!Spawned) return;
            mindState.mentalStateHandler.MentalStateHandlerTick();
            if (!Spawned) return;
            jobs.JobTrackerTick();
            abilities.abilities.ForEach(a => a.AbilityTick());
        }

        public void TakeDamage(DamageInfo dinfo)
        {
            foreach (var h in health.hediffSet.hediffs.ToList()) h.Notify_PawnPostApplyDamage(dinfo, dinfo.Amount);
        }

        // Leaves a corpse at the pawn's place, then tells the hediffs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Kill(DamageInfo? dinfo, Hediff exactCulprit = null)
        {
            if (dead) return;
            var (map, pos) = (MapHeld, PositionHeld);
            dead = true;
            jobs.EndCurrentJob();
            if (Spawned) DeSpawn();
            var corpse = (Corpse)ThingMaker.MakeThing(ThingDefOf.Corpse);
            corpse.innerContainer.TryAdd(this);
            if (map != null) GenSpawn.Spawn(corpse, pos, map);
            foreach (var h in health.hediffSet.hediffs.ToList()) h.Notify_PawnDied(dinfo, exactCulprit);
        }
    }

    public static class PawnGenerator
    {
        public static Pawn GeneratePawn(PawnKindDef kindDef, Faction faction)
        {
            var pawn = (Pawn)ThingMaker.MakeThing(kindDef.race);
            pawn.kindDef = kindDef;
            pawn.SetFaction(faction);
            kindDef.abilities.ForEach(pawn.abilities.GainAbility);
            if (kindDef.mutant != null) MutantUtility.SetFreshPawnAsMutant(pawn, kindDef.mutant);
            return pawn;
        }
    }

    public class Pawn_CarryTracker : IThingHolder
    {
        public readonly ThingOwner innerContainer;
        public Pawn_CarryTracker() => innerContainer = new ThingOwner(this);
        public Thing CarriedThing => innerContainer.FirstOrDefault();
    }
    public class Pawn_InventoryTracker : IThingHolder
    {
        public readonly ThingOwner innerContainer;
        public Pawn_InventoryTracker() => innerContainer = new ThingOwner(this);
    }
    public class Pawn_EquipmentTracker : IThingHolder
    {
        readonly Pawn pawn;
        public readonly ThingOwner equipment;
        public Pawn_EquipmentTracker(Pawn pawn) { this.pawn = pawn; equipment = new ThingOwner(this); }
        public void DropAllEquipment(IntVec3 pos, bool forbid = true, bool dropLocked = true)
        {
            foreach (var t in equipment.ToList()) GenPlace.TryPlaceThing(t, pos, pawn.MapHeld, ThingPlaceMode.Near);
        }
    }

    public class Pawn_FlightTracker
    {
        private Pawn pawn;
        public JobDef startedJob;
        public Pawn_FlightTracker(Pawn pawn) => this.pawn = pawn;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Notify_JobStarted(Job job) => startedJob = job.def;
    }

    public class Pawn_MutantTracker
    {
        readonly Pawn pawn;
        public readonly MutantDef Def;
        public readonly RotStage rotStage;
        public Pawn_MutantTracker(Pawn pawn, MutantDef def, RotStage rotStage) { this.pawn = pawn; Def = def; this.rotStage = rotStage; }
        // Adds the mutant's hediffs, then takes off the ones it removes.
        public void Turn()
        {
            if (Def.hediff != null) pawn.health.AddHediff(Def.hediff);
            Def.givesHediffs.ForEach(h => pawn.health.AddHediff(h));
            pawn.health.hediffSet.hediffs.RemoveAll(h => Def.removesHediffs.Contains(h.def));
        }
    }

    public class Hediff
    {
        public HediffDef def;
        public Pawn pawn;
        public BodyPartRecord Part;
        public int ageTicks;
        public virtual float Severity { get; set; }
        public virtual void PostMake() { }
        public virtual void Tick() => ageTicks++;
        public virtual void PostTick() { }
        public virtual void Notify_Spawned() { }
        public virtual void Notify_PawnDied(DamageInfo? dinfo, Hediff culprit = null) { }
        public virtual void Notify_PawnPostApplyDamage(DamageInfo dinfo, float totalDamageDealt) { }
        public override string ToString() => def.defName;
    }
    public class HediffWithComps : Hediff
    {
        public readonly List<HediffComp> comps = new();
        public override void PostMake()
        {
            foreach (var p in def.comps)
            {
                var comp = (HediffComp)Activator.CreateInstance(p.compClass);
                comp.parent = this;
                comp.props = p;
                comps.Add(comp);
            }
        }
        public override void PostTick()
        {
            float severityAdjustment = 0f;
            foreach (var comp in comps.ToList()) comp.CompPostTick(ref severityAdjustment);
            Severity += severityAdjustment;
        }
    }
    public class Hediff_Level : HediffWithComps
    {
        public int level = 1;
        public virtual void SetLevelTo(int targetLevel) { level = targetLevel; Severity = level; }
    }

    public class HediffComp
    {
        public HediffWithComps parent;
        public HediffCompProperties props;
        public Pawn Pawn => parent.pawn;
        public virtual void CompPostTick(ref float severityAdjustment) { }
    }
    public class HediffComp_Disappears : HediffComp
    {
        public int ticksToDisappear;
        public override void CompPostTick(ref float severityAdjustment)
        {
            if (--ticksToDisappear <= 0) Pawn.health.RemoveHediff(parent);
        }
    }
    public class HediffComp_Link : HediffComp { public bool drawConnection; public Pawn other; }
    public class HediffCompProperties_GiveHediffsInRange : HediffCompProperties
    {
        public float range, initialSeverity = 1f;
        public HediffDef hediff;
        public ThingDef mote;
        public bool hideMoteWhenNotDrafted, onlyPawnsInSameFaction;
        public TargetingParameters targetingParameters = new();
    }
    public static class HediffUtility
    {
        public static T TryGetComp<T>(this Hediff hd) where T : HediffComp => (hd as HediffWithComps)?.comps.OfType<T>().FirstOrDefault();
    }

    public class HediffSet
    {
        public readonly List<Hediff> hediffs = new();
        readonly BodyPartRecord brain = new();
        public BodyPartRecord GetBrain() => brain;
        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.Find(h => h.def == def);
    }
    public class Pawn_HealthTracker
    {
        readonly Pawn pawn;
        public readonly HediffSet hediffSet = new();
        public bool InPainShock;
        public Pawn_HealthTracker(Pawn pawn) => this.pawn = pawn;
        public void AddHediff(Hediff hediff, BodyPartRecord part = null)
        {
            if (part != null) hediff.Part = part;
            hediffSet.hediffs.Add(hediff);
        }
        public Hediff AddHediff(HediffDef def, BodyPartRecord part = null)
        {
            var hediff = HediffMaker.MakeHediff(def, pawn, part);
            AddHediff(hediff);
            return hediff;
        }
        public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);
        public void HealthTick()
        {
            foreach (var h in hediffSet.hediffs.ToList()) { h.Tick(); h.PostTick(); }
        }
    }
    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn, BodyPartRecord partRecord = null)
        {
            var hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            hediff.Part = partRecord;
            hediff.Severity = def.initialSeverity;
            hediff.PostMake();
            return hediff;
        }
    }
}

namespace RimWorld
{
    public enum RotStage { Fresh, Rotting, Dessicated }

    public class Faction
    {
        public static readonly Faction OfPlayer = new("Player"), OfEntities = new("Entities"), OfHoraxCult = new("Horax cult");
        public readonly string Name;
        public Faction(string name) => Name = name;
        public bool HostileTo(Faction other) => other != null && other != this;
        public override string ToString() => Name;
    }

    public static class MutantUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetFreshPawnAsMutant(Pawn pawn, MutantDef mutant) => SetPawnAsMutantInstantly(pawn, mutant, RotStage.Fresh);
        public static void SetPawnAsMutantInstantly(Pawn pawn, MutantDef mutant, RotStage rotStage = RotStage.Fresh)
        {
            pawn.mutant = new Pawn_MutantTracker(pawn, mutant, rotStage);
            pawn.mutant.Turn();
        }
        // The corpse's pawn stands up as a shambler of the entities.
        public static void ResurrectAsShambler(this Pawn pawn)
        {
            var corpse = pawn.Corpse;
            var (pos, map) = (corpse.Position, corpse.Map);
            corpse.Destroy();
            pawn.dead = false;
            pawn.SetFaction(Faction.OfEntities);
            SetPawnAsMutantInstantly(pawn, MutantDefOf.Shambler);
            GenSpawn.Spawn(pawn, pos, map);
        }
    }

    public class Pawn_RoyaltyTracker
    {
        public readonly Pawn pawn;
        public readonly Dictionary<Faction, RoyalTitleDef> titles = new();
        public readonly Dictionary<Faction, Pawn> heirs = new();
        public Pawn_RoyaltyTracker(Pawn pawn) => this.pawn = pawn;
        public void SetTitle(Faction faction, RoyalTitleDef title, bool grantRewards, bool rewardsOnlyForNewestTitle = false, bool sendLetter = true)
        {
            titles[faction] = title;
            AssignHeirIfNone(title, faction);
        }
        // The heir is another pawn of the same faction on the pawn's map, if any.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AssignHeirIfNone(RoyalTitleDef t, Faction faction)
        {
            if (!heirs.ContainsKey(faction))
                heirs[faction] = pawn.MapHeld?.mapPawns.AllPawns.Find(p => p != pawn && p.Faction == pawn.Faction);
        }
    }

    public class Hediff_Psylink : Hediff_Level
    {
        public override void SetLevelTo(int targetLevel)
        {
            for (int i = level + 1; i <= targetLevel; i++) TryGiveAbilityOfLevel(i);
            base.SetLevelTo(targetLevel);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryGiveAbilityOfLevel(int abilityLevel, bool sendLetter = true)
        {
            var def = DefDatabase<AbilityDef>.AllDefs.FirstOrDefault(a => a.level == abilityLevel && pawn.abilities.GetAbility(a) == null);
            if (def != null) pawn.abilities.GainAbility(def);
        }
    }

    public class Pawn_PsychicEntropyTracker
    {
        public float currentEntropy;
        public float MaxEntropy => 30f;
        public float EntropyRelativeValue => currentEntropy / MaxEntropy;
        public bool TryAddEntropy(float value, Thing source = null, bool scale = true, bool overLimit = false)
        {
            if (!overLimit && currentEntropy + value > MaxEntropy) return false;
            currentEntropy += value;
            return true;
        }
    }

    public class Pawn_TrainingTracker { public Thing attackTarget; }

    public class Pawn_ApparelTracker : IThingHolder
    {
        readonly Pawn pawn;
        public readonly ThingOwner wornApparel;
        public Pawn_ApparelTracker(Pawn pawn) { this.pawn = pawn; wornApparel = new ThingOwner(this); }
        public void Wear(Apparel apparel) { wornApparel.TryAdd(apparel); apparel.Wearer = pawn; }
        public void DropAll(IntVec3 pos, bool forbid = true, bool dropLocked = true)
        {
            foreach (Apparel a in wornApparel.ToList()) { a.Wearer = null; GenPlace.TryPlaceThing(a, pos, pawn.MapHeld, ThingPlaceMode.Near); }
        }
    }

    public static class StatExtension
    {
        public static float GetStatValue(this Thing thing, StatDef stat, bool applyPostProcess = true, int cacheStaleAfterTicks = -1) =>
            thing.def.statBases.Find(s => s.stat == stat)?.value ?? stat.defaultBaseValue;
    }
    public static class PawnUtility
    {
        public static int GetMaxPsylinkLevel(Pawn pawn) => (int)HediffDefOf.PsychicAmplifier.maxSeverity;
    }
    public static class RestUtility
    {
        public static bool Awake(this Pawn pawn) => !pawn.Dead;
    }
    public class HediffComp_GiveHediffsInRange : HediffComp
    {
        public HediffCompProperties_GiveHediffsInRange Props => (HediffCompProperties_GiveHediffsInRange)props;
    }
}
