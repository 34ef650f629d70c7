/*
 * Tests how the mod's prefix on DungeonRoom.ManageSpawnData scales the mimic budget by party size.
 * The scale is 1 plus 0.25 for each player past 4, clamped between 0.5 and MaxScale, where
 * MaxScale is at least 1. It is applied once to _mimicSpawnCountMax, and the remaining count moves
 * by the same difference but never below 0.
 */
using Xunit;

namespace BetterSpawn.Tests
{
    public class ScalingTests : ModFixture
    {
        public ScalingTests()
        {
            // With no delay, the first call leaves the budget alone and the second applies the
            // scale, which every test here relies on.
            BetterSpawnMod.ScaleDelay.Value = 0f;
        }

        private static DungeonRoom Room(int players, int max, int remain)
        {
            var room = new DungeonRoom { _mimicSpawnCountMax = max, _mimicSpawnCountRemain = remain };
            for (var i = 0; i < players; i++) room._vPlayerDict[i] = new VActor();
            return room;
        }

        [Fact]
        public void SecondCallScalesBudgetByPartySizeOnce()
        {
            var room = Room(6, 8, 5);

            room.ManageSpawnData();
            Assert.Equal((8, 5), (room._mimicSpawnCountMax, room._mimicSpawnCountRemain));

            room.ManageSpawnData();
            // With 6 players the scale is 1 + (6 − 4) × 0.25 = 1.5, so max 8 becomes 12 and
            // remaining 5 rises by the same 4 to 9.
            Assert.Equal((12, 9), (room._mimicSpawnCountMax, room._mimicSpawnCountRemain));

            room.ManageSpawnData();
            Assert.Equal((12, 9), (room._mimicSpawnCountMax, room._mimicSpawnCountRemain));
        }

        [Theory]
        [InlineData(1, 2f, 3, 4, 0)] // 0.25 raised to 0.5; remaining floored at 0
        [InlineData(20, 2f, 8, 16, 16)] // MaxScale caps a large party
        [InlineData(6, 0.5f, 8, 8, 8)] // MaxScale below 1 is raised to 1
        public void ScaleIsClamped(int players, float maxScale, int remain, int newMax, int newRemain)
        {
            BetterSpawnMod.MaxScale.Value = maxScale;
            var room = Room(players, 8, remain);

            room.ManageSpawnData();
            room.ManageSpawnData();

            Assert.Equal((newMax, newRemain), (room._mimicSpawnCountMax, room._mimicSpawnCountRemain));
        }

        [Fact]
        public void RoomWithNoPlayersIsRetriedUntilPlayersArrive()
        {
            var room = Room(0, 8, 8);
            room.ManageSpawnData();
            room.ManageSpawnData();
            Assert.Equal(8, room._mimicSpawnCountMax);

            // Players who arrive later are still counted, so the budget scales to 12 and remaining
            // becomes 8 + 4.
            for (var i = 0; i < 6; i++) room._vPlayerDict[i] = new VActor();
            room.ManageSpawnData();

            Assert.Equal((12, 12), (room._mimicSpawnCountMax, room._mimicSpawnCountRemain));
        }

        [Theory]
        [InlineData("delay not passed")]
        [InlineData("mod off")]
        [InlineData("scaling off")]
        public void LeavesBudgetUnchanged(string condition)
        {
            switch (condition)
            {
                // 1000 s cannot pass between two calls in a row, so the scaling is never reached.
                case "delay not passed": BetterSpawnMod.ScaleDelay.Value = 1000f; break;
                case "mod off": BetterSpawnMod.Enabled.Value = false; break;
                case "scaling off": BetterSpawnMod.ScaleEnabled.Value = false; break;
            }
            var room = Room(6, 8, 5);

            room.ManageSpawnData();
            room.ManageSpawnData();

            Assert.Equal((8, 5), (room._mimicSpawnCountMax, room._mimicSpawnCountRemain));
        }
    }
}
