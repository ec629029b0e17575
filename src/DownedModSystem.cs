/*
 * Sets up a mod that can put players into a downed state, with the server running the logic and
 * clients following its config. Start runs on both sides: it registers the behavior class, the
 * drag-seat mountable factory and the network packet types. The server then loads the config,
 * installs Harmony patches, sends each packet to the sender's EntityBehaviorDowned and adds admin
 * commands. It also clears blood decals through BloodDecalTracker when a chunk column loads and on
 * a timer. The client replaces its Config with whatever the server sends. DragSeat is the mount
 * point a downed player rides while being dragged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Downed
{
    public class DownedModSystem : ModSystem
    {
        /// <summary>
        /// Used by LoadConfig, StoreModConfig and the config-library reload, so all of them read
        /// and write the same file.
        /// </summary>
        private const string ConfigFilename = "downed.json";

        /// <summary>
        /// Starts as defaults. The server replaces it from disk, and a client replaces it only when
        /// a ConfigSyncPacket arrives.
        /// </summary>
        public DownedConfig Config { get; private set; } = new DownedConfig();
        private ICoreAPI api;

        public override void Start(ICoreAPI api)
        {
            this.api = api;

            // Only the server reads the config file. Clients get their values from SyncConfigTo
            // when they join and after each config-library change.
            if (api.Side == EnumAppSide.Server)
            {
                LoadConfig(api);
            }

            api.RegisterEntityBehaviorClass("playerdowned", typeof(EntityBehaviorDowned));
            // DragSeat.ClassName is the key written by MountableToTreeAttributes, so a saved or
            // synced seat is rebuilt through GetDragMountable.
            api.RegisterMountable(DragSeat.ClassName, GetDragMountable);

            // Both sides register the same packet types on the same channel, so each end can
            // encode and decode the other's messages.
            api.Network.RegisterChannel("downed")
                .RegisterMessageType(typeof(GiveUpPacket))
                .RegisterMessageType(typeof(ExecuteStartPacket))
                .RegisterMessageType(typeof(ExecuteStopPacket))
                .RegisterMessageType(typeof(DragStartPacket))
                .RegisterMessageType(typeof(DragStopPacket))
                .RegisterMessageType(typeof(ConfigSyncPacket));
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            api.Network.GetChannel("downed").SetMessageHandler<ConfigSyncPacket>(OnConfigSync);
            Hud = new DownedHudController(api);

            harmony = new Harmony("downed");
            harmony.PatchAll();
            // The client patches only the collision method. The server also patches the
            // server-side teleport handler.
            TryPatchTeleporter(harmony, nameof(BlockEntityTeleporterBase.OnEntityCollide));

            if (api.ModLoader.IsModEnabled("overhaullib") || api.ModLoader.IsModEnabled("overhaulliblegacycompat"))
            {
                CombatOverhaulPatch.Apply(api);
            }
        }

        public override void Dispose()
        {
            // Each Harmony instance removes only the patches made under its own id. The null
            // checks cover a side that never created that instance.
            harmony?.UnpatchAll("downed");
            harmonyServer?.UnpatchAll("downed.server");
            CombatOverhaulPatch.Remove();
        }

        /// <summary>
        /// Rebuilds a drag seat from its tree attributes by finding the dragger entity and asking
        /// its behavior for a seat. It returns null if the dragger is not loaded or has no downed
        /// behavior.
        /// </summary>
        private static IMountableSeat GetDragMountable(IWorldAccessor world, TreeAttribute tree)
        {
            Entity dragger = world.GetEntityById(tree.GetLong("draggerId"));
            return dragger?.GetBehavior<EntityBehaviorDowned>()?.EnsureSeat();
        }

        public DownedHudController Hud { get; private set; }

        public override void StartServerSide(ICoreServerAPI api)
        {
            // This field stays null on clients, and several handlers below use that null as their
            // server-only guard.
            sapi = api;

            // Patches that must run only on the server go on a separate Harmony id, so Dispose can
            // unpatch each side on its own.
            harmonyServer = new Harmony("downed.server");
            harmonyServer.Patch(
                AccessTools.Method(typeof(BlockWateringCan), nameof(BlockWateringCan.OnHeldInteractStep)),
                postfix: new HarmonyMethod(typeof(WateringCanBloodPatch), nameof(WateringCanBloodPatch.Postfix)));
            // GetTargetEntity is non-public, so it is found by its string name instead of nameof.
            harmonyServer.Patch(
                AccessTools.Method(typeof(CollectibleBehaviorHealingItem), "GetTargetEntity"),
                postfix: new HarmonyMethod(typeof(HealingItemRevivePatch), nameof(HealingItemRevivePatch.Postfix)));
            harmonyServer.Patch(
                AccessTools.Method(typeof(EntityPlayer), nameof(EntityPlayer.RevivableIngameHoursLeft)),
                postfix: new HarmonyMethod(typeof(PlayerRevivableDisablePatch), nameof(PlayerRevivableDisablePatch.Postfix)));
            // The same prefix is put on two AI task types, so both run MonsterAggroPatch before
            // they decide whether they can sense a player.
            harmonyServer.Patch(
                AccessTools.Method(typeof(AiTaskBaseTargetable), "CanSensePlayer"),
                prefix: new HarmonyMethod(typeof(MonsterAggroPatch), nameof(MonsterAggroPatch.Prefix)));
            harmonyServer.Patch(
                AccessTools.Method(typeof(AiTaskFlyCircleTarget), "CanSensePlayer"),
                prefix: new HarmonyMethod(typeof(MonsterAggroPatch), nameof(MonsterAggroPatch.Prefix)));
            TryPatchTeleporter(harmonyServer, nameof(BlockEntityTeleporterBase.OnEntityCollide));
            TryPatchTeleporter(harmonyServer, "HandleTeleportingServer");

            api.Network.GetChannel("downed")
                .SetMessageHandler<GiveUpPacket>(OnGiveUpPacket)
                .SetMessageHandler<ExecuteStartPacket>(OnExecuteStartPacket)
                .SetMessageHandler<ExecuteStopPacket>(OnExecuteStopPacket)
                .SetMessageHandler<DragStartPacket>(OnDragStartPacket)
                .SetMessageHandler<DragStopPacket>(OnDragStopPacket);

            // Players get the current config as soon as they are playing.
            api.Event.PlayerNowPlaying += SyncConfigTo;
            api.Event.PlayerRespawn += OnPlayerRespawn;
            api.Event.ChunkColumnLoaded += OnChunkColumnLoaded;

            // Turns minutes into milliseconds with a floor of one second. For example, 5 minutes
            // gives 300000 ms, and 0 or a negative value gives 1000 ms. The interval is read once
            // here, so a later config change does not reschedule it.
            int cleanupInterval = (int)Math.Max(1000f, Config.BloodDecalCleanupIntervalMinutes * 60000f);
            api.Event.RegisterGameTickListener(OnPeriodicBloodCleanup, cleanupInterval);

            if (api.ModLoader.IsModEnabled("configlib"))
            {
                // Listens only when the config library mod is loaded. Each setting change reloads
                // the file and sends it out again.
                api.Event.RegisterEventBusListener(OnConfigLibChanged, 0.5, "configlib:downed:setting-changed");
            }

            CommandArgumentParsers parsers = api.ChatCommands.Parsers;
            api.ChatCommands.Create("downed")
                .WithDescription("Test the downed player state")
                .RequiresPrivilege(Privilege.controlserver)
                .BeginSubCommand("make")
                    .WithDescription("Force a player into the downed state")
                    .WithArgs(parsers.Word("player"))
                    .HandleWith(OnCmdMake)
                .EndSubCommand()
                .BeginSubCommand("revive")
                    .WithDescription("Revive a downed player")
                    .WithArgs(parsers.Word("player"))
                    .HandleWith(OnCmdRevive)
                .EndSubCommand()
                .BeginSubCommand("execute")
                    .WithDescription("Execute a downed player")
                    .WithArgs(parsers.Word("player"))
                    .HandleWith(OnCmdExecute)
                .EndSubCommand()
                .BeginSubCommand("decals")
                    .WithDescription("Manage blood decals")
                    .BeginSubCommand("clear")
                        .WithDescription("Clear blood decals within a block radius around you")
                        .WithArgs(parsers.OptionalInt("range", 8))
                        .HandleWith(OnCmdDecalsClear)
                    .EndSubCommand()
                .EndSubCommand();
        }

        /// <summary>
        /// Adds the teleporter transpiler only when the method exists and TeleporterMountPatch
        /// reports that it needs it. Any exception during lookup or patching is logged as a
        /// notification and does not stop startup.
        /// </summary>
        private void TryPatchTeleporter(Harmony instance, string methodName)
        {
            try
            {
                var method = AccessTools.Method(typeof(BlockEntityTeleporterBase), methodName);
                if (method == null || !TeleporterMountPatch.NeedsPatch(method))
                {
                    return;
                }

                instance.Patch(method, transpiler: new HarmonyMethod(typeof(TeleporterMountPatch), nameof(TeleporterMountPatch.Transpiler)));
            }
            catch (Exception ex)
            {
                api?.Logger.Notification("Skipped teleporter patch for {0}: {1}", methodName, ex.Message);
            }
        }

        /// <summary>
        /// Clears the "downeddied" flag the first time the player respawns after it was set.
        /// Marking the path dirty sends the cleared value to clients.
        /// </summary>
        private void OnPlayerRespawn(IServerPlayer player)
        {
            var entity = player.Entity;
            if (entity == null || !entity.WatchedAttributes.GetBool("downeddied"))
            {
                return;
            }

            entity.WatchedAttributes.SetBool("downeddied", false);
            entity.WatchedAttributes.MarkPathDirty("downeddied");
        }

        private void SyncConfigTo(IServerPlayer player)
        {
            // The null-conditional makes this do nothing on a client, where sapi is never set.
            sapi?.Network.GetChannel("downed").SendPacket(new ConfigSyncPacket { Config = Config }, player);
        }

        /// <summary>
        /// Reads the config file again after a config-library edit. If the load returns null, the
        /// current Config stays as it is. Otherwise the new values go to every online server
        /// player.
        /// </summary>
        private void OnConfigLibChanged(string eventName, ref EnumHandling handling, IAttribute data)
        {
            if (sapi == null) return;

            DownedConfig newConfig = sapi.LoadModConfig<DownedConfig>(ConfigFilename);
            if (newConfig == null) return;

            Config = newConfig;

            foreach (var player in sapi.World.AllOnlinePlayers.OfType<IServerPlayer>())
            {
                SyncConfigTo(player);
            }
        }

        /// <summary>
        /// A packet without a config leaves the client's current values alone.
        /// </summary>
        private void OnConfigSync(ConfigSyncPacket packet)
        {
            if (packet.Config != null)
            {
                Config = packet.Config;
            }
        }

        /// <summary>
        /// Each packet handler below acts on the behavior of the player who sent the packet, never
        /// on another player's behavior.
        /// </summary>
        private void OnGiveUpPacket(IServerPlayer fromPlayer, GiveUpPacket packet)
        {
            fromPlayer.Entity?.GetBehavior<EntityBehaviorDowned>()?.GiveUp();
        }

        private void OnExecuteStartPacket(IServerPlayer fromPlayer, ExecuteStartPacket packet)
        {
            // The target id comes from the client. If no loaded entity has that id, target is null
            // and BeginExecute receives that null.
            Entity target = sapi?.World.GetEntityById(packet.TargetEntityId);
            Entity attacker = fromPlayer.Entity;
            var bh = attacker?.GetBehavior<EntityBehaviorDowned>();
            if (bh == null) return;

            bh.BeginExecute(target);
        }

        private void OnExecuteStopPacket(IServerPlayer fromPlayer, ExecuteStopPacket packet)
        {
            fromPlayer.Entity?.GetBehavior<EntityBehaviorDowned>()?.CancelExecute();
        }

        private void OnDragStartPacket(IServerPlayer fromPlayer, DragStartPacket packet)
        {
            // Same lookup as for execution. An unknown id gives BeginDrag a null target.
            Entity target = sapi?.World.GetEntityById(packet.TargetEntityId);
            Entity dragger = fromPlayer.Entity;
            var bh = dragger?.GetBehavior<EntityBehaviorDowned>();
            if (bh == null) return;

            bh.BeginDrag(target);
        }

        private void OnDragStopPacket(IServerPlayer fromPlayer, DragStopPacket packet)
        {
            fromPlayer.Entity?.GetBehavior<EntityBehaviorDowned>()?.StopDrag();
        }

        private TextCommandResult OnCmdMake(TextCommandCallingArgs args)
        {
            // Looks up the named online player. If nothing matches, name still holds the text that
            // was typed, and that text goes into the error.
            EntityBehaviorDowned bh = GetTargetBehavior(args, out string name);
            if (bh == null) return TextCommandResult.Error("No online player matching '" + name + "'.", "");

            // ForceDown returns false when nothing changed, and the reply then says the player was
            // already downed.
            bool changed = bh.ForceDown(args.Caller.Entity, CallerLabel(args.Caller));
            return changed
                ? TextCommandResult.Success(name + " is now downed.")
                : TextCommandResult.Success(name + " is already downed.");
        }

        private TextCommandResult OnCmdRevive(TextCommandCallingArgs args)
        {
            EntityBehaviorDowned bh = GetTargetBehavior(args, out string name);
            if (bh == null) return TextCommandResult.Error("No online player matching '" + name + "'.", "");

            // The caller's entity and label go to the behavior; an admin running this from the
            // console has no player.
            bool changed = bh.ForceRevive(args.Caller.Entity, CallerLabel(args.Caller));
            return changed
                ? TextCommandResult.Success(name + " has been revived.")
                : TextCommandResult.Success(name + " is not downed.");
        }

        private TextCommandResult OnCmdExecute(TextCommandCallingArgs args)
        {
            EntityBehaviorDowned bh = GetTargetBehavior(args, out string name);
            if (bh == null) return TextCommandResult.Error("No online player matching '" + name + "'.", "");

            bool changed = bh.ForceExecute(args.Caller.Entity, CallerLabel(args.Caller));
            return changed
                ? TextCommandResult.Success(name + " has been executed.")
                : TextCommandResult.Success(name + " is not downed.");
        }

        /// <summary>
        /// Gives "console user" when there is no calling player. Otherwise it gives the name with
        /// the UID in parentheses, for example "Name (uid)".
        /// </summary>
        private static string CallerLabel(Caller caller)
        {
            IPlayer p = caller.Player;
            return p == null ? "console user" : p.PlayerName + " (" + p.PlayerUID + ")";
        }

        /// <summary>
        /// Removes blood decals in a cube of side 2*range+1 centred on the caller's block. For
        /// example, range 8 checks 17*17*17 = 4913 positions, and range 0 checks only the caller's
        /// block. The reply gives the total count that ClearBloodDecorsAt reports.
        /// </summary>
        private TextCommandResult OnCmdDecalsClear(TextCommandCallingArgs args)
        {
            if (sapi == null)
            {
                return TextCommandResult.Error("This command is server-side only.", "");
            }

            Entity caller = args.Caller.Entity;
            if (caller == null)
            {
                return TextCommandResult.Error("No player entity found.", "");
            }

            int range = (int)args[0];
            if (range < 0)
            {
                return TextCommandResult.Error("Range must be 0 or greater.", "");
            }

            IBlockAccessor blockAccessor = sapi.World.BlockAccessor;
            BlockPos center = caller.Pos.AsBlockPos;
            // One position is reused for every cell, and the center stays unchanged as the fixed
            // origin.
            BlockPos pos = center.Copy();

            int cleared = 0;

            for (int dx = -range; dx <= range; dx++)
            {
                for (int dy = -range; dy <= range; dy++)
                {
                    for (int dz = -range; dz <= range; dz++)
                    {
                        pos.Set(center.X + dx, center.Y + dy, center.Z + dz);
                        cleared += BloodDecalTracker.ClearBloodDecorsAt(blockAccessor, pos);
                    }
                }
            }

            return TextCommandResult.Success($"Cleared {cleared} blood decal(s) within {range} block(s).");
        }

        /// <summary>
        /// Cleans each chunk column as it loads. A cleanup age of zero or less turns this off. For
        /// example, on day 120 with a 30-day setting, the cutoff passed on is day 90.
        /// </summary>
        private void OnChunkColumnLoaded(Vec2i chunkCoord, IWorldChunk[] chunks)
        {
            if (sapi == null || Config.BloodDecalCleanupIngameDays <= 0f || chunks == null)
            {
                return;
            }

            double cutoffGameDay = sapi.World.Calendar.TotalDays - Config.BloodDecalCleanupIngameDays;
            BloodDecalTracker.CleanupColumn(sapi.World, chunkCoord, chunks, cutoffGameDay);
        }

        /// <summary>
        /// Logs only when at least one decal was removed, so empty passes do not fill the log.
        /// </summary>
        private void OnPeriodicBloodCleanup(float dt)
        {
            int removed = RunLoadedBloodCleanup();
            if (removed > 0)
            {
                sapi?.Logger.Notification($"Periodic blood cleanup removed {removed} decal(s).");
            }
        }

        /// <summary>
        /// Cleans every column whose map chunk is loaded, using the same cutoff rule as chunk
        /// loading. mapChunks is the number of vertical chunks, for example a map height of 256
        /// with chunk size 32 gives 8. The same array is refilled for each column, so every slot is
        /// overwritten before each CleanupColumn call.
        /// </summary>
        private int RunLoadedBloodCleanup()
        {
            if (sapi == null || Config.BloodDecalCleanupIngameDays <= 0f)
            {
                return 0;
            }

            double cutoffGameDay = sapi.World.Calendar.TotalDays - Config.BloodDecalCleanupIngameDays;
            IBlockAccessor ba = sapi.World.BlockAccessor;
            int chunkSize = sapi.WorldManager.ChunkSize;
            int mapChunks = sapi.WorldManager.MapSizeY / chunkSize;
            IWorldChunk[] loaded = new IWorldChunk[mapChunks];

            int removedTotal = 0;
            foreach (long index2d in sapi.WorldManager.AllLoadedMapchunks.Keys)
            {
                Vec2i chunkCoord = sapi.WorldManager.MapChunkPosFromChunkIndex2D(index2d);
                for (int mcy = 0; mcy < mapChunks; mcy++)
                {
                    loaded[mcy] = ba.GetChunk(chunkCoord.X, mcy, chunkCoord.Y);
                }

                removedTotal += BloodDecalTracker.CleanupColumn(sapi.World, chunkCoord, loaded, cutoffGameDay);
            }

            return removedTotal;
        }

        /// <summary>
        /// Matches an online player's name exactly, ignoring case, and returns the first match. On
        /// a match, name becomes the player's own spelling. A missing argument becomes an empty
        /// query, which matches nothing. A player found without the behavior also gives null.
        /// </summary>
        private EntityBehaviorDowned GetTargetBehavior(TextCommandCallingArgs args, out string name)
        {
            string query = args[0] as string ?? "";
            name = query;

            var player = sapi?.World.AllOnlinePlayers
                .FirstOrDefault(p => string.Equals(p.PlayerName, query, StringComparison.OrdinalIgnoreCase));
            if (player == null) return null;

            name = player.PlayerName;
            return player.Entity?.GetBehavior<EntityBehaviorDowned>();
        }

        /// <summary>
        /// Returns every collectible the game accepts as a healing item.
        /// </summary>
        public ItemStack[] GetHealingItems(IWorldAccessor world)
        {
            return EntityBehaviorHealth.GetAllHealingItems(world.Api);
        }

        /// <summary>
        /// A stack counts as an execute weapon if its attack power is above 0.5, or if it uses
        /// Combat Overhaul melee logic. A null stack or collectible counts as no weapon.
        /// </summary>
        public bool IsExecuteWeapon(ItemStack stack)
        {
            CollectibleObject collectible = stack?.Collectible;
            if (collectible == null)
            {
                return false;
            }

            if (collectible.GetAttackPower(stack) > 0.5f)
            {
                return true;
            }

            return HasCombatOverhaulMeleeLogic(collectible);
        }

        /// <summary>
        /// Checks the collectible's own type first, then each of its behaviors, against the Combat
        /// Overhaul melee types found by reflection. It is false when neither type was found.
        /// </summary>
        private bool HasCombatOverhaulMeleeLogic(CollectibleObject collectible)
        {
            ResolveCombatOverhaulMeleeTypes();

            if (coMeleeWeaponType?.IsInstanceOfType(collectible) == true)
            {
                return true;
            }

            if (coMeleeBehaviorType == null)
            {
                return false;
            }

            foreach (CollectibleBehavior behavior in collectible.CollectibleBehaviors)
            {
                if (coMeleeBehaviorType.IsInstanceOfType(behavior))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scans the loaded assemblies for the two Combat Overhaul names. The flag is set before
        /// the scan, so it runs at most once even when nothing is found. For each type, the first
        /// assembly that provides it is kept.
        /// </summary>
        private void ResolveCombatOverhaulMeleeTypes()
        {
            if (coMeleeTypesResolved)
            {
                return;
            }

            coMeleeTypesResolved = true;

            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name = assembly.GetName().Name;
                if (!string.Equals(name, "overhaullib", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(name, "OverhaullibLegacyCompat", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (coMeleeWeaponType == null)
                {
                    coMeleeWeaponType = assembly.GetType("CombatOverhaul.Implementations.MeleeWeapon");
                }

                if (coMeleeBehaviorType == null)
                {
                    coMeleeBehaviorType = assembly.GetType("CombatOverhaul.Implementations.MeleeWeaponBehavior");
                }
            }
        }

        // cached reflection lookups for Combat Overhaul melee weapons (resolved lazily across all loaded assemblies)
        private bool coMeleeTypesResolved;
        private Type coMeleeWeaponType;
        private Type coMeleeBehaviorType;

        /// <summary>
        /// A missing file is written out with the defaults. An existing file is loaded and written
        /// back. If reading fails, the error is logged and the in-memory defaults stay.
        /// </summary>
        private void LoadConfig(ICoreAPI api)
        {
            try
            {
                DownedConfig loaded = api.LoadModConfig<DownedConfig>(ConfigFilename);
                if (loaded == null)
                {
                    api.StoreModConfig(Config, ConfigFilename);
                    return;
                }

                Config = loaded;
                api.StoreModConfig(Config, ConfigFilename); // fills in any new defaults
            }
            catch (Exception e)
            {
                api.Logger.Error("Could not read {0}, using the defaults and leaving the file as it is: {1}", ConfigFilename, e.Message);
            }
        }

        /// <summary>
        /// Created in StartClientSide under "downed"; Dispose unpatches with the same id.
        /// </summary>
        private Harmony harmony;
        /// <summary>
        /// Created in StartServerSide under "downed.server".
        /// </summary>
        private Harmony harmonyServer;
        /// <summary>
        /// Set only in StartServerSide.
        /// </summary>
        private ICoreServerAPI sapi;
    }

    public static class DownedNanDiagnostics
    {
        /// <summary>
        /// False for NaN and for positive or negative infinity. True for every other double.
        /// </summary>
        public static bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }

    /// <summary>
    /// Gameplay vision clouding and color desaturation while downed, applied as a
    /// <see cref="PerceptionEffect"/> so its values are set right before the frame renders.
    /// </summary>
    public class DownedPerceptionEffect : PerceptionEffect
    {
        public DownedPerceptionEffect(ICoreClientAPI capi) : base(capi)
        {
        }

        /// <summary>
        /// Raises the vignetting to at least 0.9 and the extra sepia to at least 0.6, so a stronger
        /// value set elsewhere is kept. The side vignetting is set to zero.
        /// </summary>
        public override void OnBeforeGameRender(float dt)
        {
            DefaultShaderUniforms uniforms = capi.Render.ShaderUniforms;
            uniforms.DamageVignetting = Math.Max(uniforms.DamageVignetting, 0.9f);
            uniforms.DamageVignettingSide = 0f;
            uniforms.ExtraSepia = Math.Max(uniforms.ExtraSepia, 0.6f);
        }
    }

    [ProtoContract]
    public class DragStartPacket
    {
        /// <summary>
        /// Field number 1 is the wire tag protobuf uses for this value, so it must stay the same on
        /// client and server.
        /// </summary>
        [ProtoMember(1)]
        public long TargetEntityId { get; set; }
    }

    /// <summary>
    /// Carries no data; the message type alone tells the server to stop dragging.
    /// </summary>
    [ProtoContract]
    public class DragStopPacket
    {
    }

    /// <summary>
    /// A seat with no real geometry, mounted by a downed player while a survivor carries
    /// them. It follows the dragger's position and yaw, offset slightly behind the dragger,
    /// so the carried model faces the same way they do.
    /// </summary>
    public class DragSeat : IMountableSeat
    {
        /// <summary>
        /// Also written to tree attributes and used as the key when the mountable factory is
        /// registered, so a seat can be rebuilt by name.
        /// </summary>
        public const string ClassName = "downeddrag";

        private readonly Entity dragger;
        private readonly EntityBehaviorDowned supplier;
        private readonly EntityPos seatPos = new EntityPos();
        private readonly EntityControls controls = new EntityControls();

        public DragSeat(Entity dragger, EntityBehaviorDowned supplier)
        {
            this.dragger = dragger;
            this.supplier = supplier;
            // Uncontrollable with fixed yaw, so the passenger cannot steer and faces the dragger's
            // way.
            Config = new SeatConfig
            {
                SeatId = ClassName,
                Controllable = false,
                AngleMode = EnumMountAngleMode.FixateYaw,
                EyeHeight = DragEyeHeight,
            };
        }

        /// <summary>
        /// Mount interface properties. Most are fixed values, since the seat has no geometry and
        /// does no steering or animation of its own.
        /// </summary>
        public bool DoTeleportOnUnmount { get; set; } = true;
        public SeatConfig Config { get; set; }
        public long PassengerEntityIdForInit { get; set; }
        public string SeatId { get; set; } = ClassName;

        public Entity Entity => dragger;
        public Entity Passenger { get; set; }
        public IMountable MountSupplier => supplier;
        public bool CanControl => false;
        public EnumMountAngleMode AngleMode => EnumMountAngleMode.FixateYaw;
        public AnimationMetaData SuggestedAnimation => null;
        public bool SkipIdleAnimation => true;
        public float FpHandPitchFollow => 0f;
        public Vec3f LocalEyePos => new Vec3f(0, DragEyeHeight, 0);
        public EntityControls Controls => controls;
        public Matrixf RenderTransform => null;

        // carried lower than the rider's own eyes so the baked carry animation's lifted
        // hands appear above the first-person view instead of blocking it
        private const float DragEyeHeight = 0.6f;

        // how far behind the dragger the carried model sits
        private const float DragFollowDistance = 0.25f;

        /// <summary>
        /// Returns the same EntityPos instance each time, changed in place, so callers get the
        /// newest values but should not keep it between reads.
        /// </summary>
        public EntityPos SeatPosition
        {
            get
            {
                float yaw = dragger.Pos.Yaw;
                // Copying the whole position first keeps fields that are not set below, such as
                // dimension. The coordinates and angles are then overwritten.
                seatPos.SetFrom(dragger.Pos);

                // For the local player's own dragger, follow the rendered camera
                // rather than the raw Pos, which lags behind the interpolated camera.
                double carrierX = dragger.Pos.X;
                double carrierY = dragger.Pos.Y;
                double carrierZ = dragger.Pos.Z;
                if (dragger is EntityPlayer draggerPlayer
                    && dragger.Api is ICoreClientAPI clientApi
                    && clientApi.World.Player?.Entity == draggerPlayer)
                {
                    carrierX = draggerPlayer.CameraPos.X;
                    // CameraPos includes the dimension's vertical shift, so it is subtracted to
                    // bring Y back into the same space as Pos.Y.
                    carrierY = draggerPlayer.CameraPos.Y - dragger.Pos.DimensionYAdjustment;
                    carrierZ = draggerPlayer.CameraPos.Z;
                }

                // If the yaw or any coordinate is NaN or infinite, the seat stays on the dragger's
                // raw position with no motion instead of using an offset built from bad values.
                if (!DownedNanDiagnostics.IsFinite(yaw)
                    || !DownedNanDiagnostics.IsFinite(carrierX)
                    || !DownedNanDiagnostics.IsFinite(carrierY)
                    || !DownedNanDiagnostics.IsFinite(carrierZ))
                {
                    seatPos.SetFrom(dragger.Pos);
                    seatPos.Motion.Set(0, 0, 0);
                    return seatPos;
                }

                // The offset is the follow distance along the dragger's yaw. At yaw 0 it adds 0.25
                // to Z and nothing to X, and at yaw π/2 it adds 0.25 to X.
                seatPos.SetPos(
                    carrierX + Math.Sin(yaw) * DragFollowDistance,
                    carrierY,
                    carrierZ + Math.Cos(yaw) * DragFollowDistance);
                seatPos.Yaw = yaw;
                seatPos.Roll = 0f;
                seatPos.Pitch = 0f;
                // Motion is zeroed because the seat is placed each frame and should not carry
                // speed of its own.
                seatPos.Motion.Set(0, 0, 0);
                return seatPos;
            }
        }

        /// <summary>
        /// These two keys are what GetDragMountable reads to find the dragger and rebuild the seat.
        /// </summary>
        public void MountableToTreeAttributes(TreeAttribute tree)
        {
            tree.SetString("className", ClassName);
            tree.SetLong("draggerId", dragger.EntityId);
        }

        /// <summary>
        /// Records the rider and marks the passenger as dragged by this dragger in its watched
        /// attributes.
        /// </summary>
        public void DidMount(EntityAgent entityAgent)
        {
            Passenger = entityAgent;
            SetDraggedAttr(entityAgent, true, dragger.EntityId);
        }

        /// <summary>
        /// The dragged flags are cleared and the passenger forgotten before the supplier is told,
        /// so OnSeatUnmounted already sees the seat as empty.
        /// </summary>
        public void DidUnmount(EntityAgent entityAgent)
        {
            SetDraggedAttr(entityAgent, false, 0);
            Passenger = null;
            supplier.OnSeatUnmounted();
        }

        /// <summary>
        /// This seat does no checks of its own and accepts any entity.
        /// </summary>
        public bool CanMount(EntityAgent entityAgent)
        {
            return true;
        }

        public bool CanUnmount(EntityAgent entityAgent)
        {
            return true;
        }

        /// <summary>
        /// Writes both watched attributes and marks each path dirty so the change reaches clients.
        /// An unmount writes 0 as the dragger id.
        /// </summary>
        private static void SetDraggedAttr(Entity target, bool dragged, long draggerId)
        {
            target.WatchedAttributes.SetBool("dragged", dragged);
            target.WatchedAttributes.SetLong("draggerId", draggerId);
            target.WatchedAttributes.MarkPathDirty("dragged");
            target.WatchedAttributes.MarkPathDirty("draggerId");
        }
    }
}
