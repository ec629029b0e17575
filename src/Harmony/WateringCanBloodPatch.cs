/*
 * Server-side postfix that, given a block selection, breaks each sub-decor at that position which
 * EntityBehaviorDowned reports as a blood decal.
 */
using HarmonyLib;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Downed
{
    public static class WateringCanBloodPatch
    {
        public static void Postfix(EntityAgent byEntity, BlockSelection blockSel)
        {
            if (blockSel?.Position == null || byEntity?.World?.Side != EnumAppSide.Server) return;

            IBlockAccessor accessor = byEntity.World.BlockAccessor;
            var position = blockSel.Position;
            Dictionary<int, Block> subDecors = accessor.GetSubDecors(position);
            if (subDecors == null || subDecors.Count == 0) return;

            foreach (KeyValuePair<int, Block> entry in subDecors)
            {
                if (!EntityBehaviorDowned.IsBloodDecal(entry.Value)) continue;
                // Key modulo 6 picks one of the six ALLFACES; key 13 gives face index 1, and the
                // full key still goes through as the decor index.
                accessor.BreakDecor(position, BlockFacing.ALLFACES[entry.Key % 6], entry.Key);
            }
        }
    }
}
