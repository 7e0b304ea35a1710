// Stand-in of the game host: defs and their XML loader, the mod loader, DefOf filling, translations,
// letters, messages and the log. Not the game itself: only what the mod and its files use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using RimWorld;
using Verse.AI;

namespace Verse
{
    public class Def { public string defName, label, description; public override string ToString() => defName; }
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

        // The host's own defs that the mod names.
        const string HostDefs = """
            <Defs>
              <HediffDef><defName>PsychicAmplifier</defName><label>psylink</label><hediffClass>Hediff_Psylink</hediffClass><maxSeverity>6</maxSeverity></HediffDef>
              <MutantDef><defName>Shambler</defName><label>shambler</label></MutantDef>
              <ThingDef><defName>FlyerArrival</defName><thingClass>Skyfaller_FlyingPawn</thingClass></ThingDef>
              <ThingDef><defName>Human</defName><label>human</label><thingClass>Pawn</thingClass><race /></ThingDef>
              <ThingDef><defName>Corpse</defName><label>corpse</label><thingClass>Corpse</thingClass></ThingDef>
              <GameConditionDef><defName>GrayPall</defName><label>gray pall</label></GameConditionDef>
              <LetterDef><defName>ThreatBig</defName></LetterDef>
              <LetterDef><defName>PositiveEvent</defName></LetterDef>
              <MessageTypeDef><defName>NegativeEvent</defName></MessageTypeDef>
              <StatDef><defName>PsychicSensitivity</defName></StatDef>
              <RoyalTitleDef><defName>Duke</defName><label>duke</label></RoyalTitleDef>
              <JobDef><defName>AttackMelee</defName><driverClass>JobDriver_AttackMelee</driverClass></JobDef>
              <JobDef><defName>CastAbilityOnThing</defName><driverClass>JobDriver_CastAbility</driverClass></JobDef>
            </Defs>
            """;

        // Loads the mod folder once per process: defs, translations, DefOf fields, the Mod classes
        // (which apply their patches) and the static constructors.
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

        // Element names fill fields; <li> fills lists; a Class attribute picks a subclass; def names
        // are resolved after every file is read.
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
        public static void Message(string text) => entries.Add(text);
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
        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true) =>
            messages.Add(new Message(text, lookTargets, def));
    }

    public class TickManager
    {
        public int TicksGame;
        // Every spawned thing of every map ticks once.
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
}

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)] public class DefOf : Attribute { }
    [DefOf] public static class HediffDefOf { public static HediffDef PsychicAmplifier; }
    [DefOf] public static class ThingDefOf { public static ThingDef FlyerArrival, Human, Corpse; }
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
        public void RegisterCondition(GameCondition cond) => ActiveConditions.Add(cond);
    }
}
