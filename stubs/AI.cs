// Stand-in of the game host, only what the mod uses: jobs, think trees, mental states and reservations.
namespace Verse.AI;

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
    /// <summary>
    /// The pawn jumps to the reach cell within a single tick, whereas RimWorld walks it there along
    /// a path over many ticks.
    /// </summary>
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
    /// <summary>
    /// Each toil here only runs its init action and lasts one tick; in RimWorld a toil keeps
    /// running until its completion mode ends it.
    /// </summary>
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
    /// <summary>
    /// This only counts age, so a state never ends on its own; RimWorld mental states recover by
    /// themselves after a time.
    /// </summary>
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
    /// <summary>
    /// maxDanger is ignored here, unlike RimWorld.
    /// </summary>
    public static bool CanReach(this Pawn pawn, LocalTargetInfo dest, PathEndMode peMode, Danger maxDanger) =>
        pawn.Spawned && dest.Thing is null or { Spawned: true } && pawn.Map.ReachCell(pawn.Position, dest, peMode).IsValid;
}
public static class ReservationUtility
{
    public static bool CanReserve(this Pawn p, LocalTargetInfo target) =>
        p.Map != null && (target.Thing == null || !p.Map.reservations.TryGetValue(target.Thing, out var other) || other == p);
    public static bool CanReserveAndReach(this Pawn p, LocalTargetInfo target, PathEndMode peMode, Danger maxDanger) =>
        p.CanReserve(target) && p.CanReach(target, peMode, maxDanger);
    /// <summary>
    /// maxPawns, stackCount, layer and ignoreOtherReservations are ignored, and a thing holds one
    /// pawn; RimWorld's reservation manager honours them.
    /// </summary>
    public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns, int stackCount,
        ReservationLayerDef layer, bool errorOnFailed, bool ignoreOtherReservations)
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
    /// <summary>
    /// Adds the raw ID number, where RimWorld adds a hash offset of it.
    /// </summary>
    public static bool IsHashIntervalTick(this Thing t, int interval, int delta) => (Find.TickManager.TicksGame + t.thingIDNumber) % interval < delta;
}
