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
        LoadedModManager.Load(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../..")), typeof(AnomalyLichMod).Assembly);
        Find.Maps.Clear();
        return new Map(30, 30);
    }

    static void Tick(int n) { for (int i = 0; i < n; i++) Find.TickManager.DoSingleTick(); }

    static Building_Bookcase Bookcase(Map map, int x, int z) =>
        (Building_Bookcase)GenSpawn.Spawn(new ThingDef { label = "bookcase", thingClass = typeof(Building_Bookcase) }, new IntVec3(x, 0, z), map);

    [Fact]
    public void LoadingFillsDefOfsAndAppliesPatches()
    {
        NewMap();
        Assert.NotNull(ThingDefOfLocal.Apparel_LichSkull);
        Assert.NotNull(EffecterDefOfLocal.LichBook);
        Assert.Equal(6, AnomalyLichMod.HarmonyInstance.GetPatchedMethods().Count());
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
        Tick(5100);
        var lich = map.mapPawns.AllPawns.Single(p => p.IsLich());
        Assert.Equal(Faction.OfEntities, lich.Faction);
        Assert.Equal(RotStage.Dessicated, lich.mutant.rotStage);
        Assert.Contains(lich.health.hediffSet.hediffs, h => h.def == HediffDefOf.PsychicAmplifier);
        Assert.Equal("king", RoyalTitleDefOfLocal.Duke.GetLabelFor(lich));
        Assert.Empty(lich.royalty.heirs);
        Assert.Contains(map.mapPawns.AllPawns, p => p.kindDef == PawnKindDefOfLocal.ShamblerLichCultist && p.lord == lich.lord);
        Assert.Contains(Messages.messages, m => m.text.Contains("bookcase"));
    }

    [Fact]
    public void NoValidCellMeansNoIncident()
    {
        var map = NewMap();
        Array.Fill(map.roofGrid, true);
        Assert.False(DefDatabase<IncidentDef>.GetNamed("LichAttack").Worker.CanFireNow(new IncidentParms { target = map }));
    }

    [Fact]
    public void CrowStealsBookcaseAndStateSurvivesSaving()
    {
        var map = NewMap();
        var bookcase = Bookcase(map, 10, 10);
        var crow = PawnGenerator.GeneratePawn(PawnKindDefOfLocal.Crow, Faction.OfEntities);
        GenPlace.TryPlaceThing(SkyfallerMaker.MakeSkyfaller(ThingDefOfLocal.FlyerArrival_BooksStealer, crow), new IntVec3(12, 0, 12), map, ThingPlaceMode.Near);
        Tick(70);
        var state = (MentalState_StealBooks)crow.MentalState;
        Assert.True(state.alreadyHauledBook);
        Assert.Contains(bookcase, crow.inventory.innerContainer);
        var loaded = new MentalState_StealBooks();
        Scribe.LoadFromString(Scribe.SaveToString(state), loaded);
        Assert.Same(bookcase, loaded.book);
        Assert.True(loaded.alreadyHauledBook);
    }

    [Fact]
    public void BookValidityBranches()
    {
        var map = NewMap();
        var crow = (Pawn)GenSpawn.Spawn(PawnGenerator.GeneratePawn(PawnKindDefOfLocal.Crow, Faction.OfEntities), new IntVec3(5, 0, 5), map);
        var book = ThingMaker.MakeThing(new ThingDef { thingClass = typeof(Book) });
        Assert.False(Utility.IsBookValid(book, crow));
        var bookcase = Bookcase(map, 8, 8);
        bookcase.innerContainer.TryAdd(book);
        Assert.True(Utility.IsBookValid(book, crow));
        map.reservations[bookcase] = PawnGenerator.GeneratePawn(PawnKindDefOfLocal.Crow, Faction.OfEntities);
        Assert.False(Utility.IsBookValid(book, crow));
        crow.carryTracker.innerContainer.TryAdd(book);
        Assert.True(Utility.IsBookValid(book, crow));
    }

    [Fact]
    public void LichRaisesShamblersAndDiesIntoSkull()
    {
        var map = NewMap();
        var lich = (Pawn)GenSpawn.Spawn(PawnGenerator.GeneratePawn(PawnKindDefOfLocal.Lich, Faction.OfEntities), new IntVec3(15, 0, 15), map);
        var raise = lich.abilities.abilities[0];
        for (int i = 0; i < 3; i++)
        {
            var dead = (Pawn)GenSpawn.Spawn(PawnGenerator.GeneratePawn(PawnKindDefOfLocal.Crow, Faction.OfPlayer), new IntVec3(17 + i, 0, 15), map);
            dead.Kill(null);
            Assert.Equal(i == 2, raise.Activate(lich, lich));
        }
        Assert.Equal(3, map.mapPawns.AllPawns.Count(p => p.IsShambler));
        Tick(1);
        lich.Kill(null);
        Assert.True(lich.Corpse.Destroyed);
        Assert.Contains(map.spawnedThings, t => t.def == ThingDefOfLocal.Apparel_LichSkull);
        Assert.Equal("Lich destroyed", Find.LetterStack.letters.Last().label);
    }

    [Fact]
    public void SkullCastsLightning()
    {
        var map = NewMap();
        var wearer = (Pawn)GenSpawn.Spawn(PawnGenerator.GeneratePawn(PawnKindDefOfLocal.Crow, Faction.OfPlayer), new IntVec3(5, 0, 5), map);
        var target = GenSpawn.Spawn(PawnGenerator.GeneratePawn(PawnKindDefOfLocal.Crow, Faction.OfEntities), new IntVec3(9, 0, 9), map);
        var skull = (Apparel)ThingMaker.MakeThing(ThingDefOfLocal.Apparel_LichSkull);
        wearer.apparel.Wear(skull);
        Assert.True(skull.Verb.TryStartCastOn(target));
        Assert.Equal(3, map.weatherManager.eventHandler.LiveEventsListForReading.Count);
        map.roofGrid[map.Index(target.Position)] = true;
        Assert.False(skull.Verb.ValidateTarget(target));
    }
}
