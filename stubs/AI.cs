// Stand-in of the game host: jobs, job drivers and toils, think trees, mental states, reachability
// and reservation checks, abilities, lords and saving (Scribe). Not the game itself: only what the
// mod and its files use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using RimWorld;
using Verse.AI;

namespace Verse.AI
{
    public enum PathEndMode { OnCell, Touch, ClosestTouch, InteractionCell }
    public enum TargetIndex { A, B }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA, targetB;
        public int count = -1;
        public Ability ability;
        public LocalTargetInfo GetTarget(TargetIndex ind) => ind == TargetIndex.A ? targetA : targetB;
    }
    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => MakeJob(def, targetA, LocalTargetInfo.Invalid);
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA, LocalTargetInfo targetB) => new() { def = def, targetA = targetA, targetB = targetB };
    }

    public class Toil { public Pawn actor; public Action initAction; public bool atomicWithPrevious; public string debugName; }
    public static class ToilMaker { public static Toil MakeToil(string debugName) => new() { debugName = debugName }; }
    public static class Toils_Goto
    {
        public static Toil GotoThing(TargetIndex ind, PathEndMode peMode)
        {
            var toil = ToilMaker.MakeToil("GotoThing");
            toil.initAction = () =>
            {
                var p = toil.actor;
                var cell = p.Map.ReachCell(p.Position, p.CurJob.GetTarget(ind), peMode);
                if (cell.IsValid) p.Position = cell;
                else p.jobs.EndCurrentJob();
            };
            return toil;
        }
    }

    // Toils run one a tick, in order; a failing condition ends the job.
    public abstract class JobDriver
    {
        public Pawn pawn;
        public Job job;
        internal readonly List<Func<bool>> failConditions = new();
        List<Toil> toils;
        int curToil = -1;
        public virtual bool TryMakePreToilReservations(bool errorOnFailed) => true;
        protected abstract IEnumerable<Toil> MakeNewToils();
        internal void Setup() { toils = MakeNewToils().ToList(); toils.ForEach(t => t.actor = pawn); }
        internal void DriverTick()
        {
            if (failConditions.Exists(f => f()) || ++curToil >= toils.Count) { pawn.jobs.EndCurrentJob(); return; }
            toils[curToil].initAction?.Invoke();
        }
    }
    public static class ToilFailConditions
    {
        public static T FailOnDestroyedOrNull<T>(this T f, TargetIndex ind) where T : JobDriver
        {
            f.failConditions.Add(() => f.job.GetTarget(ind).Thing is not { Destroyed: false });
            return f;
        }
    }

    public class Pawn_JobTracker
    {
        readonly Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;
        public Pawn_JobTracker(Pawn pawn) => this.pawn = pawn;
        public void StartJob(Job newJob)
        {
            EndCurrentJob();
            pawn.flight.Notify_JobStarted(newJob);
            if (newJob == null) return;
            var driver = (JobDriver)Activator.CreateInstance(newJob.def.driverClass);
            driver.pawn = pawn;
            driver.job = newJob;
            if (!driver.TryMakePreToilReservations(false)) return;
            (curJob, curDriver) = (newJob, driver);
            driver.Setup();
        }
        public void EndCurrentJob()
        {
            if (curJob == null) return;
            var map = pawn.MapHeld;
            foreach (var t in map?.reservations.Where(r => r.Value == pawn).Select(r => r.Key).ToList() ?? new()) map.reservations.Remove(t);
            (curJob, curDriver) = (null, null);
        }
        // With no job, the think tree (the mutant's, else the race's) gives one.
        public void JobTrackerTick()
        {
            if (curDriver == null)
            {
                var tree = pawn.mutant?.Def.thinkTree ?? pawn.def.race?.thinkTreeMain;
                var job = tree?.thinkRoot.TryIssueJob(pawn);
                if (job != null) StartJob(job);
            }
            curDriver?.DriverTick();
        }
    }

    public class ThinkNode
    {
        public List<ThinkNode> subNodes = new();
        public virtual Job TryIssueJob(Pawn pawn)
        {
            foreach (var node in subNodes)
                if (node.TryIssueJob(pawn) is { } job) return job;
            return null;
        }
    }
    public class ThinkNode_Priority : ThinkNode { }
    public class ThinkNode_ConditionalMentalState : ThinkNode
    {
        public MentalStateDef state;
        public override Job TryIssueJob(Pawn pawn) => pawn.MentalState?.def == state ? base.TryIssueJob(pawn) : null;
    }
    public abstract class ThinkNode_JobGiver : ThinkNode
    {
        protected abstract Job TryGiveJob(Pawn pawn);
        public override Job TryIssueJob(Pawn pawn) => TryGiveJob(pawn);
    }

    public class Pawn_MindState
    {
        public readonly MentalStateHandler mentalStateHandler;
        public Thing enemyTarget;
        public Pawn_MindState(Pawn pawn) => mentalStateHandler = new MentalStateHandler(pawn);
    }
    public class MentalStateHandler
    {
        readonly Pawn pawn;
        public MentalState CurState;
        public MentalStateHandler(Pawn pawn) => this.pawn = pawn;
        public bool TryStartMentalState(MentalStateDef stateDef, string reason = null, bool forced = false, bool forceWake = false)
        {
            if (CurState != null && !forced) return false;
            CurState = (MentalState)Activator.CreateInstance(stateDef.stateClass);
            CurState.pawn = pawn;
            CurState.def = stateDef;
            CurState.PostStart(reason);
            return true;
        }
        public void MentalStateHandlerTick() => CurState?.MentalStateTick(1);
    }
    public class MentalState : IExposable
    {
        public Pawn pawn;
        public MentalStateDef def;
        public int age;
        public virtual void MentalStateTick(int delta) => age += delta;
        public virtual void PostStart(string reason) { }
        public void RecoverFromState()
        {
            if (pawn.mindState.mentalStateHandler.CurState == this) pawn.mindState.mentalStateHandler.CurState = null;
        }
        public virtual void ExposeData() => Scribe_Values.Look(ref age, "age");
    }

    public static class ReachabilityUtility
    {
        public static bool CanReach(this Pawn pawn, LocalTargetInfo dest, PathEndMode peMode, Danger maxDanger) =>
            pawn.Spawned && dest.Thing is null or { Spawned: true } && pawn.Map.ReachCell(pawn.Position, dest, peMode).IsValid;
    }
    public static class ReservationUtility
    {
        public static bool CanReserve(this Pawn p, LocalTargetInfo target) =>
            p.Map != null && (target.Thing == null || !p.Map.reservations.TryGetValue(target.Thing, out var other) || other == p);
        public static bool CanReserveAndReach(this Pawn p, LocalTargetInfo target, PathEndMode peMode, Danger maxDanger) =>
            p.CanReserve(target) && p.CanReach(target, peMode, maxDanger);
        public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1,
            ReservationLayerDef layer = null, bool errorOnFailed = true, bool ignoreOtherReservations = false)
        {
            if (!p.CanReserve(target))
            {
                if (errorOnFailed) Log.Error($"{p} could not reserve {target.Thing}");
                return false;
            }
            if (target.Thing != null) p.Map.reservations[target.Thing] = p;
            return true;
        }
    }
    public static class Gen
    {
        public static bool IsHashIntervalTick(this Thing t, int interval, int delta) => (Find.TickManager.TicksGame + t.thingIDNumber) % interval < delta;
    }
}

