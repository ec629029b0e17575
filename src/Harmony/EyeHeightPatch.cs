using HarmonyLib;
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Downed
{
    [HarmonyPatch(typeof(EntityPlayer), nameof(EntityPlayer.OnSelfBeforeRender))]
    public static class EyeHeightPatch
    {
        // lower the eyes to 30% of the eye height while downed
        private const double DownedEyeHeightFactor = 0.3;
        /// <summary>
        /// Forward offset for the first-person eye, in the same units as LocalEyePos.
        /// </summary>
        private const float CrawlEyeForward = 0.5f;

        private static void Postfix(EntityPlayer __instance)
        {
            if (!__instance.WatchedAttributes.GetBool("downed")) return;
            // A dragged player keeps the normal eye position.
            if (__instance.WatchedAttributes.GetBool("dragged")) return;

            // For example, an eye height of 1.7 gives 0.51.
            double eyeHeight = __instance.Properties.EyeHeight * DownedEyeHeightFactor;
            // This only lowers the eye and never raises it.
            if (__instance.LocalEyePos.Y > eyeHeight)
                __instance.LocalEyePos.Y = eyeHeight;

            // The forward shift applies only to the plain first-person camera.
            if (__instance.Player?.ImmersiveFpMode == true) return;
            if (__instance.Player is not IClientPlayer player) return;
            if (player.CameraMode != EnumCameraMode.FirstPerson) return;

            // push forward ~ half a body width along the body's facing to recenter on the torso.
            double bodyYaw = __instance.BodyYaw;
            // At a yaw of 0 this adds 0.5 to Z and nothing to X.
            __instance.LocalEyePos.X += Math.Sin(bodyYaw) * CrawlEyeForward;
            __instance.LocalEyePos.Z += Math.Cos(bodyYaw) * CrawlEyeForward;
        }
    }
}
