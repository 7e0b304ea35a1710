// Fires the lich attack on a small colony map through the host stand-in and prints what happens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AnomalyLich;
using AnomalyLich.AI.MentalStates;
using RimWorld;
using Verse;

LoadedModManager.Load(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../..")), typeof(AnomalyLichMod).Assembly);
Rand.Seed = 7;
var map = new Map(40, 40);
ThingDef Def<T>(string name) => new() { defName = name, label = name, thingClass = typeof(T) };
var bookDef = Def<Book>("book");
var caseDef = Def<Building_Bookcase>("bookcase");
foreach (var x in new[] { 12, 14, 16 })
{
    var bookcase = (Building_Bookcase)GenSpawn.Spawn(caseDef, new IntVec3(x, 0, 28), map);
    bookcase.innerContainer.TryAdd(ThingMaker.MakeThing(bookDef));
    GenSpawn.Spawn(bookDef, new IntVec3(x, 0, 12), map);
}
for (int i = 0; i < 3; i++)
    GenSpawn.Spawn(PawnGenerator.GeneratePawn(new PawnKindDef { defName = "Colonist", label = "colonist", race = ThingDefOf.Human }, Faction.OfPlayer),
        new IntVec3(20 + i, 0, 20), map);

var incident = DefDatabase<IncidentDef>.GetNamed("LichAttack");
var parms = new IncidentParms { target = map };
Console.WriteLine($"Lich attack can fire: {incident.Worker.CanFireNow(parms)}, fired: {incident.Worker.TryExecute(parms)}");
var seen = new HashSet<Thing>();
int letters = 0, messages = 0, strikes = 0, log = 0;
for (int tick = 0; tick < 8000; tick++)
{
    Find.TickManager.DoSingleTick();
    for (; letters < Find.LetterStack.letters.Count; letters++)
    {
        var l = Find.LetterStack.letters[letters];
        Console.WriteLine($"[{tick}] LETTER ({l.def}) {l.label}: {l.text} at {l.lookTargets.targets[0].Cell}");
    }
    for (; messages < Messages.messages.Count; messages++) Console.WriteLine($"[{tick}] MESSAGE {Messages.messages[messages].text}");
    var events = map.weatherManager.eventHandler.LiveEventsListForReading;
    for (; strikes < events.Count; strikes++) Console.WriteLine($"[{tick}] LIGHTNING at {((WeatherEvent_LightningStrike)events[strikes]).strikeLoc}");
    for (; log < Log.entries.Count; log++) Console.WriteLine($"[{tick}] LOG {Log.entries[log]}");
    foreach (var thing in map.spawnedThings.Where(t => t is Pawn or LichSpawner && seen.Add(t)).ToList())
        Console.WriteLine($"[{tick}] UP {thing.Label} ({thing.Faction?.ToString() ?? "-"}) at {thing.Position}" +
            (thing is Pawn { lord: not null } p ? $", lord of {p.lord.ownedPawns.Count}" : "") +
            (thing is Pawn { MentalState: MentalState_StealBooks } ? ", stealing books" : ""));
    var thieves = map.mapPawns.AllPawns.Select(p => p.MentalState).OfType<MentalState_StealBooks>().ToList();
    if (thieves.Count > 0 && thieves.All(s => s.alreadyHauledBook))
    {
        Console.WriteLine($"[{tick}] Every crow has stolen: {string.Join(", ", thieves.Select(s => s.pawn.inventory.innerContainer[0]))}.");
        break;
    }
}
