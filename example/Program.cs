using System;
using System.Reflection;
using System.Threading;
using MelonLoader;

namespace BetterSpawn.Example
{
    /// <summary>
    /// Example host: does MelonLoader's part (finds the mod through its MelonInfo attribute and
    /// loads it) and the game's part (one dungeon room calling the patched methods), with the
    /// mod's default settings, then unloads the mod.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            // The game's clock runs from the game's start.
            TimeUtil.m_TickBase.Start();

            var info = typeof(BetterSpawnMod).Assembly.GetCustomAttribute<MelonInfoAttribute>();
            Console.WriteLine("Loading " + info.Name + " v" + info.Version + " by " + info.Author);
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.OnInitializeMelon();

            var room = new DungeonRoom
            {
                _dungeonMasterInfo = new DungeonMasterInfo
                {
                    HazardLevel = 3, MimicSpawnPeriod = 90000, MimicInitialSpawnPeriod = 30000
                },
                _mimicSpawnCountMax = 8,
                _mimicSpawnCountRemain = 5,
                _lastMimicSpawnTime = TimeUtil.m_TickBase.ElapsedMilliseconds
            };
            for (var i = 0; i < 6; i++) room._vPlayerDict[i] = new VActor();
            Console.WriteLine("Room: hazard 3, " + room._vPlayerDict.Count + " players, mimic max " +
                              room._mimicSpawnCountMax + ", remaining " + room._mimicSpawnCountRemain);

            // The game's tick, every 0.5 s, until the 5 s scale delay has passed.
            for (var tick = 0; tick <= 12; tick++)
            {
                room.ManageSpawnData();
                Thread.Sleep(500);
            }
            Console.WriteLine("After 6 s of ticks: mimic max " + room._mimicSpawnCountMax + ", remaining " +
                              room._mimicSpawnCountRemain);

            PrintDue("Before the mimic leaves", room);
            room.OnActorExit(new VMonster { SpawnPointIndex = 1, AIData = new CreatureAIData { Mimic = true } });
            PrintDue("After the mimic left", room);
            room.OnActorExit(new VMonster { SpawnPointIndex = 2, AIData = new CreatureAIData { Mimic = false } });
            PrintDue("After a monster that is no mimic left", room);

            mod.OnDeinitializeMelon();
            Console.WriteLine("Unloaded");
        }

        /// <summary>The next mimic is due at the last spawn + the spawn period (90 s here).</summary>
        private static void PrintDue(string when, DungeonRoom room)
        {
            long due = room._lastMimicSpawnTime + room._dungeonMasterInfo.MimicSpawnPeriod;
            long now = TimeUtil.m_TickBase.ElapsedMilliseconds;
            Console.WriteLine(when + ": next mimic due at " + due + " ms, clock " + now + " ms (in " +
                              ((due - now) / 1000f).ToString("0.0") + " s)");
        }
    }
}
