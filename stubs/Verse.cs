// Stand-in of the game host, only what the mod uses: defs, mod loading, the map, cells and spawning.
namespace Verse;

/// <summary>
/// Imitates the game host's def database, mod loading, map grids, ticking and spawning so the mod
/// can run outside the game. LoadedModManager.Load reads the built-in defs first, then the mod's
/// About, Defs and English Keyed XML. It runs the queued def-reference resolvers only after every
/// def exists, then fills DefOf fields by name, constructs Mod subclasses and runs
/// StaticConstructorOnStartup class constructors; a second call returns the first content pack. Map
/// keeps flat per-cell arrays indexed by z times width plus x. Letters, messages, log lines,
/// effecters and motes are only recorded in lists.
/// </summary>
public class Def { public string defName, label; public override string ToString() => defName; }
public class ThingDef : Def
{
    public Type thingClass = typeof(ThingWithComps);
    public RaceProperties race;
    public List<StatModifier> statBases = new();
    public List<CompProperties> comps = new();
    public List<VerbProperties> verbs = new();
}
public class RaceProperties { public ThinkTreeDef thinkTreeMain; }
public class CompProperties { public Type compClass; }
public class HediffDef : Def
{
    public Type hediffClass = typeof(HediffWithComps);
    public float initialSeverity = 1f, minSeverity, maxSeverity = float.MaxValue;
    public List<HediffCompProperties> comps = new();
}
public class HediffCompProperties { public Type compClass; }
public class PawnKindDef : Def { public ThingDef race; public MutantDef mutant; public List<AbilityDef> abilities = new(); }
public class JobDef : Def { public Type driverClass; }
public class MentalStateDef : Def { public Type stateClass; }
public class ThinkTreeDef : Def { public ThinkNode thinkRoot; }
public class TerrainDef : Def { public bool IsWater; }
public class LetterDef : Def { }
public class MessageTypeDef : Def { }
public class ReservationLayerDef : Def { }
public class EffecterDef : Def
{
    public Effecter Spawn(IntVec3 cell, Map map) => Effecter.Make(this, new TargetInfo(cell, map), map);
    public Effecter SpawnAttached(Thing thing, Map map) => Effecter.Make(this, thing, map);
}

public class StaticConstructorOnStartup : Attribute { }
public class MayRequireRoyaltyAttribute : Attribute { }

public static class DefDatabase<T> where T : Def
{
    public static IEnumerable<T> AllDefs => LoadedModManager.defs.OfType<T>();
    /// <summary>
    /// Returns null without logging anything when no def has that name, unlike the game, where
    /// GetNamed logs an error for a missing def.
    /// </summary>
    public static T GetNamed(string defName) => AllDefs.FirstOrDefault(d => d.defName == defName);
    public static void Add(T def) => LoadedModManager.defs.Add(def);
}

public class ModContentPack { public string RootDir, Name, PackageId; }
public abstract class Mod { public ModContentPack Content { get; } protected Mod(ModContentPack content) => Content = content; }

public static class LoadedModManager
{
    internal static readonly List<Def> defs = new();
    internal static readonly Dictionary<string, string> keyed = new();
    static readonly List<Action> resolvers = new();
    static List<Type> types;
    static ModContentPack content;

    const string HostDefs = """
        <Defs>
          <HediffDef><defName>PsychicAmplifier</defName><hediffClass>Hediff_Psylink</hediffClass><maxSeverity>6</maxSeverity></HediffDef>
          <MutantDef><defName>Shambler</defName></MutantDef>
          <ThingDef><defName>FlyerArrival</defName><thingClass>Skyfaller_FlyingPawn</thingClass></ThingDef>
          <ThingDef><defName>Human</defName><thingClass>Pawn</thingClass><race /></ThingDef>
          <ThingDef><defName>Corpse</defName><thingClass>Corpse</thingClass></ThingDef>
          <GameConditionDef><defName>GrayPall</defName></GameConditionDef>
          <LetterDef><defName>ThreatBig</defName></LetterDef>
          <LetterDef><defName>PositiveEvent</defName></LetterDef>
          <MessageTypeDef><defName>NegativeEvent</defName></MessageTypeDef>
          <StatDef><defName>PsychicSensitivity</defName></StatDef>
          <RoyalTitleDef><defName>Duke</defName><label>duke</label></RoyalTitleDef>
          <JobDef><defName>AttackMelee</defName><driverClass>JobDriver_AttackMelee</driverClass></JobDef>
          <JobDef><defName>CastAbilityOnThing</defName><driverClass>JobDriver_CastAbility</driverClass></JobDef>
        </Defs>
        """;

