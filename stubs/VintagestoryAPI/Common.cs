// Plain stand-in for Vintage Story: the common API (mod systems, worlds, blocks, items, players, commands).
// Written from the Downed mod's calls; not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.Host;

namespace Vintagestory.API.Common
{
    public delegate bool ActionConsumable<T>(T t);
    public delegate bool StartAnimationDelegate(ref AnimationMetaData animationMeta, ref EnumHandling handling);

    public enum EnumAppSide { Server, Client }
    public enum EnumAnimationBlendMode { Add, Average }
    public enum EnumDamageSource { Internal, Entity }
    public enum EnumDamageType { Heal, PiercingAttack, BluntAttack }
    public enum EnumDespawnReason { Death }
    public enum EnumEntityAction { Forward, Backward, Left, Right, Jump, Sprint, Sneak, FloorSit, Glide, LeftMouseDown, RightMouseDown, InWorldLeftMouseDown, InWorldRightMouseDown }
    public enum EnumHandInteract { None }
    public enum EnumHandling { PassThrough, Handled, PreventSubsequent }
    public enum EnumItemUseCancelReason { Interrupted }
    public enum EnumMountAngleMode { FixateYaw }
    public enum EnumParticleModel { Cube }

    public abstract class ModSystem
    {
        public virtual void Start(ICoreAPI api) { }
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void Dispose() { }
    }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        IModLoader ModLoader { get; }
        ILogger Logger { get; }
        INetworkAPI Network { get; }
        void RegisterEntityBehaviorClass(string className, Type behavior);
        void RegisterMountable(string className, Func<IWorldAccessor, TreeAttribute, IMountableSeat> factory);
        T LoadModConfig<T>(string filename);
        void StoreModConfig<T>(T config, string filename);
    }

    public interface IModLoader
    {
        T GetModSystem<T>(bool withInheritance = true);
        bool IsModEnabled(string modId);
    }

    public interface ILogger
    {
        void Notification(string format, params object[] args);
        void Audit(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
    }

    public interface INetworkAPI { INetworkChannel RegisterChannel(string name); }
    public interface INetworkChannel { INetworkChannel RegisterMessageType(Type type); }
    public interface IGameCalendar { double TotalDays { get; } }

    public interface IWorldAccessor
    {
        EnumAppSide Side { get; }
        ICoreAPI Api { get; }
        ILogger Logger { get; }
        IBlockAccessor BlockAccessor { get; }
        Random Rand { get; }
        IGameCalendar Calendar { get; }
        IPlayer[] AllOnlinePlayers { get; }
        Entity GetEntityById(long entityId);
        long RegisterCallback(Action<float> onTimePassed, int millisecondDelay);
        void UnregisterCallback(long listenerId);
        void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer ignorePlayer, bool randomizePitch, float range, float volume);
        Block GetBlock(AssetLocation code);
        void SpawnParticles(SimpleParticleProperties particles);
        void RayTraceForSelection(Vec3d fromPos, Vec3d toPos, ref BlockSelection blockSelection, ref EntitySelection entitySelection);
    }

    public interface IBlockAccessor
    {
        IWorldChunk GetChunkAtBlockPos(BlockPos pos);
        IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ);
        Dictionary<int, Block> GetSubDecors(BlockPos position);
        bool BreakDecor(BlockPos pos, BlockFacing side, int decorIndex);
        Block GetBlock(BlockPos pos);
        BlockEntity GetBlockEntity(BlockPos position);
        bool SetDecor(Block block, BlockPos position, int decorIndex);
    }

    public interface IWorldChunk
    {
        Dictionary<string, object> LiveModData { get; }
        T GetModdata<T>(string key);
        void SetModdata<T>(string key, T data);
        void RemoveModdata(string key);
    }

    public interface IPlayer
    {
        string PlayerName { get; }
        string PlayerUID { get; }
        EntityPlayer Entity { get; }
        bool ImmersiveFpMode { get; }
    }

    public interface IMountable
    {
        IMountableSeat[] Seats { get; }
        EntityPos Position { get; }
        double StepPitch { get; }
        Entity Controller { get; }
        Entity OnEntity { get; }
        EntityControls ControllingControls { get; }
        bool AnyMounted();
    }

    public interface IMountableSeat
    {
        bool DoTeleportOnUnmount { get; set; }
        SeatConfig Config { get; set; }
        long PassengerEntityIdForInit { get; set; }
        string SeatId { get; set; }
        Entity Entity { get; }
        Entity Passenger { get; set; }
        IMountable MountSupplier { get; }
        bool CanControl { get; }
        EnumMountAngleMode AngleMode { get; }
        AnimationMetaData SuggestedAnimation { get; }
        bool SkipIdleAnimation { get; }
        float FpHandPitchFollow { get; }
        Vec3f LocalEyePos { get; }
        EntityControls Controls { get; }
        Matrixf RenderTransform { get; }
        EntityPos SeatPosition { get; }
        void MountableToTreeAttributes(TreeAttribute tree);
        void DidMount(EntityAgent entityAgent);
        void DidUnmount(EntityAgent entityAgent);
        bool CanMount(EntityAgent entityAgent);
        bool CanUnmount(EntityAgent entityAgent);
    }

    public class SeatConfig
    {
        public string SeatId { get; set; }
        public bool Controllable { get; set; }
        public EnumMountAngleMode AngleMode { get; set; }
        public float EyeHeight { get; set; }
    }

    public interface IAnimationManager
    {
        IAnimator Animator { get; }
        bool StartAnimation(AnimationMetaData animdata);
        void StopAnimation(string code);
        event StartAnimationDelegate OnStartAnimation;
    }

    public interface IAnimator { RunningAnimation[] Animations { get; } }

    public class AnimationMetaData
    {
        public string Code { get; set; }
        public string Animation { get; set; }
        public EnumAnimationBlendMode BlendMode { get; set; }
        public float EaseInSpeed { get; set; }
        public float EaseOutSpeed { get; set; }
        public float AnimationSpeed { get; set; } = 1;
        public bool ClientSide { get; set; }
        public string TriggeredBy { get; set; }
        public AnimationMetaData Init() { Code = Code?.ToLowerInvariant(); return this; }
    }

    public class Animation { public string Code; public int QuantityFrames; }
    public class RunningAnimation { public Animation Animation; public AnimationMetaData Meta; }
    public class AnimatorBase { }
    public class ElementPose { }

    public class AssetLocation
    {
        public string Domain, Path;
        public AssetLocation(string code)
        {
            int i = code.IndexOf(':');
            Domain = i < 0 ? "game" : code.Substring(0, i);
            Path = code.Substring(i + 1);
        }
        public string ToShortString() => Domain == "game" ? Path : Domain + ":" + Path;
        public override string ToString() => Domain + ":" + Path;
    }

    public class Block
    {
        public AssetLocation Code;
        public bool Solid;
        /// <summary>
        /// Both the position and the face index are ignored here, and the block's single Solid flag
        /// answers for every face, whereas the game checks the solidity of the given face.
        /// </summary>
        public bool SideIsSolid(IBlockAccessor blockAccessor, BlockPos pos, int faceIndex) => Solid;
    }

    public class BlockEntity { }

    public class BlockSelection
    {
        public BlockPos Position;
        public BlockFacing Face;
        public int ToDecorIndex() => Face.Index;
    }

    public class EntitySelection { public Entity Entity; }

    public class ItemStack
    {
        public CollectibleObject Collectible;
        public ItemStack(CollectibleObject collectible) { Collectible = collectible; }
    }

    public class ItemSlot
    {
        public ItemStack Itemstack;
        public bool Empty => Itemstack == null;
    }

    public class CollectibleObject
    {
        public AssetLocation Code;
        public float AttackPower;
        public CollectibleBehavior[] CollectibleBehaviors = Array.Empty<CollectibleBehavior>();
        public virtual float GetAttackPower(ItemStack withItemStack) => AttackPower;
    }

    public class CollectibleBehavior { }

    public class DamageSource
    {
        public EnumDamageType Type { get; set; }
        public EnumDamageSource Source { get; set; }
        public Entity SourceEntity { get; set; }
        public Entity CauseEntity { get; set; }
        public Entity GetCauseEntity() => CauseEntity ?? SourceEntity;
    }

    public class EntityControls
    {
        private readonly bool[] flags = new bool[16];
        public bool this[EnumEntityAction action] { get => flags[(int)action]; set => flags[(int)action] = value; }
        public bool Forward { get => this[EnumEntityAction.Forward]; set => this[EnumEntityAction.Forward] = value; }
        public bool Backward { get => this[EnumEntityAction.Backward]; set => this[EnumEntityAction.Backward] = value; }
        public bool Left { get => this[EnumEntityAction.Left]; set => this[EnumEntityAction.Left] = value; }
        public bool Right { get => this[EnumEntityAction.Right]; set => this[EnumEntityAction.Right] = value; }
        public bool Sneak { get => this[EnumEntityAction.Sneak]; set => this[EnumEntityAction.Sneak] = value; }
        public bool FloorSitting { get => this[EnumEntityAction.FloorSit]; set => this[EnumEntityAction.FloorSit] = value; }
        public EnumHandInteract HandUse;
        public bool TriesToMove => Forward || Backward || Left || Right;
    }

    public class EntityAgent : Entity
    {
        public EntityControls Controls = new EntityControls();
        public ItemSlot RightHandItemSlot = new ItemSlot();
        public IMountableSeat MountedOn;
        public float BodyYawServer;

        public bool TryMount(IMountableSeat seat)
        {
            if (!seat.CanMount(this)) return false;
            MountedOn = seat;
            var tree = new TreeAttribute();
            seat.MountableToTreeAttributes(tree);
            WatchedAttributes.SetAttribute("mountedOn", tree);
            seat.DidMount(this);
            return true;
        }

        public bool TryUnmount()
        {
            IMountableSeat seat = MountedOn;
            if (seat == null) return false;
            MountedOn = null;
            WatchedAttributes.RemoveAttribute("mountedOn");
            seat.DidUnmount(this);
            return true;
        }

        /// <summary>
        /// Both forceStop and cancelReason are ignored, and the hand use is always cleared, while
        /// the game lets the held item decide about cancelling unless the stop is forced.
        /// </summary>
        public void TryStopHandAction(bool forceStop, EnumItemUseCancelReason cancelReason) => Controls.HandUse = EnumHandInteract.None;
    }

    public class EntityPlayer : EntityAgent
    {
        public EntityProperties Properties = new EntityProperties { EyeHeight = 1.7 };
        public Vec3d LocalEyePos = new Vec3d(0, 1.7, 0);
        public IPlayer Player;
        public float BodyYaw { get; set; }
        public float WalkYaw;
        public Vec3d CameraPos = new Vec3d(0, 0, 0);
        public AngleConstraint BodyYawLimits { get; set; }
        public AngleConstraint HeadYawLimits { get; set; }
        public IAnimationManager TpAnimManager, SelfFpAnimManager;
        public int HandAnimationFrames;
        public double DiedAtDays;

        public override string GetName() => Player?.PlayerName ?? base.GetName();

        // Eyes back at the eye height before the frame; patches may move them.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSelfBeforeRender(float dt) => LocalEyePos.Set(0, Properties.EyeHeight, 0);

        // A dead player may be revived for two in-game hours.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public double RevivableIngameHoursLeft() => Alive ? 0 : Math.Max(0, 2 - (World.Calendar.TotalDays - DiedAtDays) * 24);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleSeraphHandAnimations(float dt) => HandAnimationFrames++;
    }

    public class PlayerHeadController
    {
        public EntityPlayer entityPlayer;
        public PlayerHeadController(EntityPlayer entityPlayer) { this.entityPlayer = entityPlayer; }

        // Keeps the body yaw inside its limits.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnFrame(float dt)
        {
            AngleConstraint limits = entityPlayer.BodyYawLimits;
            if (limits != null) entityPlayer.BodyYaw = limits.Center;
        }
    }

    public class SimpleParticleProperties
    {
        public float MinQuantity, AddQuantity;
        public Vec3d MinPos;
        public SimpleParticleProperties(float minQuantity, float maxQuantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity, float lifeLength, float gravityEffect, float minSize, float maxSize, EnumParticleModel model)
        {
            // Only the quantities and the minimum position are kept; the color, maximum position,
            // velocities, life length, gravity, size and model are dropped, unlike the game's
            // particle properties, which store them all.
            MinQuantity = minQuantity; AddQuantity = maxQuantity - minQuantity; MinPos = minPos;
        }
    }

    public interface ICommandArgumentParser { }
    public class Caller { public IPlayer Player; public Entity Entity; }

    public class CommandArgumentParsers
    {
        public ICommandArgumentParser Word(string argName) => new ArgParser(argName, false, null, w => w);
        public ICommandArgumentParser OptionalInt(string argName, int defaultValue = 0)
            => new ArgParser(argName, true, defaultValue, w => int.TryParse(w, out int i) ? i : null);
    }

    public class TextCommandCallingArgs
    {
        public Caller Caller;
        public List<object> Parsed = new List<object>();
        public object this[int index] => Parsed[index];
    }

    public class TextCommandResult
    {
        public bool IsError;
        public string StatusMessage;
        public static TextCommandResult Success(string message = "") => new TextCommandResult { StatusMessage = message };
        /// <summary>
        /// The errorCode argument is ignored here, whereas the game's result keeps it with the
        /// message.
        /// </summary>
        public static TextCommandResult Error(string message, string errorCode = "") => new TextCommandResult { IsError = true, StatusMessage = message };
    }

    public interface IChatCommand
    {
        IChatCommand WithDescription(string description);
        IChatCommand RequiresPrivilege(string privilege);
        IChatCommand BeginSubCommand(string name);
        IChatCommand EndSubCommand();
        IChatCommand WithArgs(params ICommandArgumentParser[] args);
        IChatCommand HandleWith(Func<TextCommandCallingArgs, TextCommandResult> handler);
    }

    public interface IChatCommandApi
    {
        CommandArgumentParsers Parsers { get; }
        IChatCommand Create(string name);
    }

    public class EntityStats
    {
        private readonly Dictionary<string, Dictionary<string, float>> stats = new();
        public void Set(string category, string code, float value, bool persistent = false)
        {
            if (!stats.TryGetValue(category, out var values)) stats[category] = values = new Dictionary<string, float>();
            values[code] = value;
        }
        public void Remove(string category, string code) { if (stats.TryGetValue(category, out var values)) values.Remove(code); }
        // Base 1 plus every modifier, never below 0.
        public float GetBlended(string category) => Math.Max(0, 1 + (stats.TryGetValue(category, out var values) ? values.Values.Sum() : 0));
    }
}
