// Plain stand-in for Vintage Story: entities, their behaviors, positions and damage. Not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Vintagestory.API.Common.Entities
{
    public class Entity
    {
        public SyncedTreeAttribute WatchedAttributes = new SyncedTreeAttribute();
        public IWorldAccessor World;
        public ICoreAPI Api;
        public AssetLocation Code = new AssetLocation("game:player");
        public long EntityId;
        public EntityPos Pos = new EntityPos();
        public EntityStats Stats = new EntityStats();
        public IAnimationManager AnimManager;
        public bool Alive = true;
        public List<EntityBehavior> Behaviors = new List<EntityBehavior>();

        public virtual string GetName() => Code.Path;
        public T GetBehavior<T>() => Behaviors.OfType<T>().FirstOrDefault();
        public EntityBehavior GetBehavior(string name) => Behaviors.FirstOrDefault(b => b.PropertyName() == name);
        public T GetInterface<T>() => this is T self ? self : GetBehavior<T>();

        /// <summary>
        /// This stub only clears Alive, logs, and for a player records the death day and the
        /// revivable hours. In the game, Entity.Die also calls each behavior's OnEntityDeath, which
        /// the stub's behaviors do not have.
        /// </summary>
        public void Die(EnumDespawnReason reason = EnumDespawnReason.Death, DamageSource damageSourceForDeath = null)
        {
            if (!Alive) return;
            Alive = false;
            World.Logger.Notification("{0} died", GetName());
            if (this is not EntityPlayer player) return;
            player.DiedAtDays = World.Calendar.TotalDays;
            double hours = player.RevivableIngameHoursLeft();
            if (hours > 0) World.Logger.Notification("{0} can be revived for {1} hours", GetName(), hours);
        }

        /// <summary>
        /// This stub moves the entity and runs the callback at once. On the game's server, the
        /// target chunks are loaded first and the callback runs only after that.
        /// </summary>
        public void TeleportToDouble(double x, double y, double z, Action onTeleported = null)
        {
            Pos.SetPos(x, y, z);
            onTeleported?.Invoke();
        }

        // Behaviors first, then the health behavior's handlers and the health itself.
        public bool ReceiveDamage(DamageSource damageSource, float damage)
        {
            if (!Alive) return false;
            foreach (EntityBehavior behavior in Behaviors.ToArray()) behavior.OnEntityReceiveDamage(damageSource, ref damage);
            GetBehavior<EntityBehaviorHealth>()?.ApplyDamage(damageSource, damage);
            return damage > 0;
        }

        public void OnGameTick(float dt)
        {
            foreach (EntityBehavior behavior in Behaviors.ToArray()) behavior.OnGameTick(dt);
        }
    }

    public abstract class EntityBehavior
    {
        protected Entity entity;
        public EntityBehavior(Entity entity) { this.entity = entity; }
        public virtual void Initialize(EntityProperties properties, JsonObject attributes) { }
        public virtual void AfterInitialized(bool onFirstSpawn) { }
        public virtual void OnEntityDespawn(EntityDespawnData despawn) { }
        public virtual void OnEntityReceiveDamage(DamageSource damageSource, ref float damage) { }
        public virtual void OnGameTick(float deltaTime) { }
        public virtual WorldInteraction[] GetInteractionHelp(IClientWorldAccessor world, EntitySelection es, IClientPlayer player, ref EnumHandling handled) => null;
        public abstract string PropertyName();
    }

    public class EntityDespawnData { }
    public class EntityProperties { public double EyeHeight; }

    public class EntityPos
    {
        public double X, Y, Z;
        public float Yaw { get; set; }
        public float Pitch { get; set; }
        public float Roll { get; set; }
        public Vec3d Motion = new Vec3d(0, 0, 0);
        public int Dimension;
        public double DimensionYAdjustment => Dimension * 32768.0;
        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z), Dimension);
        public Vec3d XYZ => new Vec3d(X, Y, Z);
        public double DistanceTo(Vec3d pos) => Math.Sqrt((X - pos.X) * (X - pos.X) + (Y - pos.Y) * (Y - pos.Y) + (Z - pos.Z) * (Z - pos.Z));
        public void SetPos(double x, double y, double z) { X = x; Y = y; Z = z; }

        public void SetFrom(EntityPos pos)
        {
            SetPos(pos.X, pos.Y, pos.Z);
            Yaw = pos.Yaw; Pitch = pos.Pitch; Roll = pos.Roll; Dimension = pos.Dimension;
            Motion.Set(pos.Motion.X, pos.Motion.Y, pos.Motion.Z);
        }
    }
}
