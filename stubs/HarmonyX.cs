// Stand-in for HarmonyX, the mod loader's fork of Harmony: only its UnpatchSelf, which hands on to
// Lib.Harmony, the real patcher.
namespace HarmonyLib.Tools
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
