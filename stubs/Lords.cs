// Stand-in of the game host: lords. Not the game itself: only what the mod and its files use.
namespace Verse.AI.Group;

public abstract class LordJob { }
public class Lord
{
    public Faction faction;
    public LordJob LordJob;
    public Map Map;
    public readonly List<Pawn> ownedPawns = new();
    public void AddPawn(Pawn p)
    {
        if (ownedPawns.Contains(p)) return;
        p.lord?.ownedPawns.Remove(p);
        ownedPawns.Add(p);
        p.lord = this;
    }
}
public static class LordMaker
{
    public static Lord MakeNewLord(Faction faction, LordJob lordJob, Map map, IEnumerable<Pawn> startingPawns = null)
    {
        var lord = new Lord { faction = faction, LordJob = lordJob, Map = map };
        foreach (var p in startingPawns ?? []) lord.AddPawn(p);
        return lord;
    }
}
