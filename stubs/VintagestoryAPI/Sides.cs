// Plain stand-in for Vintage Story's host: the server and client sides the game hands to a mod
// (mod loader, logger, timers, network channels, events, commands, input, GUI). Not the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;

namespace Vintagestory.Host
{
    public abstract class CoreApi : ICoreAPI, IModLoader, ILogger, INetworkAPI
    {
        private class Timer { public long Id, Due, Last; public int Interval; public bool Repeat; public Action<float> Action; }

        public readonly GameHost Host;
        public readonly string Tag;
        public readonly World GameWorld;
        public readonly List<ModSystem> Systems = new List<ModSystem>();
        public readonly Dictionary<string, Type> BehaviorClasses = new Dictionary<string, Type> { ["health"] = typeof(EntityBehaviorHealth) };
        public readonly Dictionary<string, Func<IWorldAccessor, TreeAttribute, IMountableSeat>> Mountables = new();
        private readonly Dictionary<string, NetChannel> channels = new Dictionary<string, NetChannel>();
        private readonly List<Timer> timers = new List<Timer>();
        private long nextTimerId = 1;

        protected CoreApi(GameHost host, string tag)
        {
            Host = host;
            Tag = tag;
            GameWorld = new World(this);
        }

        public abstract EnumAppSide Side { get; }
        public IModLoader ModLoader => this;
        public ILogger Logger => this;
        INetworkAPI ICoreAPI.Network => this;

        public void StartMods(IEnumerable<Type> systemTypes)
        {
            // Every system is created and started here in the order given. Unlike the game's
            // loader, this does not ask ShouldLoad for the side, does not sort by ExecuteOrder,
            // and does not call StartPre or the asset hooks.
            Systems.AddRange(systemTypes.Select(t => (ModSystem)Activator.CreateInstance(t)));
            foreach (ModSystem system in Systems) system.Start(this);
            foreach (ModSystem system in Systems)
            {
                if (this is ICoreServerAPI sapi) system.StartServerSide(sapi);
                else system.StartClientSide((ICoreClientAPI)this);
            }
        }

        public void RegisterEntityBehaviorClass(string className, Type behavior) => BehaviorClasses[className] = behavior;
        public void RegisterMountable(string className, Func<IWorldAccessor, TreeAttribute, IMountableSeat> factory) => Mountables[className] = factory;

        public T LoadModConfig<T>(string filename)
        {
            string path = Path.Combine(Host.ConfigFolder, filename);
            if (!File.Exists(path)) return default;
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path), new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        }

        public void StoreModConfig<T>(T config, string filename)
        {
            Directory.CreateDirectory(Host.ConfigFolder);
            File.WriteAllText(Path.Combine(Host.ConfigFolder, filename), JsonConvert.SerializeObject(config, Formatting.Indented));
        }

        /// <summary>
        /// withInheritance is ignored here: OfType also matches subclasses. The game matches only
        /// the exact type when withInheritance is false.
        /// </summary>
        public T GetModSystem<T>(bool withInheritance = true) => Systems.OfType<T>().FirstOrDefault();
        public bool IsModEnabled(string modId) => Host.EnabledMods.Contains(modId);

        public void Notification(string format, params object[] args) => Log("Notification", format, args);
        public void Audit(string format, params object[] args) => Log("Audit", format, args);
        public void Warning(string format, params object[] args) => Log("Warning", format, args);
        public void Error(string format, params object[] args) => Log("Error", format, args);
        private void Log(string level, string format, object[] args) => Print(level + ": " + (args.Length == 0 ? format : string.Format(format, args)));
        public void Print(string text) => Host.Print(Tag, text);

