using System;
using System.Reflection;
using BetterSpawn;
using MelonLoader;
using Xunit;

// Patches and settings are global, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BetterSpawn.Tests
{
    /// <summary>
    /// Loads the mod as the host does (found through its MelonInfo attribute, then
    /// OnInitializeMelon) with the game clock running, and unloads it after each test.
    /// </summary>
    public class ModFixture : IDisposable
    {
        protected readonly MelonMod Mod;

        public ModFixture()
        {
            TimeUtil.m_TickBase.Start();
            var info = typeof(BetterSpawnMod).Assembly.GetCustomAttribute<MelonInfoAttribute>();
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            Mod.OnInitializeMelon();
        }

        public void Dispose()
        {
            Mod.OnDeinitializeMelon();
        }
    }
}