    public static ModContentPack Load(string rootDir, Assembly modAssembly)
    {
        if (content != null) return content;
        types = typeof(Def).Assembly.GetTypes().Concat(modAssembly.GetTypes()).ToList();
        var hostDefs = new XmlDocument();
        hostDefs.LoadXml(HostDefs);
        ReadDefs(hostDefs);
        var about = Xml(Path.Combine(rootDir, "About", "About.xml")).DocumentElement;
        content = new ModContentPack { RootDir = rootDir, Name = about["name"]?.InnerText, PackageId = about["packageId"]?.InnerText };
        foreach (var file in Directory.GetFiles(Path.Combine(rootDir, "Defs"), "*.xml", SearchOption.AllDirectories))
            ReadDefs(Xml(file));
        resolvers.ForEach(r => r());
        foreach (var file in Directory.GetFiles(Path.Combine(rootDir, "Languages", "English", "Keyed"), "*.xml"))
            foreach (var e in Xml(file).DocumentElement.ChildNodes.OfType<XmlElement>())
                keyed[e.Name] = e.InnerText;
        foreach (var type in types.Where(t => t.IsDefined(typeof(DefOf))))
            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var def = defs.FirstOrDefault(d => field.FieldType.IsInstanceOfType(d) && d.defName == field.Name);
                if (def != null) field.SetValue(null, def);
                else if (!field.IsDefined(typeof(MayRequireRoyaltyAttribute)))
                    Log.Error($"Failed to find {field.FieldType.Name} named {field.Name} for {type.Name}");
            }
        foreach (var type in modAssembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Mod))))
            Activator.CreateInstance(type, content);
        foreach (var type in modAssembly.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartup))))
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        return content;
    }

    static XmlDocument Xml(string path) { var doc = new XmlDocument(); doc.Load(path); return doc; }

    static Type TypeNamed(string name) =>
        types.FirstOrDefault(t => t.FullName == name) ?? types.FirstOrDefault(t => t.Name == name);

    static void ReadDefs(XmlDocument doc)
    {
        foreach (var e in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
        {
            var type = TypeNamed(e.Name);
            if (type == null || !type.IsSubclassOf(typeof(Def))) Log.Error($"Unknown def type {e.Name}");
            else defs.Add((Def)Read(e, type));
        }
    }

    static void ResolveLater(Type defType, string defName, Action<Def> set) => resolvers.Add(() =>
    {
        var def = defs.FirstOrDefault(d => defType.IsInstanceOfType(d) && d.defName == defName);
        if (def == null) Log.Error($"Could not resolve {defType.Name} {defName}");
        else set(def);
    });

    static object Read(XmlElement node, Type type)
    {
        var className = node.GetAttribute("Class");
        if (className != "") type = TypeNamed(className);
        var text = node.InnerText.Trim();
        if (type == typeof(string)) return text;
        if (type == typeof(Type)) return TypeNamed(text);
        if (type.IsEnum) return Enum.Parse(type, text);
        if (type.IsPrimitive) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        if (type == typeof(IntRange)) { var p = text.Split('~'); return new IntRange(int.Parse(p[0]), int.Parse(p[^1])); }
        var obj = Activator.CreateInstance(type);
        if (obj is IList list)
        {
            var itemType = type.GetGenericArguments()[0];
            foreach (var li in node.ChildNodes.OfType<XmlElement>())
                if (itemType.IsSubclassOf(typeof(Def))) ResolveLater(itemType, li.InnerText.Trim(), d => list.Add(d));
                else list.Add(Read(li, itemType));
            return list;
        }
        foreach (var child in node.ChildNodes.OfType<XmlElement>())
        {
            FieldInfo field = null;
            for (var t = type; t != null && field == null; t = t.BaseType)
                field = t.GetField(child.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (field == null) Log.Error($"{type.Name} has no field {child.Name}");
            else if (field.FieldType.IsSubclassOf(typeof(Def))) ResolveLater(field.FieldType, child.InnerText.Trim(), d => field.SetValue(obj, d));
            else field.SetValue(obj, Read(child, field.FieldType));
        }
        return obj;
    }
}

public static class Translator
{
    public static string Translate(this string key, params object[] args)
    {
        if (!LoadedModManager.keyed.TryGetValue(key, out var text)) return key;
        for (int i = 0; i < args.Length; i++) text = text.Replace("{" + i + "}", args[i]?.ToString());
        return text;
    }
}

public static class GenText
{
    public static bool NullOrEmpty(this string s) => string.IsNullOrEmpty(s);
    public static string CapitalizeFirst(this string s) => s.NullOrEmpty() ? s : char.ToUpper(s[0]) + s[1..];
}

public static class Log
{
    public static readonly List<string> entries = new();
    public static void Warning(string text) => entries.Add("Warning: " + text);
    public static void Error(string text) => entries.Add("Error: " + text);
}

public class LookTargets
{
    public readonly List<TargetInfo> targets = new();
    public LookTargets(IntVec3 cell, Map map) => targets.Add(new TargetInfo(cell, map));
    public LookTargets(Thing thing) => targets.Add(thing);
    public static implicit operator LookTargets(Thing thing) => new(thing);
}

public record Letter(string label, string text, LetterDef def, LookTargets lookTargets);
public class LetterStack
{
    public readonly List<Letter> letters = new();
    public void ReceiveLetter(string label, string text, LetterDef textLetterDef, LookTargets lookTargets = null) =>
        letters.Add(new Letter(label, text, textLetterDef, lookTargets));
}

public record Message(string text, LookTargets lookTargets, MessageTypeDef def);
public static class Messages
{
    public static readonly List<Message> messages = new();
    public static void Message(string text, LookTargets lookTargets, MessageTypeDef def) =>
        messages.Add(new Message(text, lookTargets, def));
}

public class TickManager
{
    public int TicksGame;
    public void DoSingleTick()
    {
        TicksGame++;
        foreach (var map in Find.Maps.ToList())
            foreach (var thing in map.spawnedThings.ToList())
                if (thing.Spawned) thing.DoTick();
    }
}

public static class Find
{
    public static readonly TickManager TickManager = new();
    public static readonly LetterStack LetterStack = new();
    public static readonly List<Map> Maps = new();
}

public record struct IntVec3(int x, int y, int z)
{
    public static readonly IntVec3 Invalid = new(-1000, -1000, -1000);
    public bool IsValid => y >= 0;
    public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public bool InHorDistOf(IntVec3 other, float maxDist) => (x - other.x) * (x - other.x) + (z - other.z) * (z - other.z) <= maxDist * maxDist;
    public float DistanceTo(IntVec3 other) => MathF.Sqrt((x - other.x) * (x - other.x) + (z - other.z) * (z - other.z));
    public bool AdjacentTo8WayOrInside(IntVec3 other) => Math.Abs(x - other.x) <= 1 && Math.Abs(z - other.z) <= 1;
    public Vector3 ToVector3() => new(x, y, z);
    public override string ToString() => $"({x}, {y}, {z})";
}
public record struct IntRange(int min, int max) { public int RandomInRange => Rand.RangeInclusive(min, max); }
public record struct Rot4(int AsInt) { public static Rot4 East => new(1); }

public enum Danger { None, Some, Deadly }
public enum TraverseMode { ByPawn, PassDoors, NoPassClosedDoors }
public struct TraverseParms
{
    /// <summary>
    /// Both overloads ignore every argument and return default, unlike the game, where the result
    /// carries the pawn, traverse mode and danger limit.
    /// </summary>
    public static TraverseParms For(Pawn pawn, Danger maxDanger = Danger.Deadly) => default;
    public static TraverseParms For(TraverseMode mode, Danger maxDanger, bool canBashDoors, bool alwaysUseAvoidGrid, bool canBashFences) => default;
}
public class Region { }
public enum ThingPlaceMode { Direct, Near }
public enum ThingRequestGroup { Book, BookshelfUser, Corpse }
public struct ThingRequest
{
    public ThingRequestGroup group;
    public static ThingRequest ForGroup(ThingRequestGroup group) => new() { group = group };
    public bool Accepts(Thing t) => group switch
    {
        ThingRequestGroup.Book => t is Book,
        ThingRequestGroup.BookshelfUser => t is Building_Bookcase,
        _ => t is Corpse,
    };
}

public readonly record struct TargetInfo(Thing Thing, IntVec3 cell, Map map)
{
    public TargetInfo(Thing thing) : this(thing, IntVec3.Invalid, null) { }
    public TargetInfo(IntVec3 cell, Map map) : this(null, cell, map) { }
    public IntVec3 Cell => Thing?.Position ?? cell;
    public Map Map => Thing?.Map ?? map;
    public static implicit operator TargetInfo(Thing thing) => new(thing);
}
public readonly record struct LocalTargetInfo(Thing Thing, IntVec3 cell)
{
    public LocalTargetInfo(Thing thing) : this(thing, IntVec3.Invalid) { }
    public LocalTargetInfo(IntVec3 cell) : this(null, cell) { }
    public static LocalTargetInfo Invalid => new(IntVec3.Invalid);
    public Pawn Pawn => Thing as Pawn;
    public IntVec3 Cell => Thing?.Position ?? cell;
    public bool IsValid => Thing != null || cell.IsValid;
    public TargetInfo ToTargetInfo(Map map) => new(Thing, cell, map);
    public static implicit operator LocalTargetInfo(Thing thing) => new(thing);
    public static implicit operator LocalTargetInfo(IntVec3 cell) => new(cell);
}

public class Map : IIncidentTarget
{
    public readonly IntVec3 Size;
    public readonly TerrainDef[] terrainGrid;
    public readonly bool[] roofGrid, fogGrid;
    public readonly List<Thing>[] thingGrid;
    public readonly List<Thing> spawnedThings = new();
    public readonly Dictionary<Thing, Pawn> reservations = new();
    public readonly List<Effecter> effecters = new();
    public readonly List<Mote> motes = new();
    public readonly ListerThings listerThings;
    public readonly MapPawns mapPawns;
    public readonly WeatherManager weatherManager = new();
    public readonly GameConditionManager GameConditionManager = new();

    public Map(int sizeX, int sizeZ)
    {
        Size = new IntVec3(sizeX, 1, sizeZ);
        int n = sizeX * sizeZ;
        var soil = new TerrainDef { defName = "Soil" };
        terrainGrid = Enumerable.Repeat(soil, n).ToArray();
        roofGrid = new bool[n];
        fogGrid = new bool[n];
        thingGrid = Enumerable.Range(0, n).Select(_ => new List<Thing>()).ToArray();
        listerThings = new ListerThings(this);
        mapPawns = new MapPawns(this);
        Find.Maps.Add(this);
    }

    public int Index(IntVec3 c) => c.z * Size.x + c.x;
    public IEnumerable<IntVec3> AllCells => Enumerable.Range(0, Size.x * Size.z).Select(i => new IntVec3(i % Size.x, 0, i / Size.x));

    // Standable cells reachable from root (8-way steps), nearest steps first.
    public IEnumerable<IntVec3> Flood(IntVec3 root, float radius = 9999f)
    {
        var seen = new HashSet<IntVec3> { root };
        var queue = new Queue<IntVec3>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            var c = queue.Dequeue();
            if (c.Standable(this)) yield return c;
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    var next = c + new IntVec3(dx, 0, dz);
                    if (next.Standable(this) && next.InHorDistOf(root, radius) && seen.Add(next)) queue.Enqueue(next);
                }
        }
    }

    // The first reachable standable cell from which dest counts as reached, or Invalid.
    public IntVec3 ReachCell(IntVec3 from, LocalTargetInfo dest, PathEndMode peMode)
    {
        foreach (var c in Flood(from))
            if (peMode == PathEndMode.OnCell ? c == dest.Cell : c.AdjacentTo8WayOrInside(dest.Cell)) return c;
        return IntVec3.Invalid;
    }
}

