// Plain stand-in for the Vintage Story game around a mod: loads it, lets players join, ticks time,
// carries input, chat, damage and items, and prints what the game would show. Not the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Vintagestory.Host
{
    public class GameHost : IGameCalendar, IDisposable
    {
        public readonly List<string> Output = new List<string>();
        public bool Echo;
        public readonly string ConfigFolder;
        public readonly HashSet<string> EnabledMods;
        public readonly ServerApi Server;
        public readonly List<ClientApi> Clients = new List<ClientApi>();
        public readonly Dictionary<string, Block> Blocks = new Dictionary<string, Block>();
        public readonly List<CollectibleObject> Collectibles = new List<CollectibleObject>();
        public readonly BlockMap Map;
        public long ElapsedMs;
        public double TotalDays { get; set; }
        private readonly Type[] systemTypes;
        private readonly JObject playerType = JObject.Parse(@"{ server: { behaviors: [ { code: 'health' } ] }, client: { behaviors: [], animations: [
            { code: 'idle', animation: 'idle', triggeredBy: { onControls: [ 'idle' ] } }, { code: 'walk', animation: 'walk', triggeredBy: { onControls: [ 'move' ] } } ] } }");
        private long nextEntityId = 1;

        // Loads the mod from its assembly and folder (modinfo.json, assets/) and starts the server side.
        public GameHost(Assembly mod, string modFolder, string configFolder, params string[] enabledMods)
        {
            ConfigFolder = configFolder;
            EnabledMods = new HashSet<string>(enabledMods) { (string)JObject.Parse(File.ReadAllText(Path.Combine(modFolder, "modinfo.json")))["modid"] };
            // Only these four blocks exist here, with only granite solid, unlike the game's full
            // block registry.
            foreach (string code in new[] { "air", "rock-granite", "scribbles-black-1-1-6", "scribbles-black-1-2-6" })
            {
                Blocks["game:" + code] = new Block { Code = new AssetLocation(code), Solid = code == "rock-granite" };
            }
            Map = new BlockMap(Blocks["game:air"]);
            Collectibles.Add(new CollectibleObject { Code = new AssetLocation("bandage-clean"), CollectibleBehaviors = new CollectibleBehavior[] { new CollectibleBehaviorHealingItem { Health = 4 } } });
            Collectibles.Add(new CollectibleObject { Code = new AssetLocation("knife-generic-flint"), AttackPower = 1.5f });

            Lang.Entries.Clear();
            foreach (string domain in Directory.GetDirectories(Path.Combine(modFolder, "assets")))
            {
                string langFile = Path.Combine(domain, "lang", "en.json");
                if (File.Exists(langFile))
                {
                    // Only each mod domain's English lang file is read here, so lang keys from the
                    // base game are missing, unlike in the game.
                    foreach (var entry in JObject.Parse(File.ReadAllText(langFile))) Lang.Entries[Path.GetFileName(domain) + ":" + entry.Key] = (string)entry.Value;
                }
                string patches = Path.Combine(domain, "patches");
                if (Directory.Exists(patches)) foreach (string file in Directory.GetFiles(patches, "*.json")) ApplyPatches(JArray.Parse(File.ReadAllText(file)));
            }

            var assemblies = new List<Assembly> { mod };
            if (EnabledMods.Contains("overhaullib")) assemblies.Add(Assembly.Load("overhaullib"));
            systemTypes = assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(ModSystem).IsAssignableFrom(t) && !t.IsAbstract).ToArray();
            Server = new ServerApi(this);
            Server.StartMods(systemTypes);
        }

        // The game's JSON patches on the player entity type: "add" at a path, "-" appending to a list.
        private void ApplyPatches(JArray patches)
        {
            foreach (JToken patch in patches)
            {
                // Only add operations aimed at the player entity file are applied here, and only
                // to this small player type. The game also applies the other JSON patch
                // operations, such as remove, replace and addmerge, to any asset file.
                if ((string)patch["op"] != "add" || !((string)patch["file"]).EndsWith("entities/humanoid/player")) continue;
                string[] parts = ((string)patch["path"]).Trim('/').Split('/');
                JToken node = playerType;
                foreach (string part in parts.Take(parts.Length - 1)) node = node[part];
                if (parts[^1] == "-") ((JArray)node).Add(patch["value"]);
                else node[parts[^1]] = patch["value"];
            }
        }

        public void Print(string tag, string text)
        {
            string line = "[" + tag + "] " + text;
            lock (Output) Output.Add(line);
            if (Echo) Console.WriteLine(line);
        }

        public ClientApi Client(string name) => Clients.First(c => c.ServerPlayer.PlayerName == name);
        public EntityPlayer Player(string name) => Client(name).ServerPlayer.Entity;
        public EntityPlayer ClientCopy(string viewer, string name) => (EntityPlayer)Client(viewer).GameWorld.GetEntityById(Player(name).EntityId);
        private IEnumerable<EntityPlayer> AllCopies(string name) => Clients.Select(c => ClientCopy(c.ServerPlayer.PlayerName, name)).Prepend(Player(name));
        public CollectibleObject Item(string code) => Collectibles.First(c => c.Code.Path == code);

        // A player joins: the server entity, a client with its own copies of every player, then PlayerNowPlaying.
        public ClientApi Join(string name)
        {
            var player = new GamePlayer(name);
            if (Clients.Count == 0) player.Privileges.Add("controlserver");
            var entity = NewPlayer(Server, player, nextEntityId++, "server", 100.5 + Clients.Count * 2, 10, 100.5);
            Server.GameWorld.Players.Add(player);
            Initialize(entity);

            var client = new ClientApi(this, player);
            Clients.Add(client);
            client.StartMods(systemTypes.Append(typeof(ModSystemProgressBar)));
            var copies = new List<Entity>();
            foreach (ClientApi other in Clients)
            {
                foreach (IPlayer serverPlayer in Server.GameWorld.Players)
                {
                    if (other.GameWorld.Entities.ContainsKey(serverPlayer.Entity.EntityId)) continue;
                    var copyPlayer = new GamePlayer(serverPlayer.PlayerName);
                    if (other == client && serverPlayer == player) other.GameWorld.Player = copyPlayer;
                    other.GameWorld.Players.Add(copyPlayer);
                    EntityPlayer copy = NewPlayer(other, copyPlayer, serverPlayer.Entity.EntityId, "client", 0, 0, 0);
                    copy.Pos.SetFrom(serverPlayer.Entity.Pos);
                    foreach (var value in serverPlayer.Entity.WatchedAttributes.Values) copy.WatchedAttributes.Values[value.Key] = value.Value;
                    foreach (JToken anim in playerType["client"]["animations"] ?? new JArray())
                    {
                        var meta = new AnimationMetaData { Code = (string)anim["code"], Animation = (string)anim["animation"], TriggeredBy = (string)anim["triggeredBy"]?["onControls"]?[0] };
                        ((AnimationManager)copy.TpAnimManager).Entries.Add(meta);
                        ((AnimationManager)copy.SelfFpAnimManager).Entries.Add(meta);
                    }
                    other.HeadControllers.Add(new PlayerHeadController(copy));
                    copies.Add(copy);
                }
            }
            client.Main.EntityPlayer = client.GameWorld.Player.Entity;
            client.Main.Player = client.GameWorld.Player;
            copies.ForEach(Initialize);
            Server.FirePlayerNowPlaying(player);
            return client;
        }

        private EntityPlayer NewPlayer(CoreApi api, GamePlayer player, long id, string side, double x, double y, double z)
        {
            var entity = new EntityPlayer { EntityId = id, Api = api, World = api.GameWorld, Player = player };
            entity.AnimManager = entity.TpAnimManager = new AnimationManager();
            entity.SelfFpAnimManager = new AnimationManager();
            entity.Pos.SetPos(x, y, z);
            player.Entity = entity;
            api.GameWorld.Entities[id] = entity;
            foreach (JToken behavior in playerType[side]["behaviors"])
            {
                entity.Behaviors.Add((EntityBehavior)Activator.CreateInstance(api.BehaviorClasses[(string)behavior["code"]], entity));
            }
            return entity;
        }

        private static void Initialize(Entity entity)
        {
            foreach (EntityBehavior behavior in entity.Behaviors) behavior.Initialize(((EntityPlayer)entity).Properties, new JsonObject());
            foreach (EntityBehavior behavior in entity.Behaviors) behavior.AfterInitialized(true);
        }

        public Entity SpawnEntity(string code, double x, double y, double z)
        {
            // The entity gets no behaviors and no Initialize call here, while spawning in the game
            // builds an entity from its entity type.
            var entity = new Entity { EntityId = nextEntityId++, Api = Server, World = Server.GameWorld, Code = new AssetLocation(code) };
            entity.Pos.SetPos(x, y, z);
            return Server.GameWorld.Entities[entity.EntityId] = entity;
        }

        // Server, then clients; then the dirty watched attributes, positions and life go to the clients' copies; then a frame on each client.
        public void Tick(int ms)
        {
            ElapsedMs += ms;
            float dt = ms / 1000f;
            Server.Tick(dt);
            foreach (EntityAgent agent in Server.GameWorld.Entities.Values.OfType<EntityAgent>())
            {
                if (agent.MountedOn != null) agent.Pos.SetFrom(agent.MountedOn.SeatPosition);
            }
            foreach (ClientApi client in Clients) client.Tick(dt);
            foreach (Entity entity in Server.GameWorld.Entities.Values)
            {
                string[] dirty = entity.WatchedAttributes.DirtyPaths.ToArray();
                entity.WatchedAttributes.DirtyPaths.Clear();
                foreach (ClientApi client in Clients)
                {
                    Entity copy = client.GameWorld.GetEntityById(entity.EntityId);
                    if (copy == null) continue;
                    copy.Pos.SetFrom(entity.Pos);
                    copy.Alive = entity.Alive;
                    copy.WatchedAttributes.ReceiveFrom(entity.WatchedAttributes, dirty);
                }
            }
            foreach (ClientApi client in Clients) client.Frame(dt);
        }

        public void Chat(string name, string line) => Client(name).Chat(line);
        public bool Act(string name, EnumEntityAction action, bool on) => Client(name).Act(action, on);
        public void SetControl(string name, EnumEntityAction action, bool on) { foreach (EntityPlayer e in AllCopies(name)) e.Controls[action] = on; }
        public void SetKeys(string name, bool down, params GlKeys[] keys) { foreach (GlKeys key in keys) Client(name).KeyboardKeyState[(int)key] = down; }
        public void SetRightMouse(string name, bool down) => Client(name).MouseButton.Right = down;
        public void Give(string name, CollectibleObject item) { foreach (EntityPlayer e in AllCopies(name)) e.RightHandItemSlot.Itemstack = new ItemStack(item); }
        public void SetCamera(string name, EnumCameraMode mode) => ((GamePlayer)Client(name).GameWorld.Player).CameraMode = mode;

        public void Look(string name, string target)
            => ((GamePlayer)Client(name).GameWorld.Player).CurrentEntitySelection = target == null ? null : new EntitySelection { Entity = ClientCopy(name, target) };

        public void SetPos(string name, double x, double y, double z, float yaw = 0)
        {
            foreach (EntityPlayer e in AllCopies(name)) { e.Pos.SetPos(x, y, z); e.Pos.Yaw = e.BodyYawServer = yaw; }
        }

        public void SetWalkYaw(string name, float yaw) { foreach (EntityPlayer e in AllCopies(name)) e.WalkYaw = yaw; }

        /// <summary>
        /// Every hit made here is blunt damage from an entity source, whatever the attacker or
        /// weapon.
        /// </summary>
        public bool Damage(string name, float amount, Entity by = null)
            => Player(name).ReceiveDamage(new DamageSource { Type = EnumDamageType.BluntAttack, Source = EnumDamageSource.Entity, SourceEntity = by, CauseEntity = by }, amount);

        // The held healing item used on what the player looks at.
        public void UseItem(string name)
        {
            EntityPlayer entity = Player(name);
            Entity target = Client(name).GameWorld.Player.CurrentEntitySelection?.Entity;
            var selection = target == null ? null : new EntitySelection { Entity = Server.GameWorld.GetEntityById(target.EntityId) };
            entity.RightHandItemSlot.Itemstack?.Collectible.CollectibleBehaviors.OfType<CollectibleBehaviorHealingItem>().FirstOrDefault()?.OnHeldInteractStop(entity.RightHandItemSlot, entity, selection);
        }

        public void Water(string name, BlockPos pos)
            => new BlockWateringCan().OnHeldInteractStep(1, Player(name).RightHandItemSlot, Player(name), new BlockSelection { Position = pos, Face = BlockFacing.UP }, null);

        public void Respawn(string name)
        {
            EntityPlayer entity = Player(name);
            entity.Alive = true;
            // Only life and health are reset here. The game's respawn also moves the player to a
            // spawn point.
            entity.GetBehavior<EntityBehaviorHealth>().Health = entity.GetBehavior<EntityBehaviorHealth>().MaxHealth;
            Server.Print(name + " respawned");
            Server.FirePlayerRespawn((GamePlayer)entity.Player);
        }

        public void SetBlock(BlockPos pos, string code) => Map.SetBlock(Blocks[code], pos);

        public void LoadColumn(int chunkX, int chunkZ)
            => Server.FireChunkColumnLoaded(new Vec2i(chunkX, chunkZ), Enumerable.Range(0, BlockMap.MapSizeY / GlobalConstants.ChunkSize).Select(cy => (IWorldChunk)Map.LoadChunk(chunkX, cy, chunkZ)).ToArray());

        // What the game asks a looked-at entity's behaviors for the interaction prompts.
        public List<WorldInteraction> InteractionHelp(string name)
        {
            ClientApi client = Client(name);
            EntitySelection selection = client.GameWorld.Player.CurrentEntitySelection;
            var help = new List<WorldInteraction>();
            EnumHandling handled = EnumHandling.PassThrough;
            foreach (EntityBehavior behavior in selection.Entity.Behaviors) help.AddRange(behavior.GetInteractionHelp(client.World, selection, client.World.Player, ref handled) ?? Array.Empty<WorldInteraction>());
            return help;
        }

        // As after a reload: the mount read back from the entity's "mountedOn" tree through its registered factory.
        public IMountableSeat RebuildMount(EntityAgent entity)
        {
            TreeAttribute tree = entity.WatchedAttributes.GetTreeAttribute("mountedOn");
            return ((CoreApi)entity.Api).Mountables[tree.GetString("className")](entity.World, tree);
        }

        public void Dispose()
        {
            Server.Dispose();
            foreach (ClientApi client in Clients) client.Dispose();
        }
    }
}
