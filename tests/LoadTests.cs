/*
 * Checks what loading and unloading the mod do. Building a ModFixture must log the load message,
 * set every setting to its default and put exactly one Harmony patch on each of the two
 * DungeonRoom methods. Disposing the fixture must take those patches off again. The class does not
 * derive from ModFixture, so it can build the fixture itself while the console is captured.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace BetterSpawn.Tests
{
    public class LoadTests
    {
        private static Patches PatchesOn(string method)
        {
            return Harmony.GetPatchInfo(typeof(DungeonRoom).GetMethod(method));
        }

        [Fact]
        public void LoadRegistersDefaultsAndPatches_UnloadRemovesThePatches()
        {
            // The stub logger writes Msg lines to Console.Out, so redirecting it catches the load
            // message; the finally block restores the console even if loading throws.
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            ModFixture loaded;
            try
            {
                loaded = new ModFixture();
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("[BetterSpawn] 合理化刷新 v1.0.0 已加载，补丁已应用", output.ToString());
            Assert.True(BetterSpawnMod.Enabled.Value);
            Assert.True(BetterSpawnMod.CooldownEnabled.Value);
            Assert.Equal(new[] { 150f, 130f, 110f, 90f, 70f }, BetterSpawnMod.Cooldown.Select(e => e.Value));
            Assert.True(BetterSpawnMod.ScaleEnabled.Value);
            Assert.Equal(4, BetterSpawnMod.BasePlayers.Value);
            Assert.Equal(0.25f, BetterSpawnMod.ExtraPerPlayer.Value);
            Assert.Equal(2f, BetterSpawnMod.MaxScale.Value);
            Assert.Equal(5f, BetterSpawnMod.ScaleDelay.Value);
            Assert.False(BetterSpawnMod.VerboseLog.Value);

            Assert.Equal(typeof(Patch_OnActorExit),
                Assert.Single(PatchesOn("OnActorExit").Postfixes).PatchMethod.DeclaringType);
            Assert.Equal(typeof(Patch_ManageSpawnData),
                Assert.Single(PatchesOn("ManageSpawnData").Prefixes).PatchMethod.DeclaringType);

            loaded.Dispose();

            // GetPatchInfo gives null for a method that has never been patched, so null counts as
            // having no owners.
            Assert.Empty(PatchesOn("OnActorExit")?.Owners ?? Enumerable.Empty<string>());
            Assert.Empty(PatchesOn("ManageSpawnData")?.Owners ?? Enumerable.Empty<string>());
        }
    }
}
