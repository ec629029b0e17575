/*
 * Each frame, after camera yaw and pitch are recomputed, the local player's facing is rewritten
 * from WalkYaw: a dragging player in overhead camera faces opposite it, and a downed player who is
 * neither dragged nor being executed faces along it.
 */
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace Downed;

// Runs after the client updates camera yaw and pitch, then locks the body yaw of a dragging or
// downed player so the body stays aligned.
[HarmonyPatch(typeof(ClientMain), "UpdateCameraYawPitch")]
public static class DragYawLockPatch
{
    private static void Postfix(ClientMain __instance)
    {
        var player = __instance.EntityPlayer;
        if (player == null) return;

        var dragging = player.WatchedAttributes.GetBool("dragging", false);
        if (dragging)
        {
            var clientPlayer = __instance.Player;
            if (clientPlayer != null
                && clientPlayer.CameraMode == EnumCameraMode.Overhead
                && DownedNanDiagnostics.IsFinite(player.WalkYaw))
            {
                // Adding PI turns half a circle, and Mod wraps into [0, 2π): WalkYaw 4.0 gives
                // 7.14 − 6.28 = 0.86.
                player.Pos.Yaw = GameMath.Mod(player.WalkYaw + GameMath.PI, GameMath.TWOPI);
            }
            return;
        }

        var downed = player.WatchedAttributes.GetBool("downed", false);
        var dragged = player.WatchedAttributes.GetBool("dragged", false);
        var beingExecuted = player.WatchedAttributes.GetBool("beingexecuted", false);
        // Dragged or executed downed players keep their yaw here.
        if (!downed || dragged || beingExecuted) return;
        // A non-finite WalkYaw would put NaN into both yaws, so it is skipped.
        if (!DownedNanDiagnostics.IsFinite(player.WalkYaw)) return;

        var yaw = GameMath.Mod(player.WalkYaw, GameMath.TWOPI);
        player.Pos.Yaw = yaw;
        player.BodyYaw = yaw;
    }
}
