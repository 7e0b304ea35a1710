// Stand-in of the game host: cells, the map and its grids, spawning and placing, cell searches,
// reachability (a path over standable cells), reservations, weather events, effecters, motes and
// Rand. Not the game itself: only what the mod and its files use.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace UnityEngine
{
    public record struct Vector3(float x, float y, float z) { public static Vector3 zero => default; }
    public class Texture2D { public string name; public override string ToString() => name; }
    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
    }
}

namespace Verse
{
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
    public record struct Rot4(int AsInt) { public static Rot4 North => new(0); public static Rot4 East => new(1); }

    public enum Danger { None, Some, Deadly }
    public enum TraverseMode { ByPawn, PassDoors, NoPassClosedDoors }
    public struct TraverseParms
    {
        public Pawn pawn; public TraverseMode mode; public Danger maxDanger;
        public static TraverseParms For(Pawn pawn, Danger maxDanger = Danger.Deadly) => new() { pawn = pawn, maxDanger = maxDanger };
        public static TraverseParms For(TraverseMode mode, Danger maxDanger = Danger.Deadly, bool canBashDoors = false, bool alwaysUseAvoidGrid = false, bool canBashFences = false) =>
            new() { mode = mode, maxDanger = maxDanger };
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

    public readonly struct TargetInfo
    {
        public readonly Thing Thing; readonly IntVec3 cell; readonly Map map;
        public TargetInfo(Thing thing) { Thing = thing; cell = IntVec3.Invalid; map = null; }
        public TargetInfo(IntVec3 cell, Map map) { Thing = null; this.cell = cell; this.map = map; }
        public IntVec3 Cell => Thing?.Position ?? cell;
        public Map Map => Thing?.Map ?? map;
        public static implicit operator TargetInfo(Thing thing) => new(thing);
    }
    public readonly struct LocalTargetInfo
    {
        readonly Thing thing; readonly IntVec3 cell;
        public LocalTargetInfo(Thing thing) { this.thing = thing; cell = IntVec3.Invalid; }
        public LocalTargetInfo(IntVec3 cell) { thing = null; this.cell = cell; }
        public static LocalTargetInfo Invalid => new(IntVec3.Invalid);
        public Thing Thing => thing;
        public Pawn Pawn => thing as Pawn;
        public IntVec3 Cell => thing?.Position ?? cell;
        public bool IsValid => thing != null || cell.IsValid;
        public TargetInfo ToTargetInfo(Map map) => thing != null ? new TargetInfo(thing) : new TargetInfo(cell, map);
        public static implicit operator LocalTargetInfo(Thing thing) => new(thing);
        public static implicit operator LocalTargetInfo(IntVec3 cell) => new(cell);
        public static bool operator ==(LocalTargetInfo a, LocalTargetInfo b) => a.thing == b.thing && a.cell == b.cell;
        public static bool operator !=(LocalTargetInfo a, LocalTargetInfo b) => !(a == b);
        public override bool Equals(object obj) => obj is LocalTargetInfo o && o == this;
        public override int GetHashCode() => HashCode.Combine(thing, cell);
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
        public static void ThrowText(Vector3 loc, Map map, string text) => Add(map, new Mote { text = text });
        static Mote Add(Map map, Mote mote) { map.motes.Add(mote); return mote; }
    }

    public static class GenUI { public static Texture2D mouseAttachment; public static void DrawMouseAttachment(Texture2D icon) => mouseAttachment = icon; }
    public static class Widgets { public static string mouseAttachedLabel; public static void MouseAttachedLabel(string label) => mouseAttachedLabel = label; }
}

namespace RimWorld
{
    public class WeatherEvent_LightningStrike : WeatherEvent
    {
        public readonly IntVec3 strikeLoc;
        public WeatherEvent_LightningStrike(Map map, IntVec3 forcedStrikeLoc) : base(map) => strikeLoc = forcedStrikeLoc;
    }
    public static class TexCommand
    {
        public static readonly Texture2D CannotShoot = new() { name = "CannotShoot" }, Attack = new() { name = "Attack" };
    }
}
