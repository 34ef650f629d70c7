// Stand-in for the game's own classes, which cannot be had here: no game logic, only the fields the
// mod reads and the two methods it patches, under the names and types the mod uses.
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

public class DungeonMasterInfo
{
    public int HazardLevel;
    public int MimicSpawnPeriod;
    public int MimicInitialSpawnPeriod;
}

/// <summary>The game's clock; the game starts it when it starts.</summary>
public static class TimeUtil
{
    public static readonly Stopwatch m_TickBase = new Stopwatch();
}

public class VActor
{
    public int SpawnPointIndex;
}

public class CreatureAIData
{
    public bool Mimic;

    public bool IsMimic()
    {
        return Mimic;
    }
}

public class VMonster : VActor
{
    public CreatureAIData AIData;

    public CreatureAIData GetCreatureAIData()
    {
        return AIData;
    }
}

public class DungeonRoom
{
    /// <summary>Milliseconds on TimeUtil.m_TickBase.</summary>
    public long _lastMimicSpawnTime;
    public int _mimicSpawnCountMax;
    public int _mimicSpawnCountRemain;
    public bool _mimicInitialSpawnEvaluated;
    public DungeonMasterInfo _dungeonMasterInfo;
    public Dictionary<int, VActor> _vPlayerDict = new Dictionary<int, VActor>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnActorExit(VActor actor)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ManageSpawnData()
    {
    }
}
