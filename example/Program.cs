// Fires the lich attack on a small colony map through the host stand-in and prints what happens.
using AnomalyLich;
using AnomalyLich.AI.MentalStates;
using RimWorld;
using Verse;

// Loads the mod from the folder four levels above the build output. It then builds a 40 by 40 map
// with three bookcases that each hold a book, three loose books and three player colonists, and
// fires the LichAttack incident. After that it runs up to 8000 ticks, printing each new letter,
// message, lightning strike and newly spawned pawn or LichSpawner. It stops early once every pawn
// in a MentalState_StealBooks state has hauled its book.
LoadedModManager.Load(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../..")), typeof(AnomalyLichMod).Assembly);
Rand.Seed = 7;
var map = new Map(40, 40);
var bookDef = new ThingDef { label = "book", thingClass = typeof(Book) };
foreach (var x in new[] { 12, 14, 16 })
{
    ((Building_Bookcase)GenSpawn.Spawn(new ThingDef { label = "bookcase", thingClass = typeof(Building_Bookcase) }, new IntVec3(x, 0, 28), map))
        .innerContainer.TryAdd(ThingMaker.MakeThing(bookDef));
    GenSpawn.Spawn(bookDef, new IntVec3(x, 0, 12), map);
    GenSpawn.Spawn(PawnGenerator.GeneratePawn(new PawnKindDef { label = "colonist", race = ThingDefOf.Human }, Faction.OfPlayer), new IntVec3(x + 8, 0, 20), map);
}
var incident = DefDatabase<IncidentDef>.GetNamed("LichAttack");
var parms = new IncidentParms { target = map };
// The interpolation is evaluated left to right, so CanFireNow checks the map before TryExecute
// changes it.
Console.WriteLine($"Lich attack can fire: {incident.Worker.CanFireNow(parms)}, fired: {incident.Worker.TryExecute(parms)}");
var seen = new HashSet<Thing>();
// These counters hold how many letters, messages and weather events were already printed, so each
// tick prints only entries added since.
int letters = 0, messages = 0, strikes = 0;
for (int tick = 0; tick < 8000; tick++)
{
    Find.TickManager.DoSingleTick();
    for (; letters < Find.LetterStack.letters.Count; letters++)
        Console.WriteLine($"[{tick}] LETTER {Find.LetterStack.letters[letters].label}: {Find.LetterStack.letters[letters].text}");
    for (; messages < Messages.messages.Count; messages++) Console.WriteLine($"[{tick}] MESSAGE {Messages.messages[messages].text}");
    var events = map.weatherManager.eventHandler.LiveEventsListForReading;
    for (; strikes < events.Count; strikes++) Console.WriteLine($"[{tick}] LIGHTNING at {((WeatherEvent_LightningStrike)events[strikes]).strikeLoc}");
    foreach (var thing in map.spawnedThings.Where(t => t is Pawn or LichSpawner && seen.Add(t)).ToList())
        Console.WriteLine($"[{tick}] UP {thing.Label} ({thing.Faction}) at {thing.Position}" + (thing is Pawn { lord: not null } p ? $", lord of {p.lord.ownedPawns.Count}" : ""));
    var thieves = map.mapPawns.AllPawns.Select(p => p.MentalState).OfType<MentalState_StealBooks>().ToList();
    // The count check is needed because All is true on an empty list, which would end the run
    // before any thief exists.
    if (thieves.Count > 0 && thieves.All(s => s.alreadyHauledBook)) break;
}
