// Stand-in of the game host, only what the mod uses: its defs, incidents, factions, royalty and abilities.
namespace RimWorld;

[AttributeUsage(AttributeTargets.Class)] public class DefOf : Attribute { }
[DefOf] public static class HediffDefOf { public static HediffDef PsychicAmplifier; }
[DefOf] public static class ThingDefOf { public static ThingDef FlyerArrival, Human, Corpse; }
public static class GenDate { public const int TicksPerDay = 60000; }
[DefOf] public static class GameConditionDefOf { public static GameConditionDef GrayPall; }
[DefOf] public static class LetterDefOf { public static LetterDef PositiveEvent, ThreatBig; }
[DefOf] public static class MessageTypeDefOf { public static MessageTypeDef NegativeEvent; }
[DefOf] public static class StatDefOf { public static StatDef PsychicSensitivity; }
[DefOf] public static class JobDefOf { public static JobDef AttackMelee, CastAbilityOnThing; }
[DefOf] public static class MutantDefOf { public static MutantDef Shambler; }

public class StatDef : Def { public float defaultBaseValue = 1f; }
public class StatModifier { public StatDef stat; public float value; }
public class GameConditionDef : Def { }
public class MutantDef : Def
{
    public HediffDef hediff;
    public List<HediffDef> givesHediffs = new(), removesHediffs = new();
    public ThinkTreeDef thinkTree;
}
public class RoyalTitleDef : Def
{
    /// <summary>
    /// The pawn is ignored and the plain label returned; RimWorld gives the female label for a
    /// female pawn.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetLabelFor(Pawn p) => label;
}
public class AbilityDef : Def
{
    public VerbProperties verbProperties;
    public List<AbilityCompProperties> comps = new();
    public int level;
    public IntRange cooldownTicksRange;
    public JobDef jobDef;
}
public class AbilityCompProperties { public Type compClass; }

public class IncidentDef : Def
{
    public Type workerClass;
    public string letterLabel, letterText;
    public LetterDef letterDef;
    IncidentWorker worker;
    public IncidentWorker Worker => worker ??= MakeWorker();
    IncidentWorker MakeWorker() { var w = (IncidentWorker)Activator.CreateInstance(workerClass); w.def = this; return w; }
}
public interface IIncidentTarget { }
public class IncidentParms { public IIncidentTarget target; }
public class IncidentWorker
{
    public IncidentDef def;
    /// <summary>
    /// Only the worker's own check runs here; RimWorld's CanFireNow first applies the def's general
    /// rules, such as refire delays.
    /// </summary>
    public bool CanFireNow(IncidentParms parms) => CanFireNowSub(parms);
    public bool TryExecute(IncidentParms parms) => TryExecuteWorker(parms);
    protected virtual bool CanFireNowSub(IncidentParms parms) => true;
    protected virtual bool TryExecuteWorker(IncidentParms parms) => false;
    protected void SendStandardLetter(IncidentParms parms, LookTargets lookTargets) =>
        Find.LetterStack.ReceiveLetter(def.letterLabel, def.letterText, def.letterDef, lookTargets);
}

public class GameCondition { public GameConditionDef def; public int Duration; }
public static class GameConditionMaker
{
    public static GameCondition MakeCondition(GameConditionDef def, int duration = -1) => new() { def = def, Duration = duration };
}
public class GameConditionManager
{
    public readonly List<GameCondition> ActiveConditions = new();
    /// <summary>
    /// Only adds the condition, and nothing counts Duration down, so it stays active; RimWorld ends
    /// a condition when its duration runs out.
    /// </summary>
    public void RegisterCondition(GameCondition cond) => ActiveConditions.Add(cond);
}

public class WeatherEvent_LightningStrike : WeatherEvent
{
    public readonly IntVec3 strikeLoc;
    /// <summary>
    /// Only records the cell; RimWorld's strike also does damage and can start a fire there.
    /// </summary>
    public WeatherEvent_LightningStrike(Map map, IntVec3 forcedStrikeLoc) : base(map) => strikeLoc = forcedStrikeLoc;
}
public static class TexCommand
{
    public static readonly Texture2D CannotShoot = new() { name = "CannotShoot" }, Attack = new() { name = "Attack" };
}

public class TargetingParameters
{
    public bool canTargetPawns = true, canTargetBuildings = true, canTargetLocations;
    public bool CanTarget(TargetInfo targ) => targ.Thing == null ? canTargetLocations : targ.Thing is Pawn ? canTargetPawns : canTargetBuildings;
}

public class Book : ThingWithComps { }
public class Building_Bookcase : Building, IThingHolder
{
    public readonly ThingOwner innerContainer;
    public Building_Bookcase() => innerContainer = new ThingOwner(this);
}

