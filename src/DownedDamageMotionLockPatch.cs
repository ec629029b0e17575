using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Downed;

// Suppresses the damage camera motion effect while the local player is downed.
[HarmonyPatch(typeof(DamagedPerceptionEffect), "ApplyMotionEffects")]
public static class DownedDamageMotionLockPatch
{
    /// <summary>
    /// Returning false skips the original effect. When there is no local player entity yet, the
    /// original runs normally.
    /// </summary>
    private static bool Prefix(ICoreClientAPI ___capi)
    {
        EntityPlayer player = ___capi?.World?.Player?.Entity;
        if (player == null)
        {
            return true;
        }

        return !player.WatchedAttributes.GetBool("downed");
    }
}
