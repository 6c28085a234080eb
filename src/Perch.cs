/*
 * Harmony patches that add perch behaviour to containers with a RavenPerch component; every other
 * container keeps its normal behaviour. A perch shows extra hover text, applies its stored tier
 * when it wakes, and treats items used on it as food. It also cannot be removed while its inbox
 * holds mail. The tier and the inbox are both read from the container's ZDO.
 */
using HarmonyLib;
using UnityEngine;

namespace RavenPost
{
    // Appends the perch's text to the container's hover text
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    internal static class ContainerHoverTextPatch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            RavenPerch perch = __instance.GetComponent<RavenPerch>();
            if (perch)
            {
                __result += perch.GetExtraHoverText();
            }
        }
    }

    // Applies the stored tier when the perch's container wakes up.
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerAwakePatch
    {
        /// <summary>
        /// As a prefix, this applies the tier before Container's own Awake runs.
        /// </summary>
        private static void Prefix(Container __instance)
        {
            if (!__instance.GetComponent<RavenPerch>())
            {
                return;
            }
            ZNetView view = __instance.GetComponent<ZNetView>();
            ZDO zdo = view ? view.GetZDO() : null;
            // With no view or ZDO the tier is 0, and PerchTiers.Get clamps any stored value to the
            // tiers that exist.
            int tier = zdo != null ? zdo.GetInt(PerchTiers.TierKey, 0) : 0;
            RavenPerch.ApplyTier(__instance, PerchTiers.Get(tier));
        }
    }

    // Items a player uses on a perch are fed to it.
    [HarmonyPatch(typeof(Container), nameof(Container.UseItem))]
    internal static class ContainerUseItemPatch
    {
        private static bool Prefix(Container __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            RavenPerch perch = __instance.GetComponent<RavenPerch>();
            // Non-perch containers and non-player users fall through to the original method.
            if (!perch || !(user is Player player))
            {
                return true;
            }

            // Because the original is skipped, __result must be set here; Feed's answer becomes
            // the use result.
            __result = perch.Feed(player, item);
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.CanBeRemoved))]
    internal static class ContainerCanBeRemovedPatch
    {
        private static void Postfix(Container __instance, ref bool __result)
        {
            // This patch can only forbid removal: a container the game already refuses stays
            // refused.
            if (!__result || !__instance.GetComponent<RavenPerch>())
            {
                return;
            }

            ZNetView view = __instance.GetComponent<ZNetView>();
            // A single waiting inbox entry is enough to block removal.
            if (view && view.IsValid() && PostOffice.ReadInbox(view.GetZDO()).Count > 0)
            {
                __result = false;
            }
        }
    }
}
