// Stand-in for the one member of MelonLoader's bundled Harmony fork that Lib.Harmony lacks:
// UnpatchSelf, handed on to Lib.Harmony's UnpatchAll with the instance's own id.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
