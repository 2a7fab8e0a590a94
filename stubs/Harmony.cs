// Stand-in for the one member that the mod loader's copy of Harmony has and Lib.Harmony has not.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelfExtension
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
