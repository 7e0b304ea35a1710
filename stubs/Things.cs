// Stand-in of the game host, only what the mod uses: things, verbs, pawns, hediffs and saving.
namespace Verse;

public interface IThingHolder { }
public class ThingOwner : List<Thing>
{
    public readonly IThingHolder owner;
    public ThingOwner(IThingHolder owner) => this.owner = owner;
    /// <summary>
    /// Always succeeds and never merges stacks here; RimWorld's ThingOwner can refuse a thing or
    /// merge it into a stack it already holds.
    /// </summary>
    public bool TryAdd(Thing thing) { thing.holdingOwner?.Remove(thing); thing.holdingOwner = this; Add(thing); return true; }
    public new bool Remove(Thing thing) { thing.holdingOwner = null; return base.Remove(thing); }
}

public class Thing
{
    internal static readonly Dictionary<int, Thing> all = new();
    public ThingDef def;
    public int thingIDNumber;
    public Rot4 Rotation;
    public ThingOwner holdingOwner;
    IntVec3 position;
    public Map Map { get; private set; }
    public bool Spawned => Map != null;
    public bool Destroyed { get; private set; }
    public Faction Faction { get; private set; }
    public void SetFaction(Faction faction) => Faction = faction;
    public IThingHolder ParentHolder => holdingOwner?.owner;
    public virtual string Label => def?.label;
    public string LabelNoParenthesis => Label;
    public IntVec3 PositionHeld => Spawned ? Position : (ParentHolder as Thing)?.PositionHeld ?? IntVec3.Invalid;
    public Map MapHeld => Spawned ? Map : (ParentHolder as Thing)?.MapHeld;
    public bool HostileTo(Thing other) => Faction != null && Faction.HostileTo(other?.Faction);

    public IntVec3 Position
    {
        get => position;
        set
        {
            if (Spawned) Map.thingGrid[Map.Index(position)].Remove(this);
            position = value;
            if (Spawned) Map.thingGrid[Map.Index(position)].Add(this);
        }
    }

    public virtual void PostMake() { }
    public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
    {
        Map = map;
        map.spawnedThings.Add(this);
        map.thingGrid[map.Index(position)].Add(this);
    }
    public virtual void DeSpawn()
    {
        Map.spawnedThings.Remove(this);
        Map.thingGrid[Map.Index(position)].Remove(this);
        Map.reservations.Remove(this);
        Map = null;
    }
    public virtual void Destroy()
    {
        if (Spawned) DeSpawn();
        Destroyed = true;
    }
    protected virtual void Tick() { }
    internal void DoTick() => Tick();
    public override string ToString() => $"{Label}#{thingIDNumber}";
}

public static class ThingMaker
{
    static int nextID;
    public static Thing MakeThing(ThingDef def)
    {
        var thing = (Thing)Activator.CreateInstance(def.thingClass);
        thing.def = def;
        thing.thingIDNumber = ++nextID;
        Thing.all[nextID] = thing;
        thing.PostMake();
        return thing;
    }
}

public class ThingComp { public ThingWithComps parent; public CompProperties props; }
public class ThingWithComps : Thing
{
    public readonly List<ThingComp> comps = new();
    public override void PostMake()
    {
        foreach (var p in def.comps)
        {
            var comp = (ThingComp)Activator.CreateInstance(p.compClass);
            comp.parent = this;
            comp.props = p;
            comps.Add(comp);
        }
    }
    public IEnumerable<T> GetComps<T>() => comps.OfType<T>();
}
public class Building : ThingWithComps { }

public class Corpse : ThingWithComps, IThingHolder
{
    public readonly ThingOwner innerContainer;
    public Corpse() => innerContainer = new ThingOwner(this);
    public Pawn InnerPawn => innerContainer.OfType<Pawn>().FirstOrDefault();
    public override string Label => "corpse of " + InnerPawn?.Label;
}

