/*
 * Registers RavenNet after each Game.Start through a Harmony postfix.
 */
using HarmonyLib;

namespace RavenPost
{
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class GameStartPatch
    {
        private static void Postfix()
        {
            RavenNet.Register();
        }
    }
}
