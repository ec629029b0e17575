// Plain stand-in for Vintage Story's survival mod (Vintagestory.GameContent): health, healing items,
// watering can, teleporter, AI targeting, progress bars, world map dialog. Not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Host;

namespace Vintagestory.GameContent
{
    public class EntityBehaviorHealth : EntityBehavior
    {
        public float Health { get; set; } = 15;
        public float MaxHealth = 15;
        public event Func<float, DamageSource, float> onDamaged;
        public EntityBehaviorHealth(Entity entity) : base(entity) { }
        public override string PropertyName() => "health";

        // Each handler may change the amount; at 0 health the entity dies.
        public void ApplyDamage(DamageSource source, float damage)
        {
            if (onDamaged != null)
            {
                foreach (Func<float, DamageSource, float> handler in onDamaged.GetInvocationList()) damage = handler(damage, source);
            }
            if (source.Type == EnumDamageType.Heal) { Health = Math.Min(MaxHealth, Health + damage); return; }
            Health = Math.Max(0, Health - damage);
            if (Health <= 0) entity.Die(EnumDespawnReason.Death, source);
        }

        public static ItemStack[] GetAllHealingItems(ICoreAPI api)
            => ((CoreApi)api).Host.Collectibles.Where(c => c.CollectibleBehaviors.Any(b => b is CollectibleBehaviorHealingItem)).Select(c => new ItemStack(c)).ToArray();
    }

    public class CollectibleBehaviorHealingItem : CollectibleBehavior
    {
        public float Health;

        // Heals the user itself.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Entity GetTargetEntity(ItemSlot slot, EntityAgent byEntity, EntitySelection entitySelection) => byEntity;

        public void OnHeldInteractStop(ItemSlot slot, EntityAgent byEntity, EntitySelection entitySelection)
            => GetTargetEntity(slot, byEntity, entitySelection)?.ReceiveDamage(new DamageSource { Type = EnumDamageType.Heal, SourceEntity = byEntity }, Health);
    }

    public class BlockWateringCan : Block
    {
        // Wets the block it is held on.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            // This stub only logs the block. The game's watering can also uses up its stored water
            // and stops working once empty.
            if (blockSel == null) return false;
            byEntity.World.Logger.Notification("Watered block {0}, {1}, {2}", blockSel.Position.X, blockSel.Position.Y, blockSel.Position.Z);
            return true;
        }
    }

    public class BlockEntityMicroBlock : BlockEntity { public float VolumeRel; }

    // Teleports what collides with it, with the passengers of a mount.
    public class BlockEntityTeleporterBase
    {
        public Vec3d Target;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEntityCollide(Entity entity)
        {
            entity.TeleportToDouble(Target.X, Target.Y, Target.Z);
            IMountable mountable = entity.GetInterface<IMountable>();
            if (mountable == null) return;
            foreach (IMountableSeat seat in mountable.Seats) seat.Passenger?.TeleportToDouble(Target.X, Target.Y, Target.Z);
        }
    }

    // A monster's task senses a living player within its range.
    public class AiTaskBaseTargetable
    {
        protected Entity entity;
        public float SeekingRange = 20;
        public AiTaskBaseTargetable(Entity entity) { this.entity = entity; }

        /// <summary>
        /// This stub checks only that the player is alive and within range. The game's targeting
        /// also passes over players in creative or spectator mode.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool CanSensePlayer(EntityPlayer eplr) => eplr.Alive && eplr.Pos.DistanceTo(entity.Pos.XYZ) <= SeekingRange;
    }

    public class AiTaskFlyCircleTarget : AiTaskBaseTargetable
    {
        public AiTaskFlyCircleTarget(Entity entity) : base(entity) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CanSensePlayer(EntityPlayer eplr) => base.CanSensePlayer(eplr);
    }

    public interface IProgressBar { float Progress { get; set; } }

    public class ModSystemProgressBar : ModSystem
    {
        private class Bar : IProgressBar { public float Progress { get; set; } }
        public readonly List<IProgressBar> Bars = new List<IProgressBar>();
        public IProgressBar AddProgressbar() { var bar = new Bar(); Bars.Add(bar); return bar; }
        public void RemoveProgressbar(IProgressBar bar) => Bars.Remove(bar);
    }

    public class GuiDialogWorldMap : GuiDialog
    {
        public GuiDialogWorldMap(ICoreClientAPI capi) : base(capi) { }
    }
}

namespace Vintagestory.Client.NoObf
{
    using Vintagestory.API.Common;
    using Vintagestory.API.Client;

    public class ClientMain
    {
        public EntityPlayer EntityPlayer;
        public IClientPlayer Player;

        // Mouse movement turns the camera; the stand-in has no mouse.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateCameraYawPitch(float dt) { }
    }

    public class HudDebugScreen : GuiDialog
    {
        public HudDebugScreen(ICoreClientAPI capi) : base(capi) { }
        public void DoClose() => TryClose();
    }

    public class HudElementCoordinates : GuiDialog
    {
        public HudElementCoordinates(ICoreClientAPI capi) : base(capi) { }
    }
}