public class Skyfaller : ThingWithComps, IThingHolder
{
    public readonly ThingOwner innerContainer;
    /// <summary>
    /// Fixed at 60 here; RimWorld takes it from the skyfaller def's range.
    /// </summary>
    public int ticksToImpact = 60;
    public Skyfaller() => innerContainer = new ThingOwner(this);
    protected override void Tick()
    {
        if (--ticksToImpact > 0) return;
        SpawnThings();
        Destroy();
    }
    protected virtual void SpawnThings()
    {
        foreach (var thing in innerContainer.ToList()) GenPlace.TryPlaceThing(thing, Position, Map, ThingPlaceMode.Near);
    }
}
public static class SkyfallerMaker
{
    public static Skyfaller MakeSkyfaller(ThingDef skyfaller, Thing innerThing)
    {
        var s = (Skyfaller)ThingMaker.MakeThing(skyfaller);
        s.innerContainer.TryAdd(innerThing);
        return s;
    }
}

public class VerbProperties
{
    public Type verbClass;
    public float range;
    public TargetingParameters targetParams = new();
    public string invalidTargetPawn;
}

public abstract class Verb
{
    public VerbProperties verbProps;
    public Thing caster;
    public ThingWithComps EquipmentSource;
    public LocalTargetInfo currentTarget;
    public Thing Caster => caster;
    public Pawn CasterPawn => caster as Pawn;
    public virtual void OnGUI(LocalTargetInfo target) => GenUI.DrawMouseAttachment(TexCommand.Attack);
    public virtual bool ValidateTarget(LocalTargetInfo target, bool showMessages = true) =>
        verbProps.targetParams.CanTarget(target.ToTargetInfo(caster.Map));
    /// <summary>
    /// Only the straight distance counts here; RimWorld also needs line of sight.
    /// </summary>
    public bool CanHitTarget(LocalTargetInfo target) => caster.Position.DistanceTo(target.Cell) <= verbProps.range;
    /// <summary>
    /// The shot comes at once here; in RimWorld the cast starts a warmup and the shot follows
    /// later.
    /// </summary>
    public bool TryStartCastOn(LocalTargetInfo target)
    {
        if (!ValidateTarget(target) || !CanHitTarget(target)) return false;
        currentTarget = target;
        return TryCastShot();
    }
    protected abstract bool TryCastShot();
}

public struct DamageInfo { public float Amount; public DamageInfo(float amount) => Amount = amount; }
public enum PawnRenderFlags { None }
/// <summary>
/// Only sets the flag; RimWorld builds the pawn's render nodes.
/// </summary>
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
        jobs.JobTrackerTick();
        abilities.abilities.ForEach(a => a.AbilityTick());
    }

    /// <summary>
    /// Only notifies the hediffs; no injury is added and the pawn loses no health, unlike
    /// RimWorld's TakeDamage.
    /// </summary>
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
    public void DropAllEquipment(IntVec3 pos)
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
        // Removes the hediff at once from inside its own tick; in RimWorld the comp only marks it
        // for removal, which the health tracker carries out afterwards.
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
    /// <summary>
    /// Adds every hediff as a new entry, so a second one of the same def sits beside the first;
    /// RimWorld merges a hediff into a matching one where it can.
    /// </summary>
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

public interface IExposable { void ExposeData(); }
public enum LoadSaveMode { Inactive, Saving, LoadingVars }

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
    /// <summary>
    /// References are resolved at once by ID from the thing registry; RimWorld saves load IDs and
    /// resolves them in a later cross-reference pass.
    /// </summary>
    public static void Look<T>(ref T refee, string label) where T : Thing
    {
        if (Scribe.mode == LoadSaveMode.Saving && refee != null) Scribe.Write(label, refee.thingIDNumber.ToString());
        else if (Scribe.mode == LoadSaveMode.LoadingVars) refee = Scribe.Read(label) is { } s ? (T)Thing.all[int.Parse(s)] : null;
    }
}
