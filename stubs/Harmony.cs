// Stand-in for the one call form of the mod loader's patching library (HarmonyX) that
// Lib.Harmony lacks: PatchAll(Type) hands on to the real library's class processor.
namespace HarmonyLib
{
    public static class HarmonyPatchAllExtensions
    {
        public static void PatchAll(this Harmony harmony, System.Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