namespace Verse.AI.Group
{
    public abstract class LordJob { }
    public class Lord
    {
        public Faction faction;
        public LordJob LordJob;
        public Map Map;
        public readonly List<Pawn> ownedPawns = new();
        public void AddPawn(Pawn p)
        {
            if (ownedPawns.Contains(p)) return;
            p.lord?.ownedPawns.Remove(p);
            ownedPawns.Add(p);
            p.lord = this;
        }
    }
    public static class LordMaker
    {
        public static Lord MakeNewLord(Faction faction, LordJob lordJob, Map map, IEnumerable<Pawn> startingPawns = null)
        {
            var lord = new Lord { faction = faction, LordJob = lordJob, Map = map };
            foreach (var p in startingPawns ?? []) lord.AddPawn(p);
            return lord;
        }
    }
}

namespace Verse
{
    public interface IExposable { void ExposeData(); }
    public enum LoadSaveMode { Inactive, Saving, LoadingVars }

    // Saves and loads an IExposable as a plain XML document; references are thing ids.
    public static class Scribe
    {
        public static LoadSaveMode mode;
        static XmlElement node;
        public static string SaveToString(IExposable obj)
        {
            var doc = new XmlDocument();
            node = (XmlElement)doc.AppendChild(doc.CreateElement("saveable"));
            Run(LoadSaveMode.Saving, obj);
            return doc.OuterXml;
        }
        public static void LoadFromString(string xml, IExposable obj)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            node = doc.DocumentElement;
            Run(LoadSaveMode.LoadingVars, obj);
        }
        static void Run(LoadSaveMode m, IExposable obj) { mode = m; obj.ExposeData(); mode = LoadSaveMode.Inactive; }
        internal static void Write(string label, string value) => node.AppendChild(node.OwnerDocument.CreateElement(label)).InnerText = value;
        internal static string Read(string label) => node[label]?.InnerText;
    }
    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving && (forceSave || !Equals(value, defaultValue)))
                Scribe.Write(label, Convert.ToString(value, CultureInfo.InvariantCulture));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                value = Scribe.Read(label) is { } s ? (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
        }
    }
    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label) where T : Thing
        {
            if (Scribe.mode == LoadSaveMode.Saving && refee != null) Scribe.Write(label, refee.thingIDNumber.ToString());
            else if (Scribe.mode == LoadSaveMode.LoadingVars) refee = Scribe.Read(label) is { } s ? (T)Thing.all[int.Parse(s)] : null;
        }
    }
}

namespace RimWorld
{
    public class LordJob_AssaultColony : Verse.AI.Group.LordJob
    {
        public readonly Faction assaulterFaction;
        public LordJob_AssaultColony(Faction assaulterFaction) => this.assaulterFaction = assaulterFaction;
    }