public class ListerThings
{
    readonly Map map;
    public ListerThings(Map map) => this.map = map;
    public List<Thing> ThingsMatching(ThingRequest req) => map.spawnedThings.Where(req.Accepts).ToList();
    public List<Thing> ThingsInGroup(ThingRequestGroup group) => ThingsMatching(ThingRequest.ForGroup(group));
}
public class MapPawns
{
    readonly Map map;
    public MapPawns(Map map) => this.map = map;
    public List<Pawn> AllPawns => map.spawnedThings.OfType<Pawn>().ToList();
    public List<Pawn> PawnsInFaction(Faction faction) => AllPawns.FindAll(p => p.Faction == faction);
}

public static class GridsUtility
{
    public static bool InBounds(this IntVec3 c, Map map) => c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z;
    /// <summary>
    /// Only bounds and the presence of any Building decide standability here, and terrain is never
    /// checked, unlike the game, where terrain walkability and each thing's passability decide it.
    /// </summary>
    public static bool Standable(this IntVec3 c, Map map) => c.InBounds(map) && !c.GetThingList(map).Any(t => t is Building);
    public static bool Roofed(this IntVec3 c, Map map) => map.roofGrid[map.Index(c)];
    public static bool Fogged(this IntVec3 c, Map map) => map.fogGrid[map.Index(c)];
    public static bool CloseToEdge(this IntVec3 c, Map map, int edgeDist) =>
        c.x < edgeDist || c.z < edgeDist || c.x >= map.Size.x - edgeDist || c.z >= map.Size.z - edgeDist;
    public static TerrainDef GetTerrain(this IntVec3 c, Map map) => map.terrainGrid[map.Index(c)];
    public static List<Thing> GetThingList(this IntVec3 c, Map map) => c.InBounds(map) ? map.thingGrid[map.Index(c)] : new();
    public static Thing GetFirstThing(this IntVec3 c, Map map, ThingDef def) => c.GetThingList(map).Find(t => t.def == def);
}

