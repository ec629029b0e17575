/*
 * Runs the client side of a downed state. A 20 ms tick polls three hold-to-complete actions, each
 * with its own timer and progress bar: giving up while downed, executing a downed player with a
 * weapon, and grabbing a downed player to drag them. Packets on the "downed" channel tell the
 * server when these holds start, complete or stop, and a 100 ms tick copies the synced seconds
 * left into the HUD. SetDowned flips the local flag that gates most of this, and when the config
 * hides the map it swaps the map and debug hotkey handlers and closes those dialogs, restoring
 * both afterwards. Input and chat hooks refuse blocked actions and blacklisted commands while the
 * matching state holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Config;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;

namespace Downed;

public class DownedHudController
{
    private readonly ICoreClientAPI capi;
    private readonly DownedModSystem mod;
    private readonly DownedHud hud;
    /// <summary>
    /// Reads mod.Config on every access, so a replaced config object is used from the next read on.
    /// </summary>
    private DownedConfig config => mod.Config;
    /// <summary>
    /// Local flag set only through SetDowned; it gates give-up, execution and chat blocking. The
    /// drag tick reads the synced "downed" attribute instead.
    /// </summary>
    private bool downed;

    private IProgressBar giveUpBar;
    private float giveUpHeldSeconds;
    /// <summary>
    /// Stays true after GiveUpPacket is sent until the key is released or downed ends, so one
    /// continuous hold sends the packet at most once.
    /// </summary>
    private bool giveUpSent;

    private bool executing;
    /// <summary>
    /// Set once the server's synced "executing" flag has been seen; only after that can the flag's
    /// absence count as a server cancel.
    /// </summary>
    private bool executeConfirmed;
    /// <summary>
    /// Set once the hold passes the commit point, after which key, weapon, target and server checks
    /// are all skipped.
    /// </summary>
    private bool executeLocked;
    private long executeTargetId;
    private float executeHeldSeconds;
    private IProgressBar executeBar;

    private static readonly string[] BlockedHotkeys =
        { "coordinateshud", "worldmaphud", "worldmapdialog", "minimaphud", "debugscreenandgraph" };
    private readonly Dictionary<string, ActionConsumable<KeyCombination>> savedHandlers = new();
    private readonly List<GuiDialog> closedMapElements = new();
    /// <summary>
    /// Starts far in the past so the first NotifyBlocked call clears its 1000 ms throttle at once.
    /// </summary>
    private long lastBlockedErrorMs = -10000;

    /// <summary>
    /// Refused at the input while downed or executing.
    /// </summary>
    private static readonly EnumEntityAction[] BlockedActions =
        { EnumEntityAction.Jump, EnumEntityAction.Sprint, EnumEntityAction.Sneak,
          EnumEntityAction.FloorSit, EnumEntityAction.LeftMouseDown, EnumEntityAction.RightMouseDown,
          EnumEntityAction.InWorldLeftMouseDown, EnumEntityAction.InWorldRightMouseDown };

    /// <summary>
    /// Cleared on the controls every fast tick while dragging. Unlike the input-side list it leaves
    /// the right mouse actions alone; the drag is kept alive by the raw right-button state that
    /// OnDragTick reads.
    /// </summary>
    private static readonly EnumEntityAction[] DraggerMovementActions =
        { EnumEntityAction.Jump, EnumEntityAction.Sneak, EnumEntityAction.Sprint,
          EnumEntityAction.FloorSit, EnumEntityAction.Glide };

    // Refused at the input while dragging, on top of the controls cleared every tick.
    private static readonly EnumEntityAction[] DraggerBlockedActions =
        { EnumEntityAction.Jump, EnumEntityAction.Sneak, EnumEntityAction.Sprint,
          EnumEntityAction.FloorSit, EnumEntityAction.Glide, EnumEntityAction.RightMouseDown,
          EnumEntityAction.InWorldRightMouseDown };

    public DownedHudController(ICoreClientAPI capi)
    {
        this.capi = capi;
        this.mod = capi.ModLoader.GetModSystem<DownedModSystem>();
        // Defaults are Ctrl+Shift+G for giving up and Shift+E for executing; IsHotkeyHeld reads
        // the current mapping, so rebinding either key still works.
        capi.Input.RegisterHotKey("giveup", Lang.Get("downed:giveup-hotkey"), GlKeys.G,
            HotkeyType.CharacterControls, shiftPressed: true, ctrlPressed: true);
        capi.Input.RegisterHotKey("executedowned", Lang.Get("downed:execute-hotkey"), GlKeys.E,
            HotkeyType.CharacterControls, shiftPressed: true);
        // The key press itself is only consumed; the hold is polled in the fast tick.
        capi.Input.SetHotKeyHandler("executedowned", _ => true);
        hud = new DownedHud(capi);
        // Registered under "downed", the same name SetDowned passes to TriggerEffect.
        capi.Render.PerceptionEffects.RegisterPerceptionEffect(
            new DownedPerceptionEffect(capi), "downed");

        capi.Input.InWorldAction += OnInWorldAction;
        capi.Event.OnSendChatMessage += OnSendChatMessage;
        // The HUD countdown only needs the slower 100 ms rate, while holds accumulate dt at 20 ms
        // for smooth bars.
        capi.Event.RegisterGameTickListener(OnTimerTick, 100);
        capi.Event.RegisterGameTickListener(OnFastTick, 20);
    }

    private void OnFastTick(float dt)
    {
        // The three holds run independently each tick; each resets itself when its own conditions
        // fail.
        OnGiveUpTick(dt);
        OnExecuteTick(dt);
        OnDragTick(dt);
    }

    // Progress runs while the execute hotkey is held with a suitable weapon on a
    // downed player in range.
    private void OnExecuteTick(float dt)
    {
        // Past the commit point the hold runs to its end even if the key is released.
        if (executing && (executeLocked || executeHeldSeconds >= ExecuteCommitSeconds()))
        {
            // With ExecuteHoldSeconds at 5 the commit point is 3.5 s; from then on every tick
            // comes here until 5 s is reached.
            executeLocked = true;
            AdvanceLockedExecute(dt);
            return;
        }

        // A downed player cannot execute anyone.
        if (downed || !IsHotkeyHeld("executedowned") || !HoldingExecuteWeapon())
        {
            CancelExecute();
            return;
        }

        // The first tick takes whatever is under the crosshair; later ticks look the stored id up,
        // so turning away does not cancel while the target stays valid and in range.
        var target = executing ? GetOngoingTarget() : GetExecuteTarget();
        if (target == null)
        {
            CancelExecute();
            return;
        }

        if (!executing)
        {
            executing = true;
            executeConfirmed = false;
            executeLocked = false;
            executeTargetId = target.EntityId;
            // Sent once per hold, when the client first commits to a target.
            capi.Network.GetChannel("downed").SendPacket(new ExecuteStartPacket { TargetEntityId = target.EntityId });
        }
        else if (ServerCancelledExecute())
        {
            CancelExecute();
            return;
        }

        // Runs every held tick so the server-chosen yaw keeps overriding mouse look.
        LockExecutionerOrientation();
        executeHeldSeconds += dt;
        UpdateExecuteBar();
    }

    // Keeps the executioner facing the yaw stored in its synced attributes and
    // breaks any floor sit or sneak.
    private void LockExecutionerOrientation()
    {
        var player = capi.World.Player?.Entity;
        if (player == null) return;

        if (player.Controls.FloorSitting) player.Controls.FloorSitting = false;
        if (player.Controls.Sneak) player.Controls.Sneak = false;

        // Falls back to the current body yaw until the attribute is synced; a constraint with zero
        // range pins both body and head to that yaw.
        float yaw = player.WatchedAttributes.GetFloat("executeYaw", player.BodyYaw);
        player.BodyYaw = yaw;
        player.BodyYawLimits = new AngleConstraint(yaw, 0);
        player.HeadYawLimits = new AngleConstraint(yaw, 0);
    }

    private void AdvanceLockedExecute(float dt)
    {
        LockExecutionerOrientation();
        executeHeldSeconds += dt;
        UpdateExecuteBar();
        // Reaching the full hold only resets local state.
        if (executeHeldSeconds >= config.ExecuteHoldSeconds) FinishExecute();
    }

    private void UpdateExecuteBar()
    {
        // Created lazily on the first progress update and released through RemoveExecuteBar.
        // Progress is clamped because the last 20 ms tick can overshoot the hold time.
        executeBar ??= capi.ModLoader.GetModSystem<ModSystemProgressBar>().AddProgressbar();
        executeBar.Progress = Math.Min(executeHeldSeconds / config.ExecuteHoldSeconds, 1f);
    }

    // Past this share of the hold, releasing the key no longer cancels the execution.
    private float ExecuteCommitSeconds() => config.ExecuteHoldSeconds * 0.7f;

    /// <summary>
    /// Unlike CancelExecute, this sends no packet; it clears every execute field and releases the
    /// yaw limits.
    /// </summary>
    private void FinishExecute()
    {
        executing = false;
        executeLocked = false;
        executeTargetId = 0;
        executeHeldSeconds = 0f;
        executeConfirmed = false;
        RemoveExecuteBar();
        var player = capi.World.Player?.Entity;
        // The chained assignment clears both limits in one statement.
        if (player != null) player.BodyYawLimits = player.HeadYawLimits = null;
    }

    private EntityPlayer GetExecuteTarget()
    {
        // Selections that are not players yield null.
        var target = capi.World.Player?.CurrentEntitySelection?.Entity as EntityPlayer;
        return target != null && IsValidExecuteTarget(target) ? target : null;
    }

    // Re-validated every held tick: the target must still be downed and within reach.
    private EntityPlayer GetOngoingTarget()
        => capi.World.GetEntityById(executeTargetId) is EntityPlayer target && IsValidExecuteTarget(target)
            ? target
            : null;

    private bool IsValidExecuteTarget(EntityPlayer target)
    {
        var downed = target.GetBehavior<EntityBehaviorDowned>();
        // Entities without the behavior never qualify.
        if (downed == null || !downed.IsDowned) return false;
        var player = capi.World.Player?.Entity;
        // Distance is measured between entity positions against ExecuteRange, checked again on
        // every held tick.
        return player != null
               && target.Pos.DistanceTo(player.Pos.XYZ) <= config.ExecuteRange;
    }

    private bool HoldingExecuteWeapon() =>
        mod.IsExecuteWeapon(capi.World.Player?.Entity?.RightHandItemSlot?.Itemstack);

    /// <summary>
    /// Safe to call on every idle tick: the stop packet and yaw release happen only while
    /// executing, while the counters and bar are always reset.
    /// </summary>
    private void CancelExecute()
    {
        if (executing)
        {
            capi.Network.GetChannel("downed").SendPacket(new ExecuteStopPacket());
            executing = false;
            var player = capi.World.Player?.Entity;
            if (player != null)
            {
                player.BodyYawLimits = null;
                player.HeadYawLimits = null;
            }
        }
        executeTargetId = 0;
        executeHeldSeconds = 0f;
        executeConfirmed = false;
        executeLocked = false;
        RemoveExecuteBar();
    }

    // Once the server has confirmed the execution through the synced flag, the flag
    // going away again means the server cancelled it.
    private bool ServerCancelledExecute()
    {
        var player = capi.World.Player?.Entity;
        if (player == null) return false;
        if (player.WatchedAttributes.GetBool("executing"))
        {
            executeConfirmed = true;
            return false;
        }
        // Before confirmation the flag may simply not have synced yet, so a missing flag is not a
        // cancel.
        return executeConfirmed;
    }

    private void RemoveExecuteBar()
    {
        if (executeBar != null)
        {
            capi.ModLoader.GetModSystem<ModSystemProgressBar>().RemoveProgressbar(executeBar);
            executeBar = null;
        }
    }

    // Grabbing a downed player: hold the right mouse button empty-handed on a downed
    // player in range. Once the hold completes the drag starts; while dragging, the
    // dragger's movement controls are cleared and forward is blocked unless the camera
    // is overhead.
    private bool dragging;
    /// <summary>
    /// The id is fixed when the drag starts and is used to re-find the target on later ticks.
    /// </summary>
    private long dragTargetId;
    private float dragHeldSeconds;
    private IProgressBar dragBar;

    private void OnDragTick(float dt)
    {
        var player = capi.World.Player?.Entity;
        if (player == null) return;

        // A missing hand slot counts as empty-handed.
        bool emptyHanded = player.RightHandItemSlot?.Empty ?? true;
        if (player.WatchedAttributes.GetBool("downed") || !capi.Input.MouseButton.Right || !emptyHanded)
        {
            CancelDrag();
            return;
        }

        var target = dragging ? GetOngoingDragTarget() : GetDragTarget();
        if (target == null)
        {
            CancelDrag();
            return;
        }

        // Once dragging, no progress is kept; the tick only suppresses movement until the button
        // is released or the target becomes invalid.
        if (dragging)
        {
            ForceClearControls(player, DraggerMovementActions);
            if (BlockForwardWhileDragging()) player.Controls.Forward = false;
            return;
        }

        dragHeldSeconds += dt;
        dragBar ??= capi.ModLoader.GetModSystem<ModSystemProgressBar>().AddProgressbar();
        dragBar.Progress = Math.Min(dragHeldSeconds / config.DragHoldSeconds, 1f);

        // With DragHoldSeconds at 1.5, roughly 75 ticks of 20 ms pass before the grab starts and
        // its bar is removed.
        if (dragHeldSeconds >= config.DragHoldSeconds)
        {
            dragging = true;
            dragTargetId = target.EntityId;
            capi.Network.GetChannel("downed").SendPacket(new DragStartPacket { TargetEntityId = target.EntityId });
            RemoveDragBar();
        }
    }

    private void CancelDrag()
    {
        if (dragging)
        {
            // DragStopPacket is sent only if DragStartPacket went out; aborting a hold before
            // completion sends nothing.
            capi.Network.GetChannel("downed").SendPacket(new DragStopPacket());
            dragging = false;
        }
        dragTargetId = 0;
        dragHeldSeconds = 0f;
        RemoveDragBar();
    }

    private void RemoveDragBar()
    {
        if (dragBar != null)
        {
            capi.ModLoader.GetModSystem<ModSystemProgressBar>().RemoveProgressbar(dragBar);
            dragBar = null;
        }
    }

    private EntityPlayer GetDragTarget()
    {
        var target = capi.World.Player?.CurrentEntitySelection?.Entity as EntityPlayer;
        if (target == null || !IsValidDragTarget(target)) return null;
        // A player already marked as dragged cannot be grabbed anew, though GetOngoingDragTarget
        // keeps an existing drag valid.
        return target.WatchedAttributes.GetBool("dragged") ? null : target;
    }

    /// Stays valid while the target is already being dragged, so the client keeps holding the grab.
    private EntityPlayer GetOngoingDragTarget()
        => capi.World.GetEntityById(dragTargetId) is EntityPlayer target && IsValidDragTarget(target)
            ? target
            : null;

    private bool IsValidDragTarget(EntityPlayer target)
    {
        var downed = target.GetBehavior<EntityBehaviorDowned>();
        if (downed == null || !downed.IsDowned) return false;
        var player = capi.World.Player?.Entity;
        return player != null
               && target != player
               && target.Pos.DistanceTo(player.Pos.XYZ) <= config.DragRange;
    }

    private bool BlockForwardWhileDragging()
    {
        var player = capi.World.Player;
        // Without a player, forward is blocked by default.
        if (player == null) return true;
        return player.CameraMode != EnumCameraMode.Overhead;
    }

    private static void ForceClearControls(EntityPlayer player, EnumEntityAction[] actions)
    {
        foreach (var action in actions)
        {
            // Writes through the controls indexer, so this works for any action in the array.
            player.Controls[action] = false;
        }
    }

    private void OnGiveUpTick(float dt)
    {
        if (!downed || !IsGiveUpHeld())
        {
            CancelGiveUp();
            return;
        }
        // After the packet is sent the bar is gone; nothing more happens until the key is
        // released, which resets the hold through CancelGiveUp.
        if (giveUpSent) return;
        giveUpHeldSeconds += dt;
        giveUpBar ??= capi.ModLoader.GetModSystem<ModSystemProgressBar>().AddProgressbar();
        giveUpBar.Progress = Math.Min(giveUpHeldSeconds / config.GiveUpHoldSeconds, 1f);
        if (giveUpHeldSeconds >= config.GiveUpHoldSeconds)
        {
            capi.Network.GetChannel("downed").SendPacket(new GiveUpPacket());
            giveUpSent = true;
            RemoveGiveUpBar();
        }
    }

    private bool IsGiveUpHeld() => IsHotkeyHeld("giveup");

    /// Every key of the bound combination has to be down, plus CTRL, SHIFT and ALT when the combination wants them.
    private bool IsHotkeyHeld(string code)
    {
        var combination = capi.Input.GetHotKeyByCode(code)?.CurrentMapping;
        var keys = capi.Input.KeyboardKeyState;
        // The bound key code is bounds-checked against the key state array before indexing, so an
        // unset or odd mapping reads as not held.
        if (combination == null || combination.KeyCode < 0 || combination.KeyCode >= keys.Length
            || !keys[combination.KeyCode]) return false;
        // Either the left or the right modifier satisfies the combination. Extra modifiers the
        // mapping does not ask for are not rejected.
        if (combination.Ctrl && !keys[(int) GlKeys.LControl] && !keys[(int) GlKeys.RControl]) return false;
        if (combination.Shift && !keys[(int) GlKeys.LShift] && !keys[(int) GlKeys.RShift]) return false;
        if (combination.Alt && !keys[(int) GlKeys.LAlt] && !keys[(int) GlKeys.RAlt]) return false;
        return true;
    }

    private void CancelGiveUp()
    {
        giveUpHeldSeconds = 0f;
        giveUpSent = false;
        RemoveGiveUpBar();
    }

    private void RemoveGiveUpBar()
    {
        if (giveUpBar != null)
        {
            capi.ModLoader.GetModSystem<ModSystemProgressBar>().RemoveProgressbar(giveUpBar);
            giveUpBar = null;
        }
    }

    private void OnSendChatMessage(int groupId, ref string message, ref EnumHandling handled)
    {
        // Commands are filtered only while downed with HideMap on.
        if (!downed || !config.HideMap) return;

        var trimmed = message.TrimStart();
        // Only text starting with "/" or "." after leading spaces is treated as a command.
        if (trimmed.Length == 0 || (trimmed[0] != '/' && trimmed[0] != '.')) return;

        if (!IsCommandBlacklisted(trimmed)) return;

        // Consume client-side so the server never sees it.
        capi.ShowChatMessage(Lang.Get("downed:no-commands"));
        handled = EnumHandling.PreventSubsequent;
    }

    /// The first word of the typed command is matched case-insensitively against the configured blacklist.
    private bool IsCommandBlacklisted(string trimmed)
    {
        var blacklist = config.CommandBlacklist;
        if (blacklist == null || blacklist.Count == 0) return false;

        var word = trimmed;
        int sep = word.IndexOf(' ');
        // The prefix stays in the word, so "/tp 1 2" is matched as "/tp" and blacklist entries
        // must include their prefix.
        if (sep >= 0) word = word.Substring(0, sep);

        foreach (string entry in blacklist)
        {
            if (string.Equals(entry, word, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    public void SetDowned(bool value)
    {
        // Repeating the same value is ignored. Otherwise BlockHotkeys would run twice and save its
        // own blocking handlers over the originals.
        if (downed == value) return;
        downed = value;
        capi.Render.PerceptionEffects.TriggerEffect("downed", 1f, value);

        // On recovery only the HUD timer and the give-up hold are reset; the execute and drag
        // ticks reset themselves.
        if (!value)
        {
            hud.HideTimer();
            CancelGiveUp();
        }

        if (!config.HideMap) return;

        if (value)
        {
            BlockHotkeys();
            CloseMapElements();
        }
        else
        {
            RestoreHotkeys();
            RestoreMapElements();
        }
    }

    private void OnTimerTick(float dt)
    {
        if (!downed) return;
        var player = capi.World.Player?.Entity;
        if (player == null) return;
        // Reads 0 until the attribute has been synced.
        int secondsLeft = player.WatchedAttributes.GetInt("downedSecondsLeft");
        hud.SetSecondsLeft(secondsLeft);
    }

    /// Refuses actions at the input: the dragger's movement while dragging, and jumping,
    /// sprinting, sneaking, sitting and mouse actions while downed or executing.
    private void OnInWorldAction(EnumEntityAction action, bool on, ref EnumHandling handled)
    {
        // Only presses are refused; releases always pass so keys cannot get stuck.
        if (!on) return;

        if (dragging && DraggerBlockedActions.Contains(action))
        {
            handled = EnumHandling.Handled;
            return;
        }

        // Forward is refused unless the camera is overhead, mirroring the per-tick clear in
        // OnDragTick.
        if (dragging && action == EnumEntityAction.Forward && BlockForwardWhileDragging())
        {
            handled = EnumHandling.Handled;
            return;
        }

        // Only the downed player gets the blocked-action message.
        if ((downed || executing) && BlockedActions.Contains(action))
        {
            // An executing player is blocked silently, while a downed player also gets the
            // throttled error.
            handled = EnumHandling.Handled;
            if (downed) NotifyBlocked();
        }
    }

    private void NotifyBlocked()
    {
        // Shows at most one error per second of in-world time, however often blocked keys are
        // pressed.
        if (capi.InWorldEllapsedMilliseconds - lastBlockedErrorMs < 1000) return;
        lastBlockedErrorMs = capi.InWorldEllapsedMilliseconds;
        capi.TriggerIngameError(this, "downedblocked", Lang.Get("downed:cannot-do-this"));
    }

    /// Closes the open debug screen, coordinates HUD and world map dialogs, remembering them
    /// so they can be reopened afterwards.
    private void CloseMapElements()
    {
        closedMapElements.Clear();
        // Iterates over a snapshot because closing a dialog changes OpenedGuis during the loop.
        foreach (var gui in capi.Gui.OpenedGuis.ToArray())
        {
            // The debug screen is closed with DoClose; coordinates and world map dialogs use
            // TryClose.
            if (gui is HudDebugScreen debug)
            {
                closedMapElements.Add(gui);
                debug.DoClose();
            }
            else if (gui is HudElementCoordinates or GuiDialogWorldMap)
            {
                closedMapElements.Add(gui);
                gui.TryClose();
            }
        }
    }

    private void RestoreMapElements()
    {
        foreach (var gui in closedMapElements)
        {
            // Reopens exactly the dialogs that were open when downed began.
            gui.TryOpen();
        }
        closedMapElements.Clear();
    }

    /// Rebinds the debug screen, map and coordinates hotkeys to a handler that only shows
    /// the blocked message, keeping the original handlers for restoring.
    private void BlockHotkeys()
    {
        savedHandlers.Clear();
        foreach (string code in BlockedHotkeys)
        {
            var hotkey = capi.Input.GetHotKeyByCode(code);
            if (hotkey == null) continue;
            // Only hotkeys that exist are saved, so RestoreHotkeys touches nothing it did not
            // replace.
            savedHandlers[code] = hotkey.Handler;
            capi.Input.SetHotKeyHandler(code, _ => { NotifyBlocked(); return true; });
        }
    }

    private void RestoreHotkeys()
    {
        // Each dictionary entry is deconstructed into its code and original handler.
        foreach (var (code, handler) in savedHandlers)
        {
            capi.Input.SetHotKeyHandler(code, handler);
        }
        savedHandlers.Clear();
    }
}