public class Apparel : ThingWithComps
{
    public Pawn Wearer;
    Verb verb;
    public Verb Verb
    {
        get
        {
            verb ??= (Verb)Activator.CreateInstance(def.verbs[0].verbClass);
            verb.verbProps = def.verbs[0];
            verb.EquipmentSource = this;
            verb.caster = Wearer;
            return verb;
        }
    }
}

public abstract class CompTargetEffect : ThingComp
{
    public abstract void DoEffectOn(Pawn user, Thing target);
    public virtual bool CanApplyOn(Thing target) => true;
}
public class Verb_CastTargetEffect : Verb
{
    protected override bool TryCastShot()
    {
        if (CasterPawn == null || currentTarget.Thing == null) return false;
        foreach (var comp in EquipmentSource.GetComps<CompTargetEffect>()) comp.DoEffectOn(CasterPawn, currentTarget.Thing);
        return true;
    }
}

public class GroundSpawner : ThingWithComps
{
    public int spawnTick;
    protected virtual IntRange ResultSpawnDelay => new(26, 150);
    protected virtual bool SpawnRubble => true;
    public override void SpawnSetup(Map map, bool respawningAfterLoad)
    {
        base.SpawnSetup(map, respawningAfterLoad);
        spawnTick = Find.TickManager.TicksGame + ResultSpawnDelay.RandomInRange;
    }
    protected override void Tick()
    {
        if (Find.TickManager.TicksGame < spawnTick) return;
        Spawn(Map, Position);
        Destroy();
    }
    protected virtual void Spawn(Map map, IntVec3 loc) { }
}

public class Skyfaller_FlyingPawn : Skyfaller
{
    public Pawn Pawn => innerContainer.OfType<Pawn>().FirstOrDefault();
    protected override void SpawnThings()
    {
        if (Pawn != null) GenSpawn.Spawn(Pawn, Position, Map);
    }
}

public enum RotStage { Fresh, Rotting, Dessicated }

public class Faction
{
    public static readonly Faction OfPlayer = new("Player"), OfEntities = new("Entities"), OfHoraxCult = new("Horax cult");
    public readonly string Name;
    public Faction(string name) => Name = name;
    /// <summary>
    /// Any two different non-null factions are hostile here; RimWorld decides by the relation
    /// between the two factions.
    /// </summary>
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
    public void SetTitle(Faction faction, RoyalTitleDef title, bool grantRewards, bool rewardsOnlyForNewestTitle, bool sendLetter)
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
    public void TryGiveAbilityOfLevel(int abilityLevel)
    {
        var def = DefDatabase<AbilityDef>.AllDefs.FirstOrDefault(a => a.level == abilityLevel && pawn.abilities.GetAbility(a) == null);
        if (def != null) pawn.abilities.GainAbility(def);
    }
}

public class Pawn_PsychicEntropyTracker
{
    public float currentEntropy;
    /// <summary>
    /// Fixed at 30 here; RimWorld reads the limit from the pawn's stats.
    /// </summary>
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
    public void DropAll(IntVec3 pos)
    {
        foreach (Apparel a in wornApparel.ToList()) { a.Wearer = null; GenPlace.TryPlaceThing(a, pos, pawn.MapHeld, ThingPlaceMode.Near); }
    }
}

public static class StatExtension
{
    /// <summary>
    /// Reads only the def's base value or the stat's default; RimWorld also applies modifiers from
    /// hediffs, gear and other sources.
    /// </summary>
    public static float GetStatValue(this Thing thing, StatDef stat) =>
        thing.def.statBases.Find(s => s.stat == stat)?.value ?? stat.defaultBaseValue;
}
public static class PawnUtility
{
    public static int GetMaxPsylinkLevel(Pawn pawn) => (int)HediffDefOf.PsychicAmplifier.maxSeverity;
}
public static class RestUtility
{
    /// <summary>
    /// Any living pawn counts as awake here; RimWorld treats a sleeping pawn as not awake.
    /// </summary>
    public static bool Awake(this Pawn pawn) => !pawn.Dead;
}
public class HediffComp_GiveHediffsInRange : HediffComp
{
    public HediffCompProperties_GiveHediffsInRange Props => (HediffCompProperties_GiveHediffsInRange)props;
}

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
    /// <summary>
    /// The pawn only moves next to the target and deals no blow; RimWorld's driver attacks in
    /// melee.
    /// </summary>
    protected override IEnumerable<Toil> MakeNewToils() { yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.Touch); }
}
public class JobDriver_CastAbility : JobDriver
{
    protected override IEnumerable<Toil> MakeNewToils()
    {
        var cast = ToilMaker.MakeToil("CastAbility");
        // The ability fires in the tick this toil runs, with no warmup as RimWorld has.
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