        public INetworkChannel RegisterChannel(string name) => Channel(name);
        public NetChannel Channel(string name) => channels.TryGetValue(name, out var channel) ? channel : channels[name] = new NetChannel(this, name);

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval) => AddTimer(onGameTick, millisecondInterval, true);
        public long AddTimer(Action<float> action, int ms, bool repeat)
        {
            timers.Add(new Timer { Id = nextTimerId, Due = Host.ElapsedMs + ms, Last = Host.ElapsedMs, Interval = ms, Repeat = repeat, Action = action });
            return nextTimerId++;
        }
        public void RemoveTimer(long id) => timers.RemoveAll(t => t.Id == id);

        // Runs the listeners and callbacks that are due, then the entities' behaviors.
        public void Tick(float dt)
        {
            foreach (Timer timer in timers.ToArray())
            {
                if (!timers.Contains(timer) || Host.ElapsedMs < timer.Due) continue;
                float elapsed = (Host.ElapsedMs - timer.Last) / 1000f;
                timer.Last = Host.ElapsedMs;
                if (timer.Repeat) timer.Due = Host.ElapsedMs + timer.Interval;
                else timers.Remove(timer);
                timer.Action(elapsed);
            }
            foreach (Entity entity in GameWorld.Entities.Values.ToArray()) entity.OnGameTick(dt);
        }

        public void Dispose() { foreach (ModSystem system in Systems) system.Dispose(); }
    }

    // Packets go through protobuf-net on the way, as over the wire.
    public class NetChannel : INetworkChannel, IServerNetworkChannel, IClientNetworkChannel
    {
        private readonly CoreApi api;
        private readonly string name;
        private readonly Dictionary<Type, Delegate> handlers = new Dictionary<Type, Delegate>();
        public NetChannel(CoreApi api, string name) { this.api = api; this.name = name; }

        /// <summary>
        /// The type is not recorded here, so any message type goes through. The game requires a
        /// packet's type to be registered on the channel first.
        /// </summary>
        public INetworkChannel RegisterMessageType(Type type) => this;
        public IServerNetworkChannel SetMessageHandler<T>(Action<IServerPlayer, T> handler) { handlers[typeof(T)] = handler; return this; }
        IClientNetworkChannel IClientNetworkChannel.SetMessageHandler<T>(Action<T> handler) { handlers[typeof(T)] = handler; return this; }

        public void SendPacket<T>(T message, params IServerPlayer[] players)
        {
            foreach (IServerPlayer player in players) api.Host.Client(player.PlayerName).Channel(name).Receive(null, message);
        }

        void IClientNetworkChannel.SendPacket<T>(T message) => api.Host.Server.Channel(name).Receive(((ClientApi)api).ServerPlayer, message);

        private void Receive<T>(IServerPlayer from, T message)
        {
            using var stream = new MemoryStream();
            Serializer.Serialize(stream, message);
            stream.Position = 0;
            T received = Serializer.Deserialize<T>(stream);
            if (!handlers.TryGetValue(typeof(T), out Delegate handler)) return;
            if (handler is Action<IServerPlayer, T> serverHandler) serverHandler(from, received);
            else ((Action<T>)handler)(received);
        }
    }

    public class ServerApi : CoreApi, ICoreServerAPI, IServerNetworkAPI, IServerEventAPI, IChatCommandApi, IWorldManagerAPI
    {
        private readonly Dictionary<string, ChatCommand> commands = new Dictionary<string, ChatCommand>(StringComparer.OrdinalIgnoreCase);
        private readonly List<KeyValuePair<string, EventBusListenerDelegate>> busListeners = new();

        public ServerApi(GameHost host) : base(host, "server") { }

        public override EnumAppSide Side => EnumAppSide.Server;
        public IServerNetworkAPI Network => this;
        public IServerEventAPI Event => this;
        public IChatCommandApi ChatCommands => this;
        public IWorldAccessor World => GameWorld;
        public IWorldManagerAPI WorldManager => this;

        public IServerNetworkChannel GetChannel(string name) => Channel(name);

        public event Action<IServerPlayer> PlayerNowPlaying;
        public event Action<IServerPlayer> PlayerRespawn;
        public event Action<Vec2i, IWorldChunk[]> ChunkColumnLoaded;
        public void FirePlayerNowPlaying(IServerPlayer player) => PlayerNowPlaying?.Invoke(player);
        public void FirePlayerRespawn(IServerPlayer player) => PlayerRespawn?.Invoke(player);
        public void FireChunkColumnLoaded(Vec2i coord, IWorldChunk[] chunks) => ChunkColumnLoaded?.Invoke(coord, chunks);

        public void RegisterEventBusListener(EventBusListenerDelegate onEvent, double priority = 0.5, string filterByEventName = null)
            => busListeners.Add(new KeyValuePair<string, EventBusListenerDelegate>(filterByEventName, onEvent));

        public void PushEvent(string eventName)
        {
            EnumHandling handling = EnumHandling.PassThrough;
            foreach (var listener in busListeners)
            {
                if (listener.Key == null || listener.Key == eventName) listener.Value(eventName, ref handling, null);
            }
        }

        public CommandArgumentParsers Parsers { get; } = new CommandArgumentParsers();
        public IChatCommand Create(string name) => commands[name] = new ChatCommand(name, null);

        public TextCommandResult RunCommand(GamePlayer player, string line)
        {
            var words = new Queue<string>(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            if (words.Count == 0 || !commands.TryGetValue(words.Dequeue(), out ChatCommand command)) return TextCommandResult.Error("No such command");
            return command.Execute(new Caller { Player = player, Entity = player.Entity }, words, player.Privileges);
        }

        public int ChunkSize => GlobalConstants.ChunkSize;
        public int MapSizeY => BlockMap.MapSizeY;
        public Dictionary<long, object> AllLoadedMapchunks => Host.Map.Columns;
        public Vec2i MapChunkPosFromChunkIndex2D(long index2d) => new Vec2i((int)(index2d % BlockMap.ChunksX), (int)(index2d / BlockMap.ChunksX));
    }

    public class ClientApi : CoreApi, ICoreClientAPI, IClientNetworkAPI, IClientEventAPI, IInputAPI, IClientRenderAPI, IGuiAPI
    {
        private readonly Dictionary<string, HotKey> hotkeys = new Dictionary<string, HotKey>();
        public readonly GamePlayer ServerPlayer;
        public readonly ClientMain Main = new ClientMain();
        public readonly DamagedPerceptionEffect DamagedEffect;
        public readonly List<PlayerHeadController> HeadControllers = new List<PlayerHeadController>();
        public readonly GuiDialog WorldMapHud, WorldMapDialog, Coordinates, DebugScreen;

        public ClientApi(GameHost host, GamePlayer serverPlayer) : base(host, serverPlayer.PlayerName)
        {
            ServerPlayer = serverPlayer;
            DamagedEffect = new DamagedPerceptionEffect(this);
            PerceptionEffects.RegisterPerceptionEffect(DamagedEffect, "damaged");
            // All five hotkeys are bound to M here, unlike the game's separate default keys.
            GameHotKey("worldmaphud", GlKeys.M, WorldMapHud = new GuiDialogWorldMap(this));
            GameHotKey("minimaphud", GlKeys.M, WorldMapHud);
            GameHotKey("worldmapdialog", GlKeys.M, WorldMapDialog = new GuiDialogWorldMap(this));
            GameHotKey("coordinateshud", GlKeys.M, Coordinates = new HudElementCoordinates(this));
            GameHotKey("debugscreenandgraph", GlKeys.M, DebugScreen = new HudDebugScreen(this));
        }

        private void GameHotKey(string code, GlKeys key, GuiDialog dialog)
        {
            RegisterHotKey(code, code, key, HotkeyType.GUIOrOtherControls);
            SetHotKeyHandler(code, _ => dialog.IsOpened() ? dialog.TryClose() : dialog.TryOpen());
        }

        public override EnumAppSide Side => EnumAppSide.Client;
        public IClientNetworkAPI Network => this;
        public IClientWorldAccessor World => GameWorld;
        public IClientEventAPI Event => this;
        public IInputAPI Input => this;
        public IClientRenderAPI Render => this;
        public IGuiAPI Gui => this;
        public long InWorldEllapsedMilliseconds => Host.ElapsedMs;
        /// <summary>
        /// The message is only printed to the host's output here. No chat window shows it, as it
        /// would in the game.
        /// </summary>
        public void ShowChatMessage(string message) => Print("chat: " + message);
        public void TriggerIngameError(object sender, string errorCode, string text) => Print("error: " + text);

        public IClientNetworkChannel GetChannel(string name) => Channel(name);
        public event ChatLineDelegate OnSendChatMessage;

        // A typed line: the client's handlers first, then the server's command or everyone's chat.
        public void Chat(string line)
        {
            EnumHandling handled = EnumHandling.PassThrough;
            OnSendChatMessage?.Invoke(0, ref line, ref handled);
            if (handled != EnumHandling.PassThrough) return;
            if (line.StartsWith("/")) ShowChatMessage(Host.Server.RunCommand(ServerPlayer, line.Substring(1)).StatusMessage);
            else foreach (ClientApi client in Host.Clients) client.ShowChatMessage(ServerPlayer.PlayerName + ": " + line);
        }

        public bool[] KeyboardKeyState { get; } = new bool[256];
        public MouseButtonState MouseButton { get; } = new MouseButtonState();
        public event EntityActionDelegate InWorldAction;

        // The handlers may refuse the action; otherwise the player's controls take it.
        public bool Act(EnumEntityAction action, bool on)
        {
            EnumHandling handled = EnumHandling.PassThrough;
            InWorldAction?.Invoke(action, on, ref handled);
            if (handled != EnumHandling.PassThrough) return false;
            Host.SetControl(ServerPlayer.PlayerName, action, on);
            return true;
        }

        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type, bool ctrlPressed = false, bool shiftPressed = false)
            => hotkeys[hotkeyCode] = new HotKey { Code = hotkeyCode, Name = name, CurrentMapping = new KeyCombination { KeyCode = (int)key, Ctrl = ctrlPressed, Shift = shiftPressed } };
        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler) => hotkeys[hotkeyCode].Handler = handler;
        public HotKey GetHotKeyByCode(string toggleKeyCombinationCode) => hotkeys.TryGetValue(toggleKeyCombinationCode, out HotKey hotkey) ? hotkey : null;
        public bool PressHotKey(string code)
        {
            HotKey hotkey = GetHotKeyByCode(code);
            return hotkey.Handler(hotkey.CurrentMapping);
        }

        public DefaultShaderUniforms ShaderUniforms { get; } = new DefaultShaderUniforms();
        public PerceptionEffects PerceptionEffects { get; } = new PerceptionEffects();
        public List<GuiDialog> OpenedGuis { get; } = new List<GuiDialog>();
        /// <summary>
        /// dialogName and bounds are ignored here, and the composer only gets the print function.
        /// The game's composer lays its elements out within those bounds.
        /// </summary>
        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(Print);

        // One rendered frame: effects, triggered animations, then the calls the game makes around the camera.
        public void Frame(float dt)
        {
            ShaderUniforms.DamageVignetting = ShaderUniforms.DamageVignettingSide = ShaderUniforms.ExtraSepia = 0;
            PerceptionEffects.OnBeforeGameRender(dt);
            foreach (EntityPlayer player in GameWorld.Entities.Values.OfType<EntityPlayer>())
            {
                foreach (AnimationManager manager in new[] { player.TpAnimManager, player.SelfFpAnimManager }) manager.RunTriggers(player);
            }
            EntityPlayer own = GameWorld.Player.Entity;
            own.OnSelfBeforeRender(dt);
            foreach (PlayerHeadController controller in HeadControllers) controller.OnFrame(dt);
            Main.UpdateCameraYawPitch(dt);
            DamagedEffect.ApplyMotionEffects(dt);
            foreach (EntityPlayer player in GameWorld.Entities.Values.OfType<EntityPlayer>()) player.HandleSeraphHandAnimations(dt);
        }
    }

    public class ChatCommand : IChatCommand
    {
        private readonly string name;
        private readonly ChatCommand parent;
        private readonly Dictionary<string, ChatCommand> subCommands = new Dictionary<string, ChatCommand>(StringComparer.OrdinalIgnoreCase);
        private string privilege;
        private ICommandArgumentParser[] args = Array.Empty<ICommandArgumentParser>();
        private Func<TextCommandCallingArgs, TextCommandResult> handler;

        public ChatCommand(string name, ChatCommand parent) { this.name = name; this.parent = parent; }
        public IChatCommand WithDescription(string description) => this;
        public IChatCommand RequiresPrivilege(string privilege) { this.privilege = privilege; return this; }
        public IChatCommand BeginSubCommand(string name) => subCommands[name] = new ChatCommand(name, this);
        public IChatCommand EndSubCommand() => parent;
        public IChatCommand WithArgs(params ICommandArgumentParser[] args) { this.args = args; return this; }
        public IChatCommand HandleWith(Func<TextCommandCallingArgs, TextCommandResult> handler) { this.handler = handler; return this; }

        public TextCommandResult Execute(Caller caller, Queue<string> words, HashSet<string> privileges)
        {
            if (privilege != null && !privileges.Contains(privilege)) return TextCommandResult.Error("You don't have the privilege to use /" + name);
            if (words.Count > 0 && subCommands.TryGetValue(words.Peek(), out ChatCommand sub))
            {
                words.Dequeue();
                return sub.Execute(caller, words, privileges);
            }
            if (handler == null) return TextCommandResult.Error("Choose a subcommand: " + string.Join(", ", subCommands.Keys));

            var callingArgs = new TextCommandCallingArgs { Caller = caller };
            foreach (ArgParser parser in args)
            {
                object value = words.Count > 0 ? parser.Parse(words.Dequeue()) : parser.Optional ? parser.Default : null;
                if (value == null) return TextCommandResult.Error("Missing or invalid argument '" + parser.Name + "'");
                callingArgs.Parsed.Add(value);
            }
            return handler(callingArgs);
        }
    }

    public class ArgParser : ICommandArgumentParser
    {
        public readonly string Name;
        public readonly bool Optional;
        public readonly object Default;
        public readonly Func<string, object> Parse;
        public ArgParser(string name, bool optional, object defaultValue, Func<string, object> parse) { Name = name; Optional = optional; Default = defaultValue; Parse = parse; }
    }

    public class GamePlayer : IServerPlayer, IClientPlayer
    {
        /// <summary>
        /// The UID is made from the name here, unlike the game, where the UID comes from the
        /// player's account.
        /// </summary>
        public GamePlayer(string name) { PlayerName = name; PlayerUID = "uid-" + name.ToLowerInvariant(); }
        public string PlayerName { get; }
        public string PlayerUID { get; }
        public EntityPlayer Entity { get; set; }
        public bool ImmersiveFpMode { get; set; }
        public EnumCameraMode CameraMode { get; set; }
        public EntitySelection CurrentEntitySelection { get; set; }
        public HashSet<string> Privileges = new HashSet<string>();
    }

    // Plays the animations it is asked to, unless a start handler prevents them.
    public class AnimationManager : IAnimationManager, IAnimator
    {
        public readonly List<AnimationMetaData> Entries = new List<AnimationMetaData>();
        private readonly Dictionary<string, RunningAnimation> running = new Dictionary<string, RunningAnimation>();
        public event StartAnimationDelegate OnStartAnimation;
        public IAnimator Animator => this;
        public RunningAnimation[] Animations => running.Values.ToArray();

        public bool StartAnimation(AnimationMetaData animdata)
        {
            if (OnStartAnimation != null)
            {
                EnumHandling handling = EnumHandling.PassThrough;
                bool prevented = false;
                foreach (StartAnimationDelegate handler in OnStartAnimation.GetInvocationList())
                {
                    prevented |= handler(ref animdata, ref handling);
                    if (handling == EnumHandling.PreventSubsequent) break;
                }
                if (prevented) return false;
            }
            // Every started animation gets a made-up 30 frames here, instead of the frames from
            // the entity's shape.
            if (!running.ContainsKey(animdata.Code)) running[animdata.Code] = new RunningAnimation { Animation = new Animation { Code = animdata.Code, QuantityFrames = 30 }, Meta = animdata };
            return true;
        }

        public void StopAnimation(string code) => running.Remove(code);

        // The entries run while their trigger holds (idle, move or dead) and no handler holds them back.
        public void RunTriggers(EntityPlayer player)
        {
            string state = !player.Alive ? "dead" : player.Controls.TriesToMove ? "move" : "idle";
            foreach (AnimationMetaData entry in Entries)
            {
                if (entry.TriggeredBy != state || !StartAnimation(entry)) StopAnimation(entry.Code);
            }
        }
    }
}
