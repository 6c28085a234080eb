// Stand-in for the one HarmonyX call (the Harmony fork that BepInEx ships) that the real
// Lib.Harmony package lacks: UnpatchSelf, which takes back every patch this instance made.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
