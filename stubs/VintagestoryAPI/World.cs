// Plain stand-in for Vintage Story's world: entities, blocks, chunks with decors and moddata, ray tracing. Not the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace Vintagestory.Host
{
    /// <summary>
    /// Backs a client world with in-memory dictionaries: World forwards side, logger, calendar,
    /// timers and block lookups to CoreApi and its Host, whose BlockMap keeps blocks, decors and
    /// moddata per chunk and gives the air block for any position that has no block set.
    /// </summary>
    public class World : IClientWorldAccessor
    {
        private readonly CoreApi api;
        public readonly Dictionary<long, Entity> Entities = new Dictionary<long, Entity>();
        public readonly List<IPlayer> Players = new List<IPlayer>();
        public IClientPlayer Player { get; set; }
        public World(CoreApi api) { this.api = api; }

        public EnumAppSide Side => api.Side;
        public ICoreAPI Api => api;
        public ILogger Logger => api.Logger;
        public IBlockAccessor BlockAccessor => api.Host.Map;
        public Random Rand { get; } = new Random(1);
        public IGameCalendar Calendar => api.Host;
        public IPlayer[] AllOnlinePlayers => Players.ToArray();
        public Entity GetEntityById(long entityId) => Entities.TryGetValue(entityId, out Entity entity) ? entity : null;
        public long RegisterCallback(Action<float> onTimePassed, int millisecondDelay) => api.AddTimer(onTimePassed, millisecondDelay, false);
        public void UnregisterCallback(long listenerId) => api.RemoveTimer(listenerId);

        /// <summary>
        /// Only prints the sound code and the entity's name through CoreApi.Print, where the game
        /// plays the sound; ignorePlayer, pitch, range and volume are ignored.
        /// </summary>
        public void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer ignorePlayer, bool randomizePitch, float range, float volume)
            => api.Print("sound " + location + " at " + atEntity.GetName());

        public Block GetBlock(AssetLocation code) => api.Host.Blocks.TryGetValue(code.ToString(), out Block block) ? block : null;

        /// <summary>
        /// Prints the quantity range and the floored minimum position instead of spawning particles
        /// as the game does.
        /// </summary>
        public void SpawnParticles(SimpleParticleProperties particles)
            => api.Print($"particles {particles.MinQuantity}-{particles.MinQuantity + particles.AddQuantity} at {(int)particles.MinPos.X}, {(int)particles.MinPos.Y}, {(int)particles.MinPos.Z}");

        // Steps along the line to the first solid block; the face is the one the line entered through.
        public void RayTraceForSelection(Vec3d fromPos, Vec3d toPos, ref BlockSelection blockSelection, ref EntitySelection entitySelection)
        {
            blockSelection = null;
            // Entity selection always stays null in this stub, while the game's ray trace can also
            // select entities.
            entitySelection = null;
            double dx = toPos.X - fromPos.X, dy = toPos.Y - fromPos.Y, dz = toPos.Z - fromPos.Z;
            int steps = (int)Math.Ceiling(Math.Sqrt(dx * dx + dy * dy + dz * dz) / 0.02);
            var last = new BlockPos((int)Math.Floor(fromPos.X), (int)Math.Floor(fromPos.Y), (int)Math.Floor(fromPos.Z), 0);
            for (int i = 1; i <= steps; i++)
            {
                double t = (double)i / steps;
                var pos = new BlockPos((int)Math.Floor(fromPos.X + dx * t), (int)Math.Floor(fromPos.Y + dy * t), (int)Math.Floor(fromPos.Z + dz * t), 0);
                if (pos.Equals(last)) continue;
                if (api.Host.Map.GetBlock(pos).Solid)
                {
                    BlockFacing face = pos.X != last.X ? (pos.X > last.X ? BlockFacing.WEST : BlockFacing.EAST)
                        : pos.Y != last.Y ? (pos.Y > last.Y ? BlockFacing.DOWN : BlockFacing.UP)
                        : pos.Z > last.Z ? BlockFacing.NORTH : BlockFacing.SOUTH;
                    blockSelection = new BlockSelection { Position = pos, Face = face };
                    return;
                }
                last = pos;
            }
        }
    }

    public class Chunk : IWorldChunk
    {
        public readonly Dictionary<int, Block> Blocks = new Dictionary<int, Block>();
        public readonly Dictionary<int, Dictionary<int, (Block Block, int Rotation)>> Decors = new();
        public readonly Dictionary<string, byte[]> Moddata = new Dictionary<string, byte[]>();
        public Dictionary<string, object> LiveModData { get; } = new Dictionary<string, object>();

        public T GetModdata<T>(string key) => Moddata.TryGetValue(key, out byte[] data) ? Serializer.Deserialize<T>(new MemoryStream(data)) : default;

        public void SetModdata<T>(string key, T data)
        {
            var stream = new MemoryStream();
            Serializer.Serialize(stream, data);
            Moddata[key] = stream.ToArray();
        }

        public void RemoveModdata(string key) => Moddata.Remove(key);
    }

    public class BlockMap : IBlockAccessor
    {
        public const int ChunksX = 1024, MapSizeY = 256;
        private const int Size = GlobalConstants.ChunkSize;
        private readonly Dictionary<long, Chunk> chunks = new Dictionary<long, Chunk>();
        public readonly Dictionary<long, object> Columns = new Dictionary<long, object>();
        public readonly Dictionary<BlockPos, BlockEntity> BlockEntities = new Dictionary<BlockPos, BlockEntity>();
        private readonly Block air;
        public BlockMap(Block air) { this.air = air; }

        private static long Key(int cx, int cy, int cz) => ((long)cy * ChunksX + cz) * ChunksX + cx;
        private static int Index(BlockPos pos) => ((pos.Y & (Size - 1)) * Size + (pos.Z & (Size - 1))) * Size + (pos.X & (Size - 1));

        public Chunk LoadChunk(int cx, int cy, int cz)
        {
            Columns[(long)cz * ChunksX + cx] = true;
            return chunks.TryGetValue(Key(cx, cy, cz), out Chunk chunk) ? chunk : chunks[Key(cx, cy, cz)] = new Chunk();
        }

        public IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ) => chunks.TryGetValue(Key(chunkX, chunkY, chunkZ), out Chunk chunk) ? chunk : null;
        public IWorldChunk GetChunkAtBlockPos(BlockPos pos) => GetChunk(pos.X / Size, pos.Y / Size, pos.Z / Size);
        private Chunk ChunkAt(BlockPos pos) => (Chunk)GetChunkAtBlockPos(pos);

        public Block GetBlock(BlockPos pos) => ChunkAt(pos) is Chunk chunk && chunk.Blocks.TryGetValue(Index(pos), out Block block) ? block : air;
        public void SetBlock(Block block, BlockPos pos) => LoadChunk(pos.X / Size, pos.Y / Size, pos.Z / Size).Blocks[Index(pos)] = block;
        public BlockEntity GetBlockEntity(BlockPos position) => BlockEntities.TryGetValue(position, out BlockEntity entity) ? entity : null;

        public Dictionary<int, Block> GetSubDecors(BlockPos position)
            => ChunkAt(position) is Chunk chunk && chunk.Decors.TryGetValue(Index(position), out var decors) ? decors.ToDictionary(d => d.Key, d => d.Value.Block) : null;

        public bool BreakDecor(BlockPos pos, BlockFacing side, int decorIndex)
            => ChunkAt(pos) is Chunk chunk && chunk.Decors.TryGetValue(Index(pos), out var decors) && decors.Remove(decorIndex);

        public bool SetDecor(Block block, BlockPos position, int decorIndex)
        {
            Chunk chunk = ChunkAt(position);
            if (chunk == null) return false;
            if (!chunk.Decors.TryGetValue(Index(position), out var decors)) chunk.Decors[Index(position)] = decors = new();
            decors[DecorBits.IndexOf(decorIndex)] = (block, decorIndex >> 28);
            return true;
        }

        public int DecorCount => chunks.Values.Sum(c => c.Decors.Values.Sum(d => d.Count));
    }
}
