/*
 * Postfix that overwrites the player's revivable in-game hours left with -1 on every call.
 */
using HarmonyLib;
using Vintagestory.API.Common;

namespace Downed
{
    [HarmonyPatch(typeof(EntityPlayer), nameof(EntityPlayer.RevivableIngameHoursLeft))]
    public static class PlayerRevivableDisablePatch
    {
        public static void Postfix(ref double __result)
        {
            __result = -1;
        }
    }
}
