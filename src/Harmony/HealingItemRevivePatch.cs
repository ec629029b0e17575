/*
 * Postfix that, when a sneaking, motionless entity's target resolved to itself while its selection
 * points at a downed entity, retargets the result to that entity and revives it by healing.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Downed
{
    public static class HealingItemRevivePatch
    {
        public static void Postfix(EntityAgent byEntity, EntitySelection entitySelection, ref Entity __result)
        {
            // Acts only when the original result was the user itself; any other result is left
            // untouched.
            if (byEntity == null || __result != byEntity) return;
            Entity target = entitySelection?.Entity;
            if (target == null) return;
            if (!byEntity.Controls.Sneak) return;
            if (byEntity.Controls.Forward || byEntity.Controls.Backward || byEntity.Controls.Left || byEntity.Controls.Right) return;

            EntityBehaviorDowned behavior = target.GetBehavior<EntityBehaviorDowned>();
            if (behavior == null || !behavior.IsDowned) return;

            __result = target;
            behavior.ReviveByHealing(byEntity);
        }
    }
}
