/*
 * Prefix that forces a false result and skips the original method for a downed player when the
 * config's MonstersIgnoreDowned is set; otherwise the original runs.
 */
using HarmonyLib;
using Vintagestory.API.Common;

namespace Downed
{
    public static class MonsterAggroPatch
    {
        public static bool Prefix(EntityPlayer eplr, ref bool __result)
        {
            if (eplr == null) return true;
            DownedModSystem system = eplr.Api?.ModLoader.GetModSystem<DownedModSystem>();
            if (system == null || !system.Config.MonstersIgnoreDowned) return true;
            if (!eplr.WatchedAttributes.GetBool("downed", false)) return true;

            __result = false;
            return false;
        }
    }
}
