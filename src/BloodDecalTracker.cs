using System.Collections.Generic;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace Downed;

/// <summary>
/// Timestamps are kept per chunk and keyed by a block index, so a chunk's table holds at most one
/// entry per block. Recording the same block again overwrites the older time.
/// </summary>
public static class BloodDecalTracker
{
    /// <summary>
    /// The table is serialized into chunk moddata. With ImplicitFields.AllPublic, every public
    /// member becomes part of the saved format.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class BloodDecalTimes
    {
        public Dictionary<int, double> Times { get; set; } = new();
    }

    private const string ModDataKey = "downedblood";

    // Index of a block inside its chunk (5 bits per axis, 32 blocks).
    private static int Index3d(BlockPos pos)
    {
        int chunkSize = GlobalConstants.ChunkSize;
        int chunkSizeMinusOne = chunkSize - 1;
        // The mask keeps only the in-chunk part, including for negative coordinates, and assumes
        // ChunkSize is a power of two. Example with 32: block (33, 70, 5) gives 6*1024 + 5*32 + 1
        // = 6305.
        return (pos.Y & chunkSizeMinusOne) * chunkSize * chunkSize
             + (pos.Z & chunkSizeMinusOne) * chunkSize
             + (pos.X & chunkSizeMinusOne);
    }

    // Returns the cached table from LiveModData, falling back to the chunk's saved moddata.
    private static BloodDecalTimes PeekTimes(IWorldChunk chunk)
    {
        if (chunk.LiveModData.TryGetValue(ModDataKey, out object cached))
        {
            // An entry of another type under this key is ignored and replaced by the saved table
            // loaded below.
            if (cached is BloodDecalTimes t) return t;
        }

        // Not cached yet: load from the saved moddata and cache it.
        BloodDecalTimes times = chunk.GetModdata<BloodDecalTimes>(ModDataKey);
        if (times != null) chunk.LiveModData[ModDataKey] = times;
        // This is null when the chunk has no saved table, so callers that must write go through
        // GetTimes.
        return times;
    }

    /// <summary>
    /// Never returns null. The returned table is the same instance held in LiveModData, so later
    /// lookups see edits to it.
    /// </summary>
    private static BloodDecalTimes GetTimes(IWorldChunk chunk)
    {
        BloodDecalTimes times = PeekTimes(chunk);
        if (times != null) return times;

        // First record in this chunk: create the table and cache it. LiveModData is never
        // serialized, so nothing reaches the save until SetModdata commits the table.
        times = new BloodDecalTimes();
        chunk.LiveModData[ModDataKey] = times;
        return times;
    }

    public static void Record(IBlockAccessor blockAccessor, BlockPos pos, double totalDays)
    {
        IWorldChunk chunk = blockAccessor.GetChunkAtBlockPos(pos);
        // Positions in chunks that aren't loaded are dropped without a record.
        if (chunk == null) return;

        BloodDecalTimes times = GetTimes(chunk);
        times.Times[Index3d(pos)] = totalDays;
        // The whole table is rewritten on every call, which is why bulk stains go through
        // RecordMany.
        chunk.SetModdata(ModDataKey, times);
    }

    // Batch variant for explosions that stain many blocks at once: all positions that fall in
    // the same chunk share one slot table and one committing write instead of one per block.
    public static void RecordMany(IBlockAccessor blockAccessor, List<BlockPos> positions, double totalDays)
    {
        if (positions.Count == 0) return;

        // Keyed by chunk instance, so each chunk's table is fetched and committed once.
        var tablesByChunk = new Dictionary<IWorldChunk, BloodDecalTimes>();
        foreach (BlockPos pos in positions)
        {
            IWorldChunk chunk = blockAccessor.GetChunkAtBlockPos(pos);
            if (chunk == null) continue;

            if (!tablesByChunk.TryGetValue(chunk, out BloodDecalTimes times))
            {
                times = GetTimes(chunk);
                tablesByChunk[chunk] = times;
            }

            times.Times[Index3d(pos)] = totalDays;
        }

        foreach (KeyValuePair<IWorldChunk, BloodDecalTimes> kvp in tablesByChunk)
        {
            kvp.Key.SetModdata(ModDataKey, kvp.Value);
        }
    }

    // Sweeps one chunk column: removes blood decals whose timestamp is older than the cutoff and
    // drops those timestamps. Returns how many expired positions were processed.
    public static int CleanupColumn(IWorldAccessor world, Vec2i chunkCoord, IWorldChunk[] chunks, double cutoff)
    {
        int chunkSize = GlobalConstants.ChunkSize;
        int removed = 0;
        var pos = new BlockPos(0);

        for (int cy = 0; cy < chunks.Length; cy++)
        {
            IWorldChunk chunk = chunks[cy];
            BloodDecalTimes times = chunk == null ? null : PeekTimes(chunk);
            if (times == null || times.Times.Count == 0) continue;

            var expired = new List<int>();
            // Keys are collected first because removing from the dictionary while enumerating it
            // would throw.
            foreach (KeyValuePair<int, double> kvp in times.Times)
            {
                if (kvp.Value < cutoff) expired.Add(kvp.Key);
            }
            if (expired.Count == 0) continue;

            foreach (int index in expired)
            {
                // This inverts Index3d: 6305 with size 32 gives x 1, z 5, y 6.
                int x = index % chunkSize;
                int z = (index / chunkSize) % chunkSize;
                int y = index / (chunkSize * chunkSize);
                // The array index is the chunk's Y, while chunkCoord.Y holds the Z chunk
                // coordinate. pos is reused across iterations.
                pos.Set(chunkCoord.X * chunkSize + x, cy * chunkSize + y, chunkCoord.Y * chunkSize + z);

                ClearBloodDecorsAt(world.BlockAccessor, pos);
                times.Times.Remove(index);
                // The timestamp removal is counted even if no decor was actually broken at that
                // block.
                removed++;
            }

            if (times.Times.Count == 0)
            {
                // Nothing left: drop the record from the save and from the cache.
                chunk.RemoveModdata(ModDataKey);
                chunk.LiveModData.Remove(ModDataKey);
            }
            else
            {
                chunk.SetModdata(ModDataKey, times);
            }
        }

        return removed;
    }

    // Breaks every blood decal on one block; EntityBehaviorDowned decides which decors count as blood.
    public static int ClearBloodDecorsAt(IBlockAccessor blockAccessor, BlockPos pos)
    {
        Dictionary<int, Block> decors = blockAccessor.GetSubDecors(pos);
        if (decors == null || decors.Count == 0) return 0;

        int cleared = 0;
        foreach (KeyValuePair<int, Block> kvp in decors)
        {
            if (!EntityBehaviorDowned.IsBloodDecal(kvp.Value)) continue;

            // The decor key modulo 6 selects the face from ALLFACES, and the full key is passed
            // through to BreakDecor.
            if (blockAccessor.BreakDecor(pos, BlockFacing.ALLFACES[kvp.Key % 6], kvp.Key))
            {
                cleared++;
            }
        }
        return cleared;
    }
}
