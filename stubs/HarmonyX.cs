// Stand-in for HarmonyX's UnpatchSelf, which BepInEx bundles and Lib.Harmony lacks.
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    // Removes the patches that this instance's id applied.
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
