/*
 * Tests the mimic cooldown that the mod's postfix adds to DungeonRoom.OnActorExit. When a mimic
 * from a nonzero spawn point leaves, _lastMimicSpawnTime is moved so that the next mimic is due
 * only after the cooldown for the room's hazard level, counted from the clock. Each test derives
 * from ModFixture, and xUnit builds a new instance for every test, so the mod is loaded again with
 * default settings and a change such as switching it off stays within one test.
 */
using Xunit;

namespace BetterSpawn.Tests
{
    public class CooldownTests : ModFixture
    {
        /// <summary>
        /// Builds a room whose hazard level and mimic periods drive the cooldown; the initial
        /// period is fixed at 30000 ms.
        /// </summary>
        private static DungeonRoom Room(int hazard, int period = 60000, bool initialEvaluated = false)
        {
            return new DungeonRoom
            {
                _dungeonMasterInfo = new DungeonMasterInfo
                {
                    HazardLevel = hazard, MimicSpawnPeriod = period, MimicInitialSpawnPeriod = 30000
                },
                _mimicInitialSpawnEvaluated = initialEvaluated
            };
        }

        private static VMonster Mimic()
        {
            return new VMonster { SpawnPointIndex = 1, AIData = new CreatureAIData { Mimic = true } };
        }

        /// <summary>The next mimic (last spawn + period in force) is due at the clock + the cooldown.</summary>
        private static void AssertMimicExitDelays(DungeonRoom room, int periodInForce, long cooldownMs)
        {
            // The clock is read on both sides of the call, so the assertion holds however long the
            // call takes.
            long before = TimeUtil.m_TickBase.ElapsedMilliseconds;
            room.OnActorExit(Mimic());
            long after = TimeUtil.m_TickBase.ElapsedMilliseconds;

            // For Room(3), 110000 ms of cooldown less the 60000 ms period puts _lastMimicSpawnTime
            // at about the clock + 50000.
            Assert.InRange(room._lastMimicSpawnTime + periodInForce, before + cooldownMs, after + cooldownMs);
        }

        [Fact]
        public void MimicLeavingPushesNextSpawnToClockPlusHazardCooldown()
        {
            AssertMimicExitDelays(Room(3), 60000, 110000);
        }

        [Theory]
        [InlineData(0, 60000, false, 60000, 110000)] // hazard 0 falls back to level 3
        [InlineData(9, 60000, false, 60000, 70000)] // hazard 9 takes level 5
        [InlineData(3, 0, false, 90000, 110000)] // a period of 0 falls back to 90 s
        [InlineData(3, 60000, true, 30000, 110000)] // initial spawn evaluated: initial period
        public void HazardAndPeriodFallBackAsWritten(int hazard, int period, bool initialEvaluated,
            int periodInForce, long cooldownMs)
        {
            AssertMimicExitDelays(Room(hazard, period, initialEvaluated), periodInForce, cooldownMs);
        }

        [Theory]
        [InlineData("no mimic")]
        [InlineData("spawn point 0")]
        [InlineData("mod off")]
        [InlineData("cooldown off")]
        [InlineData("cooldown 0")]
        [InlineData("later time in place")]
        public void LeavesRoomUnchanged(string condition)
        {
            var room = Room(3);
            room._lastMimicSpawnTime = -1000000; // long ago, so any write would show
            var actor = Mimic();
            switch (condition)
            {
                case "no mimic": actor.AIData.Mimic = false; break;
                case "spawn point 0": actor.SpawnPointIndex = 0; break;
                case "mod off": BetterSpawnMod.Enabled.Value = false; break;
                case "cooldown off": BetterSpawnMod.CooldownEnabled.Value = false; break;
                // Index 2 holds the cooldown for hazard level 3, which this room uses.
                case "cooldown 0": BetterSpawnMod.Cooldown[2].Value = 0f; break;
                // A time already later than the clock + 50000 that the cooldown would give is
                // kept, so a mimic leaving never brings the next spawn earlier.
                case "later time in place":
                    room._lastMimicSpawnTime = TimeUtil.m_TickBase.ElapsedMilliseconds + 1000000;
                    break;
            }
            long last = room._lastMimicSpawnTime;

            room.OnActorExit(actor);

            Assert.Equal(last, room._lastMimicSpawnTime);
        }
    }
}