public static class Rand
{
    static Random random = new();
    public static int Seed { set => random = new Random(value); }
    public static float Value => (float)random.NextDouble();
    public static int RangeInclusive(int min, int max) => random.Next(min, max + 1);
    public static bool MTBEventOccurs(float mtb, float mtbUnit, float checkDuration) => Value < checkDuration / (mtb * mtbUnit);
    public static T RandomElement<T>(this IList<T> list) => list[random.Next(list.Count)];
}

public static class CellFinder
{
    static bool Pick(IEnumerable<IntVec3> cells, out IntVec3 result)
    {
        var list = cells.ToList();
        result = list.Count > 0 ? list.RandomElement() : IntVec3.Invalid;
        return list.Count > 0;
    }
    public static bool TryFindRandomCell(Map map, Predicate<IntVec3> validator, out IntVec3 result) =>
        Pick(map.AllCells.Where(c => validator(c)), out result);
    public static bool TryFindRandomCellNear(IntVec3 root, Map map, int squareRadius, Predicate<IntVec3> validator, out IntVec3 result) =>
        Pick(map.AllCells.Where(c => Math.Abs(c.x - root.x) <= squareRadius && Math.Abs(c.z - root.z) <= squareRadius && (validator == null || validator(c))), out result);
    /// <summary>
    /// traverseParms and regionValidator are ignored here; candidates come only from a flood over
    /// standable cells within radius, filtered by cellValidator.
    /// </summary>
    public static bool TryFindRandomReachableNearbyCell(IntVec3 root, Map map, float radius, TraverseParms traverseParms,
        Predicate<IntVec3> cellValidator, Predicate<Region> regionValidator, out IntVec3 result) =>
        Pick(map.Flood(root, radius).Where(c => cellValidator == null || cellValidator(c)), out result);
}

