/*
 * Drives the AnomalyLich mod through an in-process game world and checks pawns, hediffs, weather
 * events, messages and letters. Each test builds a fresh 30 by 30 map with NewMap, places things,
 * and advances the simulation with Tick. The game singletons are shared by all tests, so the
 * assembly attribute turns off parallel test runs. Spawn puts pawns on row z 15, and Bookcase puts
 * bookcases at given cells.
 */
using System;
using System.IO;
using System.Linq;
using AnomalyLich;
using AnomalyLich.AI.MentalStates;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LichTests
{
    static Map NewMap()
    {
        // The base directory is the build output, and climbing four levels gives the folder the
        // loader reads along with the mod assembly.
        LoadedModManager.Load(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../..")), typeof(AnomalyLichMod).Assembly);
        // Clearing the global map list keeps maps from earlier tests out of Find.Maps.
        Find.Maps.Clear();
        return new Map(30, 30);
    }

    static void Tick(int n) { for (int i = 0; i < n; i++) Find.TickManager.DoSingleTick(); }

    /// <summary>
    /// Every pawn lands on row z 15, so distances between pawns are plain differences of x.
    /// </summary>
    static Pawn Spawn(PawnKindDef kind, Faction faction, int x, Map map) =>
        (Pawn)GenSpawn.Spawn(PawnGenerator.GeneratePawn(kind, faction), new IntVec3(x, 0, 15), map);

    /// <summary>
    /// Each call makes a new ThingDef labelled bookcase, and the message check in the attack test
    /// looks for that label.
    /// </summary>
    static Building_Bookcase Bookcase(Map map, int x, int z) =>
        (Building_Bookcase)GenSpawn.Spawn(new ThingDef { label = "bookcase", thingClass = typeof(Building_Bookcase) }, new IntVec3(x, 0, z), map);

    [Fact]
    public void LoadingFillsDefOfsAndAppliesPatches()
    {
        NewMap();
        Assert.NotNull(ThingDefOfLocal.Apparel_LichSkull);
        Assert.NotNull(EffecterDefOfLocal.LichBook);
        // The count of six patched methods must change whenever a Harmony patch is added or
        // removed.
        Assert.Equal(6, AnomalyLichMod.HarmonyInstance.GetPatchedMethods().Count());
        // The lich mutant must not strip the psychic amplifier, which the attack test expects the
        // lich to carry.
        Assert.DoesNotContain(HediffDefOf.PsychicAmplifier, MutantDefOfLocal.Lich.removesHediffs);
    }

    [Fact]
    public void LichAttackBringsUpLichCultistsAndCrows()
    {
        var map = NewMap();
        Bookcase(map, 15, 22);
        var worker = DefDatabase<IncidentDef>.GetNamed("LichAttack").Worker;
        var parms = new IncidentParms { target = map };
        Assert.True(worker.CanFireNow(parms));
        Assert.True(worker.TryExecute(parms));
        Assert.Equal(60000, map.GameConditionManager.ActiveConditions.Single().Duration);
        // The checks below run after 5100 ticks, by which point the lich, its cultists and crows
        // are expected to exist.
        Tick(5100);
        var lich = map.mapPawns.AllPawns.Single(p => p.IsLich());
        Assert.Equal(Faction.OfEntities, lich.Faction);
        Assert.Equal(RotStage.Dessicated, lich.mutant.rotStage);
        Assert.Contains(lich.health.hediffSet.hediffs, h => h.def == HediffDefOf.PsychicAmplifier);
        Assert.Equal("king", RoyalTitleDefOfLocal.Duke.GetLabelFor(lich));
        Assert.Empty(lich.royalty.heirs);
        // Cultists must share the lich's lord, which puts them in one group with it.
        Assert.Contains(map.mapPawns.AllPawns, p => p.kindDef == PawnKindDefOfLocal.ShamblerLichCultist && p.lord == lich.lord);
        Assert.Contains(Messages.messages, m => m.text.Contains("bookcase"));
    }

    [Fact]
    public void NoValidCellMeansNoIncident()
    {
        var map = NewMap();
        // Roofing every cell leaves no unroofed cell, and the worker must then refuse to fire.
        Array.Fill(map.roofGrid, true);
        Assert.False(DefDatabase<IncidentDef>.GetNamed("LichAttack").Worker.CanFireNow(new IncidentParms { target = map }));
    }

    [Fact]
    public void CrowStealsBookcaseAndStateSurvivesSaving()
    {
        var map = NewMap();
        var bookcase = Bookcase(map, 10, 10);
        var crow = PawnGenerator.GeneratePawn(PawnKindDefOfLocal.Crow, Faction.OfEntities);
        // The crow arrives by skyfaller near the bookcase and is not spawned directly, so the
        // arrival path must leave it in the steal-books state cast below.
        GenPlace.TryPlaceThing(SkyfallerMaker.MakeSkyfaller(ThingDefOfLocal.FlyerArrival_BooksStealer, crow), new IntVec3(12, 0, 12), map, ThingPlaceMode.Near);
        Tick(70);
        var state = (MentalState_StealBooks)crow.MentalState;
        Assert.True(state.alreadyHauledBook);
        Assert.Contains(bookcase, crow.inventory.innerContainer);
        var loaded = new MentalState_StealBooks();
        // Round-tripping through Scribe checks that both fields are saved, and Assert.Same
        // requires the loaded reference to be the same bookcase object.
        Scribe.LoadFromString(Scribe.SaveToString(state), loaded);
        Assert.Same(bookcase, loaded.book);
        Assert.True(loaded.alreadyHauledBook);
    }

    [Fact]
    public void BookValidityBranches()
    {
        var map = NewMap();
        var crow = Spawn(PawnKindDefOfLocal.Crow, Faction.OfEntities, 5, map);
        var book = ThingMaker.MakeThing(new ThingDef { thingClass = typeof(Book) });
        // A book that sits in no container is not valid.
        Assert.False(Utility.IsBookValid(book, crow));
        var bookcase = Bookcase(map, 8, 8);
        bookcase.innerContainer.TryAdd(book);
        Assert.True(Utility.IsBookValid(book, crow));
        // Once the bookcase is reserved for another crow, its book is invalid for this one.
        map.reservations[bookcase] = PawnGenerator.GeneratePawn(PawnKindDefOfLocal.Crow, Faction.OfEntities);
        Assert.False(Utility.IsBookValid(book, crow));
        // When this crow carries the book itself, the reservation no longer counts against it.
        crow.carryTracker.innerContainer.TryAdd(book);
        Assert.True(Utility.IsBookValid(book, crow));
        book.Destroy();
        Assert.False(Utility.IsBookValid(book, crow));
        // With only a destroyed book left, the steal state is expected to end within 500 ticks.
        crow.mindState.mentalStateHandler.TryStartMentalState(MentalStateDefOfLocal.StealBooks);
        Tick(500);
        Assert.Null(crow.MentalState);
    }

    [Fact]
    public void SpawnerPicksBookClusterAndCapsCrows()
    {
        var map = NewMap();
        var bookDef = new ThingDef { thingClass = typeof(Book) };
        foreach (var (x, z) in new[] { (8, 8), (20, 20), (21, 20) }) GenSpawn.Spawn(bookDef, new IntVec3(x, 0, z), map);
        foreach (var (x, z) in new[] { (0, 0), (1, 0), (0, 1), (1, 1) }) Bookcase(map, x, z);
        for (int x = 2; x < 16; x++) { Bookcase(map, x, 24); Bookcase(map, x, 26); }
        DefDatabase<IncidentDef>.GetNamed("LichAttack").Worker.TryExecute(new IncidentParms { target = map });
        // The spawner is expected on the first cell of the two-book pair at (20, 20), not at the
        // lone book at (8, 8) and not among the 32 bookcases.
        Assert.Equal(new IntVec3(20, 0, 20), map.spawnedThings.OfType<LichSpawner>().Single().Position);
        Tick(5100);
        // There are 32 bookcases, yet the number of crows must stop at 30.
        Assert.Equal(30, map.mapPawns.AllPawns.Count(p => p.kindDef == PawnKindDefOfLocal.Crow));
    }

    [Fact]
    public void LichRaisesShamblersAndDiesIntoSkull()
    {
        var map = NewMap();
        var lich = Spawn(PawnKindDefOfLocal.Lich, Faction.OfEntities, 15, map);
        // Index 0 is used as the raise ability, and index 2 is activated below, so these tests
        // depend on the order of the ability list.
        var raise = lich.abilities.abilities[0];
        for (int i = 0; i < 3; i++)
        {
            var dead = Spawn(PawnKindDefOfLocal.Crow, Faction.OfPlayer, 17 + i, map);
            dead.Kill(null);
            // Activation must report success only for the third corpse (i = 2), yet all three
            // corpses are counted as shamblers afterward.
            Assert.Equal(i == 2, raise.Activate(lich, lich));
        }
        Assert.Equal(3, map.mapPawns.AllPawns.Count(p => p.IsShambler));
        Tick(1);
        lich.Kill(null);
        Assert.True(lich.Corpse.Destroyed);
        var late = Spawn(PawnKindDefOfLocal.Crow, Faction.OfEntities, 5, map);
        // A second pawn given the lich hediff also leaves a skull on death, which brings the count
        // to two.
        late.health.AddHediff(MutantDefOfLocal.Lich.hediff);
        late.Kill(null);
        Assert.Equal(2, map.spawnedThings.Count(t => t.def == ThingDefOfLocal.Apparel_LichSkull));
        Assert.Equal("Lich destroyed", Find.LetterStack.letters.Last().label);
    }

    [Fact]
    public void LichCastsLightningAndCrowsButNotUnderRoof()
    {
        var map = NewMap();
        var lich = Spawn(PawnKindDefOfLocal.Lich, Faction.OfEntities, 15, map);
        var colonist = Spawn(PawnKindDefOfLocal.Crow, Faction.OfPlayer, 20, map);
        // With the target's cell roofed, three ticks produce no weather event. After it is
        // unroofed, three ticks must give exactly one lightning event and 3 to 4 arriving flyers.
        map.roofGrid[map.Index(colonist.Position)] = true;
        Tick(3);
        Assert.Empty(map.weatherManager.eventHandler.LiveEventsListForReading);
        map.roofGrid[map.Index(colonist.Position)] = false;
        Tick(3);
        Assert.Single(map.weatherManager.eventHandler.LiveEventsListForReading);
        Assert.InRange(map.spawnedThings.Count(t => t.def == ThingDefOf.FlyerArrival), 3, 4);
        Array.Fill(map.roofGrid, true);
        // A fresh lord is used so that any pawn summoned with the whole map roofed would show up
        // in ownedPawns.
        lich.lord = new();
        lich.abilities.abilities[2].Activate(colonist, colonist);
        Assert.Empty(lich.lord.ownedPawns);
    }

    [Fact]
    public void LichAuraBindsNearShamblersAndDispersionTurnsDamageToEntropy()
    {
        var map = NewMap();
        var lich = Spawn(PawnKindDefOfLocal.Lich, Faction.OfEntities, 15, map);
        var near = Spawn(PawnKindDefOfLocal.ShamblerLichCultist, Faction.OfEntities, 18, map);
        var far = Spawn(PawnKindDefOfLocal.ShamblerLichCultist, Faction.OfEntities, 28, map);
        var other = Spawn(PawnKindDefOfLocal.ShamblerLichCultist, Faction.OfPlayer, 16, map);
        // The default sensitivity is changed only around the damage call and restored before
        // ticking, because the value is global and would otherwise affect later tests.
        StatDefOf.PsychicSensitivity.defaultBaseValue = 0.5f;
        lich.TakeDamage(new DamageInfo(3));
        StatDefOf.PsychicSensitivity.defaultBaseValue = 1f;
        Tick(1);
        var bond = DefDatabase<HediffDef>.GetNamed("Lich_Bond");
        // The cultist three cells away gets the bond at 0.5, while the one 13 cells away and the
        // player-faction one get none.
        Assert.Equal(0.5f, near.health.hediffSet.GetFirstHediffOfDef(bond).Severity);
        Assert.Null(far.health.hediffSet.GetFirstHediffOfDef(bond));
        Assert.Null(other.health.hediffSet.GetFirstHediffOfDef(bond));
        var dispersion = lich.health.hediffSet.hediffs.Single(h => h is Hediff_PsionicDispersion);
        Assert.Equal(0.1f, dispersion.Severity, 3);
        Assert.Equal(1, dispersion.ageTicks);
        Assert.Contains(map.motes, m => m.text == "Dispersed");
        Assert.Equal(RotStage.Fresh, near.mutant.rotStage);
        // Starting a null job is expected to log a warning as its last log entry.
        near.jobs.StartJob(null);
        Assert.StartsWith("Warning", Log.entries.Last());
    }

    [Fact]
    public void SkullCastsLightning()
    {
        var map = NewMap();
        var wearer = Spawn(PawnKindDefOfLocal.Crow, Faction.OfPlayer, 5, map);
        var target = Spawn(PawnKindDefOfLocal.Crow, Faction.OfEntities, 9, map);
        var skull = (Apparel)ThingMaker.MakeThing(ThingDefOfLocal.Apparel_LichSkull);
        wearer.apparel.Wear(skull);
        Assert.True(skull.Verb.TryStartCastOn(target));
        // A single cast is expected to produce three lightning events.
        Assert.Equal(3, map.weatherManager.eventHandler.LiveEventsListForReading.Count);
        skull.Verb.OnGUI(target);
        Assert.Same(TexCommand.Attack, GenUI.mouseAttachment);
        // Once the target's cell is roofed, the target must fail validation and the cursor must
        // switch to CannotShoot.
        map.roofGrid[map.Index(target.Position)] = true;
        Assert.False(skull.Verb.ValidateTarget(target));
        skull.Verb.OnGUI(target);
        Assert.Same(TexCommand.CannotShoot, GenUI.mouseAttachment);
    }
}
