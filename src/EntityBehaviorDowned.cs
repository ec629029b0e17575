/*
 * Turns lethal damage into a timed "downed" state instead of death, and lets other entities
 * execute or drag a downed one. On the server, the health behavior's damage hook starts the down
 * state. A wall-clock timer ends it in death unless it is revived or given up. An executor runs a
 * timed sequence of snap, commit and kill, driven by two world callbacks. A dragger mounts the
 * downed target on a seat it provides through IMountable. All shared state lives in synced
 * WatchedAttributes ("downed", "executing", "beingexecuted", "dragging", "dragged", "downeddied").
 * The client only reacts to changes in these, by filtering animations, locking yaw and updating
 * the HUD. While downed, blood particles and decals are spawned, and an execution splashes decals
 * by ray casts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Downed;

public class EntityBehaviorDowned : EntityBehavior, IMountable
{
    /// <summary>
    /// Fallback frame count for the execute animation, used when no running "execute" animation
    /// reports its own frame count.
    /// </summary>
    private const float ExecuteAnimFrames = 196f;
    /// <summary>
    /// Seconds of accumulated tick time between two blood particle bursts while downed.
    /// </summary>
    private const float BloodParticleInterval = 0.2f;
    /// <summary>
    /// Distance from the victim's position, along its body yaw, to the point the executor is placed
    /// relative to.
    /// </summary>
    private const double ExecuteChestOffset = 0.6;
    /// <summary>
    /// How far the executor stands back from that point, measured along the line from the
    /// executor's old position.
    /// </summary>
    private const double ExecuteStandDistance = 0.6;

    /// <summary>
    /// Only resolved on the server in AfterInitialized; stays null on the client and when the
    /// entity has no health behavior.
    /// </summary>
    private EntityBehaviorHealth health;
    private DownedModSystem mod;
    /// <summary>
    /// Kept so that the eventual Die call and the audit message can name the cause; an execution
    /// replaces it with a piercing source.
    /// </summary>
    private DamageSource lastDamageSource;
    private bool isExecuting;
    /// <summary>
    /// Set at the commit point (70% of the hold time); after that, damage to the executor can no
    /// longer cancel the execution.
    /// </summary>
    private bool executeCommitted;
    private long executeTargetEntityId;
    /// <summary>
    /// Callback ids from RegisterCallback; 0 means no pending callback, which CleanupExecute relies
    /// on to skip unregistering.
    /// </summary>
    private long executeListenerId;
    private long executeCommitListenerId;
    private bool isDragging;
    private long dragTargetEntityId;
    /// <summary>
    /// Created lazily by EnsureSeat and dropped by OnSeatUnmounted, so every drag gets a fresh
    /// seat.
    /// </summary>
    private DragSeat dragSeat;
    /// <summary>
    /// Null means the next blood trail update paints a decal at once; EnterDowned resets it so
    /// every down starts a new trail.
    /// </summary>
    private Vec3d lastBloodPos;
    /// <summary>
    /// Stays null when both blood features are off or any decal code fails to resolve, which
    /// disables all decal painting.
    /// </summary>
    private Block[] bloodDecals;
    private float bloodParticleAccum;
    private IAnimationManager[] animManagers;

    /// <summary>
    /// Exact match of the block code path against BloodDecalCodes; the domain is ignored, and a
    /// null block or code gives false.
    /// </summary>
    public static bool IsBloodDecal(Block? block)
    {
        string? path = block?.Code?.Path;
        if (path == null) return false;
        foreach (string code in BloodDecalCodes)
        {
            if (path == code) return true;
        }
        return false;
    }

    // Server sends a seconds-left update only when the displayed second changes (1 sync per second)
    private int lastSyncedSecond = -1;

    /// <summary>
    /// Backing array for Seats; it stays empty until a drag creates a seat.
    /// </summary>
    private IMountableSeat[] seatsArray = Array.Empty<IMountableSeat>();

    public EntityBehaviorDowned(Entity entity) : base(entity) { }

    /// <summary>
    /// Stored in WatchedAttributes so it is saved with the entity and synced to clients; the setter
    /// marks the path dirty so the change is sent.
    /// </summary>
    public bool IsDowned
    {
        get { return entity.WatchedAttributes.GetBool("downed", false); }
        set
        {
            entity.WatchedAttributes.SetBool("downed", value);
            entity.WatchedAttributes.MarkPathDirty("downed");
        }
    }

    /// <summary>
    /// IMountable members: the dragger itself is the mountable, and its position is the one the
    /// seat follows. No controls are exposed, so a passenger cannot steer it.
    /// </summary>
    public IMountableSeat[] Seats => seatsArray;

    public EntityPos Position => entity.Pos;

    public double StepPitch => 0;

    public Entity Controller => entity;

    public Entity OnEntity => entity;

    public EntityControls ControllingControls => null;

    /// <summary>
    /// True only while a seat exists and has a passenger.
    /// </summary>
    public bool AnyMounted()
    {
        return dragSeat?.Passenger != null;
    }

    /// <summary>
    /// Reuses an existing seat. Called by BeginDrag before TryMount, so the target always has a
    /// seat to mount.
    /// </summary>
    public IMountableSeat EnsureSeat()
    {
        if (dragSeat == null)
        {
            dragSeat = new DragSeat(entity, this);
        }
        if (seatsArray.Length == 0)
        {
            seatsArray = new IMountableSeat[] { dragSeat };
        }
        return dragSeat;
    }

    /// <summary>
    /// Forgets the seat and empties Seats. CleanupDrag and ClearDragStateOnSpawn call it after any
    /// unmount.
    /// </summary>
    public void OnSeatUnmounted()
    {
        dragSeat = null;
        seatsArray = Array.Empty<IMountableSeat>();
    }

    /// <summary>
    /// Runs on both sides. The animation hook is installed here so it filters animations before any
    /// drag, down or execution state is applied.
    /// </summary>
    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        base.Initialize(properties, attributes);
        mod = entity.Api.ModLoader.GetModSystem<DownedModSystem>(true);
        HookAnimations(true);
    }

    /// <summary>
    /// Read through the mod system on each access, so the current config is always used.
    /// </summary>
    private DownedConfig config => mod.Config;

    // TpAnimManager drives the third-person model, SelfFpAnimManager drives the own first-person arm and
    // non-player entities only have the plain entity manager.
    private IAnimationManager[] AnimManagers()
    {
        // Built once and cached. Players get both their third-person and their own first-person
        // manager; other entities get only their plain manager.
        return animManagers ??= entity is EntityPlayer player
            ? new IAnimationManager[] { player.TpAnimManager, player.SelfFpAnimManager }
            : new IAnimationManager[] { entity.AnimManager };
    }

    /// <summary>
    /// The same handler is added or removed on every cached manager; null managers are skipped.
    /// </summary>
    private void HookAnimations(bool subscribe)
    {
        foreach (IAnimationManager animManager in AnimManagers())
        {
            if (animManager == null) continue;
            if (subscribe) animManager.OnStartAnimation += OnStartAnimation;
            else animManager.OnStartAnimation -= OnStartAnimation;
        }
    }

    /// <summary>
    /// Decides per animation whether it may start. To block it, the handler sets PreventSubsequent
    /// and returns true; to let it through, it returns false and leaves handling alone. The checks
    /// run in priority order: death, executing, dragged, dragging, then downed. For example, a
    /// downed, undragged player starting "walk" is blocked by the last rule, while "prone" passes.
    /// </summary>
    private bool OnStartAnimation(ref AnimationMetaData animationMeta, ref EnumHandling handling)
    {
        bool died = entity.WatchedAttributes.GetBool("downeddied", false);

        // The death animation is only allowed after a downed death ("downeddied"); anywhere else
        // it is blocked.
        if (animationMeta.Code == "deathprone")
        {
            if (died) return false;
            handling = EnumHandling.PreventSubsequent;
            return true;
        }

        // While dead, any other animation is blocked so the corpse keeps lying on the ground.
        if (died)
        {
            handling = EnumHandling.PreventSubsequent;
            return true;
        }

        // While executing, only the execute animation may run.
        if (entity.WatchedAttributes.GetBool("executing", false))
        {
            if (animationMeta.Code == "execute") return false;
            handling = EnumHandling.PreventSubsequent;
            return true;
        }

        // A dragged entity may only play the "dragged" animation.
        bool dragged = entity.WatchedAttributes.GetBool("dragged", false);
        if (dragged)
        {
            if (animationMeta.Code == "dragged") return false;
            handling = EnumHandling.PreventSubsequent;
            return true;
        }

        // The dragging animations only run while actually dragging.
        if (animationMeta.Code == "dragging" || animationMeta.Code == "draggingidle")
        {
            if (!entity.WatchedAttributes.GetBool("dragging", false))
            {
                handling = EnumHandling.PreventSubsequent;
                return true;
            }
            return false;
        }

        // While dragging, every animation other than the two dragging ones is blocked, including
        // normal walking.
        if (entity.WatchedAttributes.GetBool("dragging", false))
        {
            handling = EnumHandling.PreventSubsequent;
            return true;
        }

        // Prone animations only while downed and all others only while not downed, so a mismatch
        // in either direction is blocked.
        bool prone = animationMeta.Code == "prone" || animationMeta.Code == "pronecrawl";
        if (IsDowned != prone)
        {
            handling = EnumHandling.PreventSubsequent;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The client only registers attribute listeners and replays the synced state. The server hooks
    /// damage, clears stale drag and execution state, and resumes an ongoing down.
    /// </summary>
    public override void AfterInitialized(bool onFirstSpawn)
    {
        // Client side: only the animation state and the hud.
        if (entity.World.Side != EnumAppSide.Server)
        {
            entity.WatchedAttributes.RegisterModifiedListener(
                "downed",
                OnDownedChangedClient
            );
            entity.WatchedAttributes.RegisterModifiedListener(
                "executing",
                OnExecutingChangedClient
            );
            entity.WatchedAttributes.RegisterModifiedListener(
                "dragging",
                OnDraggingChangedClient
            );
            entity.WatchedAttributes.RegisterModifiedListener(
                "dragged",
                OnDraggedChangedClient
            );
            entity.WatchedAttributes.RegisterModifiedListener(
                "beingexecuted",
                OnBeingExecutedChangedClient
            );
            // Registering a listener doesn't apply the current value, so restore the already synced state once.
            OnDownedChangedClient();
            if (entity.WatchedAttributes.GetBool("executing", false))
                OnExecutingChangedClient();
            if (entity.WatchedAttributes.GetBool("beingexecuted", false))
                OnBeingExecutedChangedClient();
            if (entity.WatchedAttributes.GetBool("dragging", false))
                OnDraggingChangedClient();
            if (entity.WatchedAttributes.GetBool("dragged", false))
                OnDraggedChangedClient();
            return;
        }

        // Without a health behavior, OnDamaged is never hooked and lethal damage does not down the
        // entity.
        health = entity.GetBehavior<EntityBehaviorHealth>();
        if (health != null)
        {
            health.onDamaged += OnDamaged;
        }

        ResolveBloodDecals();
        // Drags and executions depend on in-memory ids, the seat and callbacks, none of which
        // survive a reload, so their persisted flags are reset.
        ClearDragStateOnSpawn();
        ClearExecuteStateOnSpawn();
        if (IsDowned)
        {
            // Wall-clock start needs a fallback anchor if it is missing from the saved data.
            if (!entity.WatchedAttributes.HasAttribute("downedStartMs"))
            {
                entity.WatchedAttributes.SetLong("downedStartMs", NowMs());
            }
            // Forces the first tick to send the seconds left again.
            lastSyncedSecond = -1;
            // The walkspeed modifier is set as non-persistent, so a reloaded downed entity needs
            // it applied again.
            ApplyDownedEffects();
            // Re-marks "downed" one second after load, so the value is sent again after this
            // initialization.
            entity.World.RegisterCallback(_ =>
            {
                entity.WatchedAttributes.MarkPathDirty("downed");
            }, 1000);
        }
    }

    /// <summary>
    /// Ends an active execution or drag first, so the partner entity is released and its flags are
    /// cleared. Then all hooks from both sides are removed.
    /// </summary>
    public override void OnEntityDespawn(EntityDespawnData despawn)
    {
        // Clear any active execution or drag before the entity disappears.
        if (isExecuting) CleanupExecute();
        if (isDragging) CleanupDrag();
        if (health != null)
        {
            health.onDamaged -= OnDamaged;
        }
        entity.WatchedAttributes.UnregisterListener(OnDownedChangedClient);
        entity.WatchedAttributes.UnregisterListener(OnExecutingChangedClient);
        entity.WatchedAttributes.UnregisterListener(OnDraggingChangedClient);
        entity.WatchedAttributes.UnregisterListener(OnDraggedChangedClient);
        entity.WatchedAttributes.UnregisterListener(OnBeingExecutedChangedClient);
        HookAnimations(false);
    }

    /// <summary>
    /// Does nothing until the local player's entity exists. HUD state is only pushed when this
    /// entity is the local player.
    /// </summary>
    private void OnDownedChangedClient()
    {
        if (entity.Api is not ICoreClientAPI capi || capi.World.Player?.Entity == null) return;

        if (!IsDowned)
        {
            // Down ended - stop both prone animations on every animator
            StopProneAnimations();
        }

        if (capi.World.Player.Entity == entity)
        {
            capi.ModLoader.GetModSystem<DownedModSystem>(true).Hud?.SetDowned(IsDowned);
        }
    }

    private void StopProneAnimations()
    {
        foreach (IAnimationManager animManager in AnimManagers())
        {
            if (animManager?.Animator != null)
            {
                animManager.StopAnimation("prone");
                animManager.StopAnimation("pronecrawl");
            }
        }
    }

    /// <summary>
    /// The health behavior's damage filter: the returned value is the damage actually applied.
    /// Example: health 5, floor 1, incoming 8. Since 5 - 8 &lt;= 0, the entity enters the down
    /// state and the filter returns max(0, 5 - 1) = 4, leaving health at 1. Heals and null sources
    /// pass through unchanged. While already downed, all damage becomes 0, so hits no longer kill.
    /// </summary>
    private float OnDamaged(float damage, DamageSource dmgSource)
    {
        if (health == null || dmgSource == null || dmgSource.Type == EnumDamageType.Heal)
        {
            return damage;
        }

        if (IsDowned)
        {
            return 0;
        }

        if (health.Health - damage <= 0)
        {
            lastDamageSource = dmgSource;
            EnterDowned();

            return Math.Max(0, health.Health - config.DownedFloorHealth);
        }

        return damage;
    }

    /// <inheritdoc />
    public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
    {
        if (entity.World.Side != EnumAppSide.Server) return;
        if (isExecuting && damage > 0
            && damageSource?.Type != EnumDamageType.Heal)
        {
            CancelExecute();
        }
    }

    /// <inheritdoc />
    public override void OnGameTick(float deltaTime)
    {
        if (entity.World.Side != EnumAppSide.Server) return;

        if (isDragging)
        {
            UpdateDrag();
        }

        if (!IsDowned) return;

        UpdateBloodTrail(deltaTime);

        // Wall-clock based: other mods changing the game tick speed must not affect the downed duration.
        float elapsed = DownedElapsedSeconds();
        int secondsLeft = Math.Max(0, (int)Math.Ceiling(config.DurationSeconds - elapsed));
        if (secondsLeft != lastSyncedSecond)
        {
            lastSyncedSecond = secondsLeft;
            SyncSecondsLeft(secondsLeft);
        }

        if (elapsed >= config.DurationSeconds)
        {
            ExitDowned(die: true);
        }
    }

    // Unix wall-clock milliseconds - survives server restarts and changing game tick speed.
    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// A missing or zero start time is treated as "now" and stored, so the elapsed time restarts at
    /// 0 instead of jumping.
    /// </summary>
    private float DownedElapsedSeconds()
    {
        long start = entity.WatchedAttributes.GetLong("downedStartMs", 0L);
        if (start == 0L)
        {
            start = NowMs();
            entity.WatchedAttributes.SetLong("downedStartMs", start);
        }
        return (float)((NowMs() - start) / 1000.0);
    }

    /// <summary>
    /// An explicit attacker from ForceDown takes precedence over the cause entity of the last
    /// damage source in the audit.
    /// </summary>
    private void EnterDowned(Entity attacker = null, string actorLabel = null)
    {
        // A downed player can't keep dragging someone.
        if (isDragging) CleanupDrag();

        IsDowned = true;
        // Clear the death-animation flag (it survives in the saved WatchedAttributes).
        entity.WatchedAttributes.SetBool("downeddied", false);
        entity.WatchedAttributes.MarkPathDirty("downeddied");
        lastBloodPos = null;
        entity.WatchedAttributes.SetLong("downedStartMs", NowMs());
        // Synced immediately, so clients show the full count at once; for example, a duration of
        // 30.5 shows 31.
        lastSyncedSecond = (int)Math.Ceiling(config.DurationSeconds);
        SyncSecondsLeft(lastSyncedSecond);
        // ExitDowned writes 1 back to this attribute.
        entity.WatchedAttributes.SetFloat("regenSpeed", 0);
        ApplyDownedEffects();

        // Killer: explicit caller (ForceDown) wins, otherwise the damage source cause.
        DownedAudit.Downed(
            entity,
            attacker ?? lastDamageSource?.GetCauseEntity(),
            lastDamageSource?.Type,
            actorLabel
        );
    }

    private void SyncSecondsLeft(int secondsLeft)
    {
        entity.WatchedAttributes.SetInt("downedSecondsLeft", secondsLeft);
        entity.WatchedAttributes.MarkPathDirty("downedSecondsLeft");
    }

    /// <summary>
    /// Slows the entity with a "downed" walkspeed layer and interrupts any running hand action,
    /// such as eating or aiming.
    /// </summary>
    private void ApplyDownedEffects()
    {
        entity.Stats.Set("walkspeed", "downed", config.CrawlWalkSpeedMultiplier, false);

        // Abort an in-progress hand action.
        if (entity is EntityAgent agent && agent.Controls.HandUse != EnumHandInteract.None)
        {
            agent.TryStopHandAction(true, EnumItemUseCancelReason.Interrupted);
        }
    }

    /// <summary>Leaves the down state; kills the player if <paramref name="die"/> is set.</summary>
    private void ExitDowned(bool die, Entity reviver = null, string actorLabel = null)
    {
        // Returns early when not downed, so a second call from the timer, a give-up or an
        // execution does nothing.
        if (!IsDowned) return;

        IsDowned = false;
        entity.WatchedAttributes.RemoveAttribute("downedStartMs");
        entity.Stats.Remove("walkspeed", "downed");
        entity.WatchedAttributes.SetFloat("regenSpeed", 1);

        // A downed entity being dragged is unmounted and its dragged flag cleared before the state
        // ends.
        ClearDraggedSelf();

        StopProneAnimations();

        if (die)
        {
            // The synchronized flag makes the client animation hook keep the corpse lying down.
            entity.WatchedAttributes.SetBool("downeddied", true);
            entity.WatchedAttributes.MarkPathDirty("downeddied");
            entity.Die(EnumDespawnReason.Death, lastDamageSource);
        }
        else
        {
            ClearInCombatDebuff();
            DownedAudit.Revived(entity, reviver, actorLabel);
        }
    }

    /// <summary>
    /// Finds a behavior registered under this name and calls its public SetOutOfCombat method by
    /// reflection. If either the behavior or the method is missing, nothing happens.
    /// </summary>
    private void ClearInCombatDebuff()
    {
        EntityBehavior inCombat = entity.GetBehavior("InCombatBehavior");
        inCombat?.GetType().GetMethod("SetOutOfCombat")?.Invoke(inCombat, null);
    }

    /// <summary>External forced down. <paramref name="byEntity"/> is the killer in the chat message.</summary>
    public bool ForceDown(Entity byEntity = null, string actorLabel = null)
    {
        if (entity.World.Side != EnumAppSide.Server || IsDowned) return false;

        if (health != null && health.Health > config.DownedFloorHealth)
        {
            health.Health = config.DownedFloorHealth;
        }

        lastDamageSource = null;
        EnterDowned(byEntity, actorLabel);
        return true;
    }

    /// <summary>Ends the down state with death.</summary>
    public void GiveUp()
    {
        if (entity.World.Side != EnumAppSide.Server || !IsDowned) return;
        ExitDowned(die: true);
    }

    /// <summary>
    /// Revives the player if currently downed server-side.
    /// </summary>
    /// <returns>
    /// True when the server exited the downed state; false if the entity was not downed server-side.
    /// </returns>
    public bool ReviveByHealing(Entity reviver)
    {
        if (entity.World.Side != EnumAppSide.Server || !IsDowned) return false;

        ExitDowned(die: false, reviver: reviver);
        return true;
    }

    /// <summary>External forced revive (admin). <paramref name="byEntity"/> is the reviver in the chat message.</summary>
    public bool ForceRevive(Entity byEntity = null, string actorLabel = null)
    {
        if (entity.World.Side != EnumAppSide.Server || !IsDowned) return false;

        if (health != null)
        {
            health.Health = health.MaxHealth;
        }

        ExitDowned(die: false, reviver: byEntity, actorLabel: actorLabel);
        return true;
    }

    /// <summary>External forced execution. <paramref name="byEntity"/> is the killer in the chat message.</summary>
    public bool ForceExecute(Entity byEntity = null, string actorLabel = null)
    {
        if (entity.World.Side != EnumAppSide.Server || !IsDowned) return false;

        PlayExecutionSlit(byEntity);
        DieFromExecution(byEntity, actorLabel);
        return true;
    }

    /// <inheritdoc />
    public override WorldInteraction[] GetInteractionHelp(
        IClientWorldAccessor world,
        EntitySelection es,
        IClientPlayer player,
        ref EnumHandling handled
    )
    {
        // A dragged player shows no prompt at all.
        if (!IsDowned || entity.WatchedAttributes.GetBool("dragged", false))
        {
            return base.GetInteractionHelp(world, es, player, ref handled) ?? Array.Empty<WorldInteraction>();
        }

        return new[]
        {
            new WorldInteraction
            {
                ActionLangCode = "downed:reviveplayer",
                MouseButton = EnumMouseButton.Right,
                HotKeyCode = "sneak",
                Itemstacks = mod.GetHealingItems(world)
            },
            new WorldInteraction
            {
                ActionLangCode = "downed:executeplayer",
                MouseButton = EnumMouseButton.None,
                HotKeyCodes = new[] { "alt", "executedowned" }
            },
            new WorldInteraction
            {
                ActionLangCode = "downed:dragplayer",
                MouseButton = EnumMouseButton.Right
            }
        };
    }

    // executing on the executor - starts or stops the execute animation on the client.
    private void OnExecutingChangedClient()
    {
        if (entity.Api is not ICoreClientAPI) return;
        bool executing = entity.WatchedAttributes.GetBool("executing", false);

        ApplyExecuteOrientationLock(executing);

        foreach (IAnimationManager animManager in AnimManagers())
        {
            if (animManager?.Animator == null) continue;
            if (executing) animManager.StartAnimation(BuildExecuteAnim());
            else animManager.StopAnimation("execute");
        }
    }

    // beingexecuted on the victim - applies the yaw lock taken at execution start.
    private void OnBeingExecutedChangedClient()
    {
        if (entity.Api is not ICoreClientAPI) return;
        ApplyBeingExecutedOrientationLock(entity.WatchedAttributes.GetBool("beingexecuted", false));
    }

    /// <summary>
    /// AngleConstraint with a range of 0 pins body and head to a single yaw. A missing
    /// "beingexecutedYaw" falls back to the current server body yaw.
    /// </summary>
    private void ApplyBeingExecutedOrientationLock(bool beingExecuted)
    {
        if (entity is not EntityPlayer player) return;

        if (!beingExecuted)
        {
            player.BodyYawLimits = null;
            player.HeadYawLimits = null;
            return;
        }

        float yaw = entity.WatchedAttributes.GetFloat("beingexecutedYaw", player.BodyYawServer);
        player.BodyYawLimits = new AngleConstraint(yaw, 0f);
        player.HeadYawLimits = new AngleConstraint(yaw, 0f);
    }

    /// <summary>
    /// Writes the same yaw limit fields as the being-executed lock, using "executeYaw" from
    /// SnapExecutePosition, with the current yaw as fallback.
    /// </summary>
    private void ApplyExecuteOrientationLock(bool executing)
    {
        if (entity is not EntityPlayer player) return;

        if (!executing)
        {
            player.BodyYawLimits = null;
            player.HeadYawLimits = null;
            return;
        }

        float yaw = entity.WatchedAttributes.GetFloat("executeYaw", player.Pos.Yaw);
        player.BodyYawLimits = new AngleConstraint(yaw, 0f);
        player.HeadYawLimits = new AngleConstraint(yaw, 0f);
    }

    /// <summary>
    /// The hold time is clamped to at least 0.1 s so the division stays finite. Example: 196 frames
    /// and a 2 s hold give a speed of 196 / 30 / 2 ≈ 3.27. EaseOutSpeed 999 makes the animation
    /// stop almost at once.
    /// </summary>
    private AnimationMetaData BuildExecuteAnim()
    {
        // Speed derived from the animation's frame count so it lasts exactly ExecuteHoldSeconds.
        float holdSeconds = Math.Max(0.1f, config.ExecuteHoldSeconds);
        return new AnimationMetaData
        {
            Animation = "execute",
            Code = "execute",
            BlendMode = EnumAnimationBlendMode.Add,
            EaseInSpeed = 3,
            EaseOutSpeed = 999,
            AnimationSpeed = ExecuteFrameCount() / 30f / holdSeconds,
            ClientSide = true
        }.Init();
    }

    /// <summary>
    /// Uses the first running "execute" animation found on any manager. Otherwise it returns the
    /// fallback constant.
    /// </summary>
    private float ExecuteFrameCount()
    {
        foreach (IAnimationManager animManager in AnimManagers())
        {
            var animations = animManager?.Animator?.Animations;
            if (animations == null) continue;
            foreach (RunningAnimation running in animations)
            {
                if (running.Animation?.Code == "execute") return running.Animation.QuantityFrames;
            }
        }
        return ExecuteAnimFrames;
    }

    /// <summary>Server-side: validates and starts an execution of a downed target.</summary>
    public void BeginExecute(Entity target)
    {
        if (entity.World.Side != EnumAppSide.Server || isExecuting || IsDowned) return;
        if (target == null || target == entity || !HoldingExecuteWeapon()) return;

        EntityBehaviorDowned behavior = target.GetBehavior<EntityBehaviorDowned>();
        if (behavior == null || !behavior.IsDowned) return;

        if (entity.Pos.DistanceTo(target.Pos.XYZ) > config.ExecuteRange) return;

        isExecuting = true;
        executeCommitted = false;
        executeTargetEntityId = target.EntityId;
        float yaw = SnapExecutePosition(target);
        entity.WatchedAttributes.SetFloat("executeYaw", yaw);
        SetExecutingAttr(true);
        Immobilize(entity, true);
        Immobilize(target, true);
        // Read after the snap, which moves only the executor, so this is the victim's own body yaw
        // to lock its view.
        float bodyYaw = target is EntityAgent targetAgent ? targetAgent.BodyYawServer : target.Pos.Yaw;
        SetBeingExecutedAttr(target, true, bodyYaw);

        int holdMs = Math.Max(1, (int)(config.ExecuteHoldSeconds * 1000f));
        int commitMs = Math.Max(0, (int)(config.ExecuteHoldSeconds * 0.7f * 1000f));
        executeCommitListenerId = entity.World.RegisterCallback(_ => CommitExecute(), commitMs);
        executeListenerId = entity.World.RegisterCallback(_ => CompleteExecute(), holdMs);
    }

    // Teleports the executor next to the point behind the victim's back and turns them to face that point.
    private float SnapExecutePosition(Entity target)
    {
        float bodyYaw = target is EntityAgent targetAgent ? targetAgent.BodyYawServer : target.Pos.Yaw;

        double offsetX = target.Pos.X + Math.Sin(bodyYaw) * ExecuteChestOffset;
        double offsetZ = target.Pos.Z + Math.Cos(bodyYaw) * ExecuteChestOffset;

        double toTargetX = offsetX - entity.Pos.X;
        double toTargetZ = offsetZ - entity.Pos.Z;
        double length = Math.Sqrt(toTargetX * toTargetX + toTargetZ * toTargetZ);
        // An executor already on the point has no direction; +Z is used instead, giving a facing
        // yaw of 0.
        if (length < 0.01)
        {
            toTargetX = 0;
            toTargetZ = 1;
            length = 1;
        }

        double dirX = toTargetX / length;
        double dirZ = toTargetZ / length;
        entity.TeleportToDouble(offsetX - dirX * ExecuteStandDistance, target.Pos.Y, offsetZ - dirZ * ExecuteStandDistance, null);

        float facingYaw = (float)Math.Atan2(toTargetX, toTargetZ);
        entity.Pos.Yaw = facingYaw;
        return facingYaw;
    }

    /// <summary>Ends the execution without the killing strike (interrupted).</summary>
    public void CancelExecute()
    {
        if (entity.World.Side != EnumAppSide.Server || !isExecuting || executeCommitted) return;
        CleanupExecute();
    }

    /// <summary>
    /// Fires at 70% of the hold time. The target is checked again, because it may have been
    /// revived, unloaded or moved out of range; any failure cancels the whole execution. On success
    /// only the slit plays; the kill waits for CompleteExecute.
    /// </summary>
    private void CommitExecute()
    {
        // The callback has already fired, so clearing its id keeps CleanupExecute from
        // unregistering it.
        executeCommitListenerId = 0;
        if (!isExecuting) return;

        Entity targetEntity = entity.World.GetEntityById(executeTargetEntityId);
        var behavior = targetEntity?.GetBehavior<EntityBehaviorDowned>();
        if (targetEntity == null || behavior == null || !behavior.IsDowned || entity.Pos.DistanceTo(targetEntity.Pos.XYZ) > config.ExecuteRange)
        {
            CleanupExecute();
            return;
        }

        executeCommitted = true;
        behavior.PlayExecutionSlit(entity);
    }

    /// <summary>
    /// Fires at the end of the hold time. The committed flag is read before CleanupExecute resets
    /// it. The target dies only if the execution was committed and the target is still downed.
    /// </summary>
    private void CompleteExecute()
    {
        executeListenerId = 0;
        if (!isExecuting) return;

        EntityBehaviorDowned targetState = entity.World.GetEntityById(executeTargetEntityId)?.GetBehavior<EntityBehaviorDowned>();
        bool committed = executeCommitted;
        CleanupExecute();
        if (committed && targetState != null && targetState.IsDowned) targetState.DieFromExecution(entity);
    }

    /// <summary>
    /// Releases everything BeginExecute set up. If the target is no longer loaded, its flags stay
    /// set until ClearExecuteStateOnSpawn runs on its next load.
    /// </summary>
    private void CleanupExecute()
    {
        if (executeCommitListenerId != 0)
        {
            entity.World.UnregisterCallback(executeCommitListenerId);
            executeCommitListenerId = 0;
        }
        if (executeListenerId != 0)
        {
            entity.World.UnregisterCallback(executeListenerId);
            executeListenerId = 0;
        }

        isExecuting = false;
        executeCommitted = false;
        SetExecutingAttr(false);
        Immobilize(entity, false);

        Entity target = entity.World.GetEntityById(executeTargetEntityId);
        if (target != null)
        {
            Immobilize(target, false);
            SetBeingExecutedAttr(target, false, 0);
        }

        executeTargetEntityId = 0;
    }

    private static readonly AssetLocation ExecuteSplatterSound = new("downed:sounds/splatter2");

    /// <summary>
    /// Block code paths without a domain: ResolveBloodDecals prefixes them with "game:", and
    /// IsBloodDecal compares against them directly.
    /// </summary>
    public static readonly string[] BloodDecalCodes = new[] { "scribbles-black-1-1-6", "scribbles-black-1-2-6" };

    /// <summary>
    /// Runs on the victim. It spawns the blood burst and plays the splatter sound within 16 blocks.
    /// It then stores a piercing damage source naming the executor, which ExitDowned passes to Die.
    /// </summary>
    private void PlayExecutionSlit(Entity byEntity)
    {
        if (entity.World.Side != EnumAppSide.Server || !IsDowned) return;

        SpawnExecutionBloodExplosion();
        entity.World.PlaySoundAt(ExecuteSplatterSound, entity, null, false, 16f, 1f);

        lastDamageSource = new DamageSource { Source = EnumDamageSource.Internal, SourceEntity = byEntity, CauseEntity = byEntity, Type = EnumDamageType.PiercingAttack };
    }

    /// <summary>
    /// The audit is written before ExitDowned, so the execution message comes before the death.
    /// </summary>
    private void DieFromExecution(Entity executor, string actorLabel = null)
    {
        if (entity.World.Side != EnumAppSide.Server || !IsDowned) return;
        DownedAudit.Executed(entity, executor, actorLabel);
        ExitDowned(true);
    }

    private void SetExecutingAttr(bool value)
    {
        entity.WatchedAttributes.SetBool("executing", value);
        entity.WatchedAttributes.MarkPathDirty("executing");
    }

    /// <summary>
    /// The yaw is only written when the lock turns on; turning it off leaves the old yaw in place.
    /// </summary>
    private static void SetBeingExecutedAttr(Entity target, bool value, float yaw)
    {
        if (value)
        {
            target.WatchedAttributes.SetFloat("beingexecutedYaw", yaw);
            target.WatchedAttributes.MarkPathDirty("beingexecutedYaw");
        }
        target.WatchedAttributes.SetBool("beingexecuted", value);
        target.WatchedAttributes.MarkPathDirty("beingexecuted");
    }

    /// <summary>Server-side: mounts the downed target on this entity's drag seat and starts dragging.</summary>
    public void BeginDrag(Entity target)
    {
        if (entity.World.Side != EnumAppSide.Server || isDragging || IsDowned) return;
        // The dragger's right hand has to be empty.
        if (entity is EntityAgent dragger && dragger.RightHandItemSlot?.Empty == false) return;
        if (target == null || target == entity || target.WatchedAttributes.GetBool("dragged", false)) return;

        var behavior = target.GetBehavior<EntityBehaviorDowned>();
        if (behavior == null || !behavior.IsDowned) return;

        if (!(target is EntityAgent targetAgent) || entity.Pos.DistanceTo(target.Pos.XYZ) > config.DragRange) return;

        isDragging = true;
        dragTargetEntityId = target.EntityId;
        SetDraggingAttr(true, target.EntityId);

        IMountableSeat seat = EnsureSeat();
        if (!targetAgent.TryMount(seat)) {
            CleanupDrag();
            return;
        }
        // The slowdown is only applied once the mount succeeds, so a failed drag never leaves it
        // behind.
        entity.Stats.Set("walkspeed", "dragging", config.DragWalkSpeedMultiplier, false);
    }

    // The drag holds while the dragger is up, the dragged one is downed and on the seat, and both are close together.
    private void UpdateDrag()
    {
        Entity target = entity.World.GetEntityById(dragTargetEntityId);
        EntityBehaviorDowned behavior = target?.GetBehavior<EntityBehaviorDowned>();
        bool valid =
            !IsDowned
            && behavior != null
            && behavior.IsDowned
            && dragSeat != null
            && target is EntityAgent targetAgent
            && targetAgent.MountedOn == dragSeat
            && entity.Pos.DistanceTo(target.Pos.XYZ) <= config.DragMaxDistance;
        if (!valid) CleanupDrag();
    }

    /// <summary>Stops a drag initiated by the dragger (unmounts the dragged, clears state).</summary>
    public void StopDrag()
    {
        if (entity.World.Side != EnumAppSide.Server || !isDragging) return;
        CleanupDrag();
    }

    // Clears any drag state persisted in WatchedAttributes.
    private void ClearDragStateOnSpawn()
    {
        isDragging = false;
        dragTargetEntityId = 0;
        OnSeatUnmounted();

        if (entity is EntityAgent agent && agent.MountedOn != null)
        {
            agent.TryUnmount();
        }
        if (entity.WatchedAttributes.HasAttribute("mountedOn"))
        {
            entity.WatchedAttributes.RemoveAttribute("mountedOn");
            entity.WatchedAttributes.MarkPathDirty("mountedOn");
        }

        if (entity.WatchedAttributes.GetBool("dragging", false)
            || entity.WatchedAttributes.GetLong("dragTargetId", 0L) != 0)
        {
            SetDraggingAttr(false, 0L);
        }
        if (entity.WatchedAttributes.GetBool("dragged", false)
            || entity.WatchedAttributes.GetLong("draggerId", 0L) != 0)
        {
            SetDraggedAttr(entity, false, 0L);
        }
    }

    // Clears any execution state persisted in WatchedAttributes.
    private void ClearExecuteStateOnSpawn()
    {
        isExecuting = false;
        executeCommitted = false;
        executeTargetEntityId = 0;

        Immobilize(entity, false);
        if (entity.WatchedAttributes.GetBool("executing", false))
        {
            SetExecutingAttr(false);
        }
        if (entity.WatchedAttributes.GetBool("beingexecuted", false))
        {
            SetBeingExecutedAttr(entity, false, 0);
        }
    }

    /// <summary>
    /// Flags are cleared first, while the seat is dropped last, because the MountedOn == dragSeat
    /// check needs the seat to still exist.
    /// </summary>
    private void CleanupDrag()
    {
        isDragging = false;
        SetDraggingAttr(false, 0);
        entity.Stats.Remove("walkspeed", "dragging");

        Entity target = entity.World.GetEntityById(dragTargetEntityId);
        // Unmounting the dragged one clears its state through the seat; without the seat the attribute is reset directly.
        if (
            target is EntityAgent targetAgent
            && dragSeat != null
            && targetAgent.MountedOn == dragSeat
        )
        {
            targetAgent.TryUnmount();
        }
        else if (target != null)
        {
            SetDraggedAttr(target, false, 0L);
        }

        OnSeatUnmounted();
        dragTargetEntityId = 0;
    }

    /// <summary>
    /// Called when the down state ends. It leaves any DragSeat, then clears its own dragged flag
    /// only if it is still set.
    /// </summary>
    private void ClearDraggedSelf()
    {
        if (entity is EntityAgent self && self.MountedOn is DragSeat)
        {
            self.TryUnmount();
        }

        if (!entity.WatchedAttributes.GetBool("dragged", false)) return;

        SetDraggedAttr(entity, false, 0L);
    }

    private void SetDraggingAttr(bool value, long targetEntityId)
    {
        entity.WatchedAttributes.SetBool("dragging", value);
        entity.WatchedAttributes.SetLong("dragTargetId", targetEntityId);
        entity.WatchedAttributes.MarkPathDirty("dragging");
        entity.WatchedAttributes.MarkPathDirty("dragTargetId");
    }

    private static void SetDraggedAttr(Entity target, bool dragged, long draggerId)
    {
        target.WatchedAttributes.SetBool("dragged", dragged);
        target.WatchedAttributes.SetLong("draggerId", draggerId);
        target.WatchedAttributes.MarkPathDirty("dragged");
        target.WatchedAttributes.MarkPathDirty("draggerId");
    }

    // When dragging ends, stops the dragger's dragging animations on the client.
    private void OnDraggingChangedClient()
    {
        if (entity.Api is not ICoreClientAPI || entity.WatchedAttributes.GetBool("dragging", false)) return;

        foreach (IAnimationManager animManager in AnimManagers())
        {
            if (animManager?.Animator != null)
            {
                animManager.StopAnimation("dragging");
                animManager.StopAnimation("draggingidle");
            }
        }
    }

    // Swaps the dragged entity between the prone animations and the dragged animation on the client.
    private void OnDraggedChangedClient()
    {
        if (entity.Api is not ICoreClientAPI) return;
        bool dragged = entity.WatchedAttributes.GetBool("dragged", false);

        foreach (IAnimationManager animManager in AnimManagers())
        {
            if (animManager?.Animator == null) continue;
            if (dragged)
            {
                animManager.StopAnimation("prone");
                animManager.StopAnimation("pronecrawl");
                animManager.StartAnimation(BuildDraggedAnim());
            }
            else
            {
                animManager.StopAnimation("dragged");
            }
        }
    }

    /// <summary>
    /// Average blend, unlike the additive execute animation.
    /// </summary>
    private static AnimationMetaData BuildDraggedAnim()
    {
        return new AnimationMetaData
        {
            Animation = "dragged",
            Code = "dragged",
            BlendMode = EnumAnimationBlendMode.Average,
            EaseInSpeed = 3,
            EaseOutSpeed = 3,
            AnimationSpeed = 1,
            ClientSide = true
        }.Init();
    }

    /// <summary>
    /// Passes a null itemstack when the entity is not an agent or has nothing in its right hand;
    /// the mod system decides.
    /// </summary>
    private bool HoldingExecuteWeapon()
    {
        return mod.IsExecuteWeapon((entity as EntityAgent)?.RightHandItemSlot?.Itemstack);
    }

    // ---- Blood trail and execution blood ----
    private void ResolveBloodDecals()
    {
        if (!config.BloodTrailDecals && !config.ExecuteBloodExplosion) return;

        var decals = new Block[BloodDecalCodes.Length];
        for (int i = 0; i < BloodDecalCodes.Length; i++)
        {
            var block = entity.World.GetBlock(new AssetLocation("game:" + BloodDecalCodes[i]));
            if (block == null) return;
            decals[i] = block;
        }

        bloodDecals = decals;
    }

    /// <summary>
    /// Particles use a time accumulator that resets to 0 rather than subtracting, so any remainder
    /// is dropped. With 0.15 s ticks, the second tick reaches 0.3 and spawns.
    /// </summary>
    private void UpdateBloodTrail(float dt)
    {
        if (config.BloodTrailParticles)
        {
            bloodParticleAccum += dt;
            if (bloodParticleAccum >= BloodParticleInterval)
            {
                bloodParticleAccum = 0;
                SpawnBloodParticles();
            }
        }

        if (!config.BloodTrailDecals) return;

        // A new decal only after moving at least BloodTrailDistance.
        EntityPos pos = entity.Pos;
        // Squared distances avoid a square root. Example: with BloodTrailDistance 1, moving (0.6,
        // 0, 0.6) gives 0.72 < 1, so nothing is painted.
        if (lastBloodPos != null)
        {
            double dx = pos.X - lastBloodPos.X, dy = pos.Y - lastBloodPos.Y, dz = pos.Z - lastBloodPos.Z;
            double moved = config.BloodTrailDistance;
            if (dx * dx + dy * dy + dz * dz < moved * moved) return;
            lastBloodPos.Set(pos.X, pos.Y, pos.Z);
        }
        else
        {
            lastBloodPos = new Vec3d(pos.X, pos.Y, pos.Z);
        }

        PaintBloodDecal();
    }

    /// <summary>
    /// Spawns 4 to 8 red cubes around a point jittered by up to half the spread on X and Z. Each
    /// lives 50% to 100% of BloodTrailParticleSeconds.
    /// </summary>
    private void SpawnBloodParticles()
    {
        EntityPos pos = entity.Pos;
        double spread = config.BloodTrailSpread;
        double px = pos.X + (entity.World.Rand.NextDouble() - 0.5) * spread;
        double pz = pos.Z + (entity.World.Rand.NextDouble() - 0.5) * spread;

        float lifeSeconds = config.BloodTrailParticleSeconds
                            * (0.5f + (float)entity.World.Rand.NextDouble() * 0.5f);

        SimpleParticleProperties particles = new SimpleParticleProperties(
            4, 8,
            ColorUtil.ToRgba(255, 150, 8, 8),
            new Vec3d(px - 0.15, pos.Y + 0.02, pz - 0.15),
            new Vec3d(px + 0.15, pos.Y + 0.14, pz + 0.15),
            new Vec3f(-0.2f, 0.05f, -0.2f),
            new Vec3f(0.2f, 0.3f, 0.2f),
            lifeSeconds,
            0.6f,
            0.4f,
            0.9f,
            EnumParticleModel.Cube
        );

        entity.World.SpawnParticles(particles);
    }

    /// <summary>
    /// Paints on the block below the feet at a jittered column. The position within the face is the
    /// hit fraction in sixteenths. Example: hitX 10.53 over block 10 gives 8.48, truncated to
    /// sub-position 8.
    /// </summary>
    private void PaintBloodDecal()
    {
        if (bloodDecals == null) return;

        IBlockAccessor blockAccessor = entity.World.BlockAccessor;
        double spread = config.BloodTrailSpread;
        double hitX = entity.Pos.X + (entity.World.Rand.NextDouble() - 0.5) * spread;
        double hitZ = entity.Pos.Z + (entity.World.Rand.NextDouble() - 0.5) * spread;
        // Coordinates are cast to int, which truncates toward zero.
        var floorPos = new BlockPos((int)hitX, (int)entity.Pos.Y - 1, (int)hitZ, entity.Pos.Dimension);

        Block floor = blockAccessor.GetBlock(floorPos);
        if (!CanPaintDecalOn(blockAccessor, floor, floorPos, BlockFacing.UP)) return;

        Block decal = bloodDecals[entity.World.Rand.Next(bloodDecals.Length)];

        int subX = GameMath.Clamp((int)((hitX - floorPos.X) * 16d), 0, 15);
        int subZ = GameMath.Clamp((int)((hitZ - floorPos.Z) * 16d), 0, 15);
        var decorBits = new DecorBits(BlockFacing.UP, subX, 0, subZ)
        {
            Rotation = entity.World.Rand.Next(4)
        };
        blockAccessor.SetDecor(decal, floorPos, (int)decorBits);
        // Only tracked when cleanup is enabled, with the day possibly pushed forward for
        // long-lasting decals.
        if (config.BloodDecalCleanupIngameDays > 0) BloodDecalTracker.Record(blockAccessor, floorPos, DecalRecordDay());
    }

    /// <summary>
    /// A chance of 0 or less never rolls true.
    /// </summary>
    private bool RollLongLasting()
    {
        float chance = config.LongLastingBloodDecalChance;
        return chance > 0 && entity.World.Rand.NextDouble() < chance;
    }

    /// <summary>Day recorded for a decal; long-lasting ones (random subset) get the cleanup period added.</summary>
    private double DecalRecordDay()
    {
        double day = entity.World.Calendar.TotalDays;
        if (RollLongLasting()) day += config.BloodDecalCleanupIngameDays;
        return day;
    }

    /// <summary>
    /// The burst is centered 0.7 blocks above the victim's feet.
    /// </summary>
    private void SpawnExecutionBloodExplosion()
    {
        if (entity.World.Side != EnumAppSide.Server || !config.ExecuteBloodExplosion) return;

        Vec3d center = entity.Pos.XYZ;
        center.Y += 0.7;
        SpawnExecutionBloodParticles(center);
        PaintExecutionBloodDecals(center);
    }

    /// <summary>
    /// Spawns exactly the configured count. Horizontal speed is between -4 and 4 and vertical speed
    /// between -1 and 6, so most blood flies up and out.
    /// </summary>
    private void SpawnExecutionBloodParticles(Vec3d center)
    {
        int amount = Math.Max(0, config.ExecuteBloodParticleCount);
        if (amount == 0) return;

        var particles = new SimpleParticleProperties(
            amount,
            amount,
            ColorUtil.ToRgba(255, 150, 8, 8),
            center.AddCopy(-0.1, -0.1, -0.1),
            center.AddCopy(0.1, 0.1, 0.1),
            new Vec3f(-4, -1, -4),
            new Vec3f(4, 6, 4),
            config.BloodTrailParticleSeconds,
            1f,
            0.3f,
            1f,
            EnumParticleModel.Cube
        );

        entity.World.SpawnParticles(particles);
    }

    /// <summary>
    /// Casts ExecuteBloodRayCount rays, at least 1, from the center out to ExecuteBloodRange. A
    /// decal is painted on each paintable face hit. Tracked positions are collected and recorded in
    /// two batches after the loop.
    /// </summary>
    private void PaintExecutionBloodDecals(Vec3d center)
    {
        if (bloodDecals == null) return;

        IWorldAccessor world = entity.World;
        IBlockAccessor blockAccessor = world.BlockAccessor;

        float range = config.ExecuteBloodRange;
        int shots = Math.Max(1, config.ExecuteBloodRayCount);

        // Rays spread evenly over a sphere (golden angle spiral).
        double goldenAngle = Math.PI * (3 - Math.Sqrt(5));

        bool track = config.BloodDecalCleanupIngameDays > 0;
        var normalDecals = track ? new List<BlockPos>() : null;
        var longLastingDecals = track ? new List<BlockPos>() : null;

        // Each decor slot is painted at most once.
        var seen = new HashSet<long>();

        BlockSelection result = null;
        EntitySelection entitySelection = null;

        for (int i = 0; i < shots; i++)
        {
            // The y values step evenly from near 1 down to near -1. Example: 4 rays give 0.75,
            // 0.25, -0.25 and -0.75. The radius keeps each point on the unit sphere.
            double y = 1 - (i + 0.5) / shots * 2;
            double radius = Math.Sqrt(Math.Max(0, 1 - y * y));
            double theta = goldenAngle * i;

            Vec3d target = center.AddCopy(Math.Cos(theta) * radius * range, y * range, Math.Sin(theta) * radius * range);
            world.RayTraceForSelection(center, target, ref result, ref entitySelection);
            if (result?.Position == null || result.Face == null) continue;

            Block hit = blockAccessor.GetBlock(result.Position);
            if (!CanPaintDecalOn(blockAccessor, hit, result.Position, result.Face)) continue;

            int decorIndex = result.ToDecorIndex();
            // The position is mixed with three large multipliers and XOR, then shifted by ×4096
            // and added to the decor index, so face slots within one block get separate keys.
            long key = result.Position.X * 73856093L ^ result.Position.Y * 19349663L ^ result.Position.Z * 83492791L;
            key = key * 4096L + decorIndex;
            if (!seen.Add(key)) continue;

            Block decal = bloodDecals[world.Rand.Next(bloodDecals.Length)];
            var decorBits = new DecorBits(decorIndex)
            {
                Rotation = world.Rand.Next(4)
            };
            blockAccessor.SetDecor(decal, result.Position, (int)decorBits);

            // The position is copied because the selection object is reused by the next ray cast.
            if (track)
            {
                (RollLongLasting() ? longLastingDecals : normalDecals).Add(result.Position.Copy());
            }
        }

        if (track)
        {
            double day = world.Calendar.TotalDays;
            BloodDecalTracker.RecordMany(blockAccessor, normalDecals, day);
            // Long-lasting decals are recorded one cleanup period later than normal ones.
            BloodDecalTracker.RecordMany(blockAccessor, longLastingDecals, day + config.BloodDecalCleanupIngameDays);
        }
    }

    // A decal may go on a solid face or on a chiseled block that is filled enough.
    private static bool CanPaintDecalOn(IBlockAccessor blockAccessor, Block block, BlockPos pos, BlockFacing face)
    {
        if (block.SideIsSolid(blockAccessor, pos, face.Index)) return true;

        return blockAccessor.GetBlockEntity(pos) is BlockEntityMicroBlock micro && micro.VolumeRel >= 0.4f;
    }

    /// <summary>
    /// Adds or removes a walkspeed layer named "executing" with a value of -10; the executor and
    /// the victim share the layer code.
    /// </summary>
    private static void Immobilize(Entity target, bool on)
    {
        if (on)
        {
            target.Stats.Set("walkspeed", "executing", -10, false);
            return;
        }

        target.Stats.Remove("walkspeed", "executing");
    }

    /// <summary>
    /// The behavior's registration name.
    /// </summary>
    public override string PropertyName()
    {
        return "playerdowned";
    }
}
