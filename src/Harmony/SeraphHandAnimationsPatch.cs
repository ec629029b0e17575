/*
 * Prefix that skips the player's seraph hand animation handling while the executing, dragging or
 * dragged watched attribute is set.
 */
using HarmonyLib;
using Vintagestory.API.Common;

namespace Downed
{
    [HarmonyPatch(typeof(EntityPlayer), "HandleSeraphHandAnimations")]
    public static class SeraphHandAnimationsPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(EntityPlayer __instance)
        {
            return !__instance.WatchedAttributes.GetBool("executing") &&
                !__instance.WatchedAttributes.GetBool("dragging") &&
                !__instance.WatchedAttributes.GetBool("dragged");
        }
    }
}
