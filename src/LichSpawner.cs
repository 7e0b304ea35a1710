/*
 * Ground spawner that, after a delay of 3600–5000 ticks, brings up the lich with up to five
 * shambler cultists under one assault lord and drops crows near bookshelf users. While waiting,
 * Tick strikes random lightning at unroofed cells within 4 cells. The base GroundSpawner calls
 * Spawn once the delay runs out, and Spawn raises the lich before sending in the crows.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI.Group;

namespace AnomalyLich;

[StaticConstructorOnStartup]
public class LichSpawner : GroundSpawner
{
    protected override IntRange ResultSpawnDelay => new(3600, 5000);
    protected override bool SpawnRubble => false;

    protected override void Tick()
    {
        base.Tick();
        // Checked after base.Tick because Map and Position are used below and need a spawned
        // thing.
        if (!Spawned)
        {
            return;
        }

        // The mean time between strikes is 5 units of 60 ticks (about 300 ticks), for a check
        // lasting one tick.
        if (Rand.MTBEventOccurs(5, 60f, 1f))
        {
            if (CellFinder.TryFindRandomCellNear(Position, Map, 4, x => !x.Roofed(Map), out var strikeCell))
            {
                Map.weatherManager.eventHandler.AddEvent(new WeatherEvent_LightningStrike(Map, strikeCell));
            }
        }
    }

    protected override void Spawn(Map map, IntVec3 loc)
    {
        SpawnLich(map, loc);
        SpawnBookCrows(map, loc);
    }

    private void SpawnLich(Map map, IntVec3 loc)
    {
        var pawn = PawnGenerator.GeneratePawn(PawnKindDefOfLocal.Lich, Faction.OfEntities);
        GenSpawn.Spawn(pawn, Position, map);
        // The lich and its cultists share one entity-faction lord that assaults the colony.
        LordJob lordJob =
            new LordJob_AssaultColony(Faction.OfEntities);
        var lord = LordMaker.MakeNewLord(Faction.OfEntities, lordJob, map, new List<Pawn>() { pawn });
        // Five attempts each place one cultist on a reachable cell within 3 of the spawner. Failed
        // searches are skipped, so 0 to 5 cultists appear.
        for (int i = 0; i < 5; i++)
        {
            if (CellFinder.TryFindRandomReachableNearbyCell(Position, map, 3,
                    TraverseParms.For(pawn, Danger.Deadly), null, null,
                    out var spawnPosition))
            {
                var cultist = PawnGenerator.GeneratePawn(PawnKindDefOfLocal.ShamblerLichCultist, Faction.OfEntities);
                GenSpawn.Spawn(cultist, spawnPosition, map);
                lord.AddPawn(cultist);
            }
        }
    }

    private void SpawnBookCrows(Map map, IntVec3 loc)
    {
        var bookshelfUsers = map.listerThings.ThingsMatching(ThingRequest.ForGroup(ThingRequestGroup.BookshelfUser));
        // Crows are capped at 30, and only successful placements count down. Example: with 40
        // bookshelf users, the loop stops after the 30th crow. A shelf with no reachable unroofed
        // cell within 10 gives no crow.
        var spawnAmount = Mathf.Min(bookshelfUsers.Count, 30);
        foreach (var bookshelfUser in bookshelfUsers)
        {
            if (CellFinder.TryFindRandomReachableNearbyCell(bookshelfUser.Position, map, 10,
                    TraverseParms.For(TraverseMode.NoPassClosedDoors, Danger.Deadly, false, false, true),
                    x => !x.Roofed(map), null, out var spawnPosition))
            {
                var pawn = PawnGenerator.GeneratePawn(PawnKindDefOfLocal.Crow, Faction.OfEntities);
                // Each crow arrives in the book-stealer skyfaller, which starts its book-stealing
                // state on landing.
                var skyfaller = SkyfallerMaker.MakeSkyfaller(ThingDefOfLocal.FlyerArrival_BooksStealer, pawn);
                GenPlace.TryPlaceThing(skyfaller, spawnPosition, map,
                    ThingPlaceMode.Near);
                spawnAmount--;
            }

            if (spawnAmount <= 0)
            {
                break;
            }
        }
    }
}
