using HarmonyLib;
using Vintagestory.API.Common;

namespace Downed;

// While downed (and neither dragged nor being executed), aligns the body yaw
// with the entity's yaw after the head controller's frame.
[HarmonyPatch(typeof(PlayerHeadController), "OnFrame")]
public static class DownedHeadYawLockPatch
{
    /// <summary>
    /// This runs after OnFrame, so it overrides the body yaw the controller just set.
    /// </summary>
    private static void Postfix(EntityPlayer ___entityPlayer)
    {
        if (___entityPlayer == null
            || !___entityPlayer.WatchedAttributes.GetBool("downed")
            || ___entityPlayer.WatchedAttributes.GetBool("dragged")
            || ___entityPlayer.WatchedAttributes.GetBool("beingexecuted"))
        {
            return;
        }

        // A NaN or infinite yaw is never copied into BodyYaw.
        if (!DownedNanDiagnostics.IsFinite(___entityPlayer.Pos.Yaw))
        {
            return;
        }

        ___entityPlayer.BodyYaw = ___entityPlayer.Pos.Yaw;
    }
}