    public class JobDriver_TakeInventory : JobDriver
    {
        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.ClosestTouch);
            var take = ToilMaker.MakeToil("TakeToInventory");
            take.initAction = () =>
            {
                var thing = job.targetA.Thing;
                if (thing.Spawned) thing.DeSpawn();
                pawn.inventory.innerContainer.TryAdd(thing);
            };
            yield return take;
        }
    }
    public class JobDriver_AttackMelee : JobDriver
    {
        protected override IEnumerable<Toil> MakeNewToils() { yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.Touch); }
    }
    public class JobDriver_CastAbility : JobDriver
    {
        protected override IEnumerable<Toil> MakeNewToils()
        {
            var cast = ToilMaker.MakeToil("CastAbility");
            cast.initAction = () => job.ability.Activate(job.targetA, job.targetB);
            yield return cast;
        }
    }

    public static class FloatMenuUtility
    {
        public static Action GetMeleeAttackAction(Pawn pawn, LocalTargetInfo target, out string failStr)
        {
            failStr = null;
            return () => pawn.jobs.StartJob(JobMaker.MakeJob(JobDefOf.AttackMelee, target));
        }
    }

    public class Pawn_AbilityTracker
    {
        readonly Pawn pawn;
        public readonly List<Ability> abilities = new();
        public Pawn_AbilityTracker(Pawn pawn) => this.pawn = pawn;
        public void GainAbility(AbilityDef def) { if (GetAbility(def) == null) abilities.Add(new Ability(pawn, def)); }
        public Ability GetAbility(AbilityDef def, bool includeTemporary = false) => abilities.Find(a => a.def == def);
    }

    public class Ability
    {
        public readonly Pawn pawn;
        public readonly AbilityDef def;
        public readonly List<CompAbilityEffect> comps;
        public int cooldownTicks;
        public Ability(Pawn pawn, AbilityDef def)
        {
            (this.pawn, this.def) = (pawn, def);
            comps = def.comps.Select(p =>
            {
                var comp = (CompAbilityEffect)Activator.CreateInstance(p.compClass);
                (comp.parent, comp.props) = (this, p);
                return comp;
            }).ToList();
        }
        public bool CanCast => cooldownTicks <= 0 && !pawn.Dead;
        public void AbilityTick() { if (cooldownTicks > 0) cooldownTicks--; }
        public Job GetJob(LocalTargetInfo target, LocalTargetInfo destination)
        {
            var job = JobMaker.MakeJob(def.jobDef ?? JobDefOf.CastAbilityOnThing, target, destination);
            job.ability = this;
            return job;
        }
        // Applies every comp when all of them accept the target, then cools down.
        public bool Activate(LocalTargetInfo target, LocalTargetInfo dest)
        {
            if (!comps.TrueForAll(c => c.CanApplyOn(target, dest))) return false;
            comps.ForEach(c => c.Apply(target, dest));
            cooldownTicks = def.cooldownTicksRange.RandomInRange;
            return true;
        }
    }

    public class CompAbilityEffect
    {
        public Ability parent;
        public AbilityCompProperties props;
        public virtual bool CanApplyOn(LocalTargetInfo target, LocalTargetInfo dest) => true;
        public virtual void Apply(LocalTargetInfo target, LocalTargetInfo dest) { }
        public virtual bool AICanTargetNow(LocalTargetInfo target) => true;
    }
    public class CompAbilityEffect_OnlyTargetHostiles : CompAbilityEffect
    {
        public override bool AICanTargetNow(LocalTargetInfo target) => target.Thing != null && target.Thing.HostileTo(parent.pawn);
    }

    // Casts on the closest hostile pawn in range that every comp accepts for AI.
    public class JobGiver_AICastAbility : ThinkNode_JobGiver
    {
        protected AbilityDef ability;
        protected static bool Accepts(Ability ability, LocalTargetInfo target) =>
            ability.comps.TrueForAll(c => c.AICanTargetNow(target) && c.CanApplyOn(target, target));
        protected virtual LocalTargetInfo GetTarget(Pawn caster, Ability ability) =>
            caster.Map.mapPawns.AllPawns.Where(p => !p.Dead && p.HostileTo(caster) && p.Position.InHorDistOf(caster.Position, ability.def.verbProperties.range))
                .OrderBy(p => p.Position.DistanceTo(caster.Position)).FirstOrDefault(p => Accepts(ability, p)) ?? LocalTargetInfo.Invalid;
        protected override Job TryGiveJob(Pawn pawn)
        {
            var a = pawn.abilities.GetAbility(ability);
            if (a is not { CanCast: true }) return null;
            var target = GetTarget(pawn, a);
            return target.IsValid ? a.GetJob(target, target) : null;
        }
    }
    public class JobGiver_AICastAbilityOnSelf : JobGiver_AICastAbility
    {
        protected override LocalTargetInfo GetTarget(Pawn caster, Ability ability) => Accepts(ability, caster) ? caster : LocalTargetInfo.Invalid;
    }
}