public static class GenRadial
{
    public static IEnumerable<IntVec3> RadialCellsAround(IntVec3 center, float radius, bool useCenter)
    {
        int r = (int)Math.Ceiling(radius);
        for (int dx = -r; dx <= r; dx++)
            for (int dz = -r; dz <= r; dz++)
            {
                var c = center + new IntVec3(dx, 0, dz);
                if (c.InHorDistOf(center, radius) && (useCenter || c != center)) yield return c;
            }
    }
}

public static class GenClosest
{
    /// <summary>
    /// traverseParams is ignored here; reachability is only the flood-fill test in Map.ReachCell.
    /// </summary>
    public static Thing ClosestThingReachable(IntVec3 root, Map map, ThingRequest thingReq, PathEndMode peMode,
        TraverseParms traverseParams, float maxDistance = 9999f, Predicate<Thing> validator = null) =>
        map.listerThings.ThingsMatching(thingReq).Where(t => t.Position.InHorDistOf(root, maxDistance))
            .OrderBy(t => t.Position.DistanceTo(root))
            .FirstOrDefault(t => map.ReachCell(root, t, peMode).IsValid && (validator == null || validator(t)));
}

public static class GenSpawn
{
    public static Thing Spawn(ThingDef def, IntVec3 loc, Map map) => Spawn(ThingMaker.MakeThing(def), loc, map);
    public static Thing Spawn(Thing thing, IntVec3 loc, Map map)
    {
        thing.holdingOwner?.Remove(thing);
        thing.Position = loc;
        thing.SpawnSetup(map, false);
        return thing;
    }
}

