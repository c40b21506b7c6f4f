// Stand-in for the mod loader's Harmony build, not its code: the one member the plug-in calls that the served Harmony package lacks.
namespace HarmonyLib
{
    public static class HarmonyLoaderExtensions
    {
        /// <summary>Removes every patch this Harmony instance's id applied, and no other.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
