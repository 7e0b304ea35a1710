// Stand-in of the game host: things, comps, holders, bookcases, books, corpses, apparel, ground
// spawners, skyfallers and verbs. Not the game itself: only what the mod and its files use.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse
{
    public interface IThingHolder { }
    public class ThingOwner : List<Thing>
    {
        public readonly IThingHolder owner;
        public ThingOwner(IThingHolder owner) => this.owner = owner;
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
        public bool CanHitTarget(LocalTargetInfo target) => caster.Position.DistanceTo(target.Cell) <= verbProps.range;
        public bool TryStartCastOn(LocalTargetInfo target)
        {
            if (!ValidateTarget(target) || !CanHitTarget(target)) return false;
            currentTarget = target;
            return TryCastShot();
        }
        protected abstract bool TryCastShot();
    }
}

namespace RimWorld
{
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
        // The verb of the worn thing: its caster is the wearer, its source the apparel.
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
}