public static class GenPlace
{
    // Near: the closest standable cell within 10 of center.
    public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode)
    {
        var cells = GenRadial.RadialCellsAround(center, 10f, true).Where(c => c.Standable(map)).OrderBy(c => c.DistanceTo(center)).ToList();
        if (cells.Count == 0) return false;
        GenSpawn.Spawn(thing, cells[0], map);
        return true;
    }
}

public abstract class WeatherEvent { public readonly Map map; protected WeatherEvent(Map map) => this.map = map; }
public class WeatherEventHandler
{
    public readonly List<WeatherEvent> LiveEventsListForReading = new();
    public void AddEvent(WeatherEvent newEvent) => LiveEventsListForReading.Add(newEvent);
}
public class WeatherManager { public readonly WeatherEventHandler eventHandler = new(); }

public class Effecter
{
    public EffecterDef def; public TargetInfo target; public int ticks; public bool ended;
    internal static Effecter Make(EffecterDef def, TargetInfo target, Map map)
    {
        var e = new Effecter { def = def, target = target };
        map?.effecters.Add(e);
        return e;
    }
    /// <summary>
    /// Both targets are ignored and nothing is shown; the stub only counts ticks.
    /// </summary>
    public void EffectTick(TargetInfo a, TargetInfo b) => ticks++;
    public void ForceEnd() => ended = true;
}

public class Mote : Thing
{
    public string text; public Thing link; public int lastMaintainTick = -1;
    public void Maintain() => lastMaintainTick = Find.TickManager.TicksGame;
}
public static class MoteMaker
{
    public static Mote MakeAttachedOverlay(Thing thing, ThingDef moteDef, Vector3 offset) => Add(thing.Map, new Mote { def = moteDef, link = thing });
    /// <summary>
    /// loc is ignored; the mote only carries the text and is added to the map's list.
    /// </summary>
    public static void ThrowText(Vector3 loc, Map map, string text) => Add(map, new Mote { text = text });
    static Mote Add(Map map, Mote mote) { map.motes.Add(mote); return mote; }
}

public static class GenUI { public static Texture2D mouseAttachment; public static void DrawMouseAttachment(Texture2D icon) => mouseAttachment = icon; }
public static class Widgets { public static string mouseAttachedLabel; public static void MouseAttachedLabel(string label) => mouseAttachedLabel = label; }
