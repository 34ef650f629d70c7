/*
 * Registers BetterSpawnMod with MelonLoader, using the name, version and author constants below.
 */
using BetterSpawn;
using MelonLoader;

[assembly: MelonInfo(typeof(BetterSpawnMod), BuildInfo.Name, BuildInfo.Version, BuildInfo.Author)]

namespace BetterSpawn
{
    internal static class BuildInfo
    {
        internal const string Name = "BetterSpawn";
        internal const string Version = "1.0.0";
        internal const string Author = "zennonor";
    }
}
