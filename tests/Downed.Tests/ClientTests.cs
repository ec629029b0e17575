/*
 * Checks what a downed player sees and may do on the client. The host's per-player client view
 * lets the tests drive hotkeys, key actions, chat, the camera and the looked-at player. Through it
 * they read open dialogs, error lines, interaction prompts, running animations, eye position and
 * yaws. Several tests set short hold times in the config so that a few ticks complete a drag or an
 * execution.
 */
using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Host;
using Xunit;

namespace Downed.Tests;

// Jobs 12 to 14 on the client: restrictions while downed, prompts and animations, view patches.
public class ClientTests
{
    private const string Blocked = "[Bob] error: You can't do this while downed.";

    /// <summary>
    /// Bob opens the world map and the debug screen before he is downed. That lets the test see
    /// them closed while downed and reopened after revival.
    /// </summary>
    private static GameHost DownedBob(string config = null)
    {
        GameHost host = Harness.StartWith(config, "Alice", "Bob");
        host.Client("Bob").PressHotKey("worldmapdialog");
        host.Client("Bob").PressHotKey("debugscreenandgraph");
        host.Chat("Alice", "/downed make Bob");
        host.Tick(100);
        return host;
    }

    private static string[] Running(GameHost host, string viewer, string name)
        => host.ClientCopy(viewer, name).TpAnimManager.Animator.Animations.Select(a => a.Animation.Code).OrderBy(c => c).ToArray();

    [Fact]
    public void WhileDownedTheMapsCloseAndTheirHotkeysAreBlocked()
    {
        using GameHost host = DownedBob();
        ClientApi bob = host.Client("Bob");
        Assert.DoesNotContain(bob.DebugScreen, bob.OpenedGuis);
        Assert.DoesNotContain(bob.WorldMapDialog, bob.OpenedGuis);
        // Pressing the map hotkey while downed keeps the map closed and prints the blocked
        // message.
        bob.PressHotKey("worldmapdialog");
        Assert.DoesNotContain(bob.WorldMapDialog, bob.OpenedGuis);
        Assert.Contains(Blocked, host.Output);

        // Reviving Bob restores both dialogs that were open before he went down. After that the
        // map hotkey closes the map as usual.
        host.Chat("Alice", "/downed revive Bob");
        host.Tick(100);
        Assert.Contains(bob.WorldMapDialog, bob.OpenedGuis);
        Assert.Contains(bob.DebugScreen, bob.OpenedGuis);
        bob.PressHotKey("worldmapdialog");
        Assert.DoesNotContain(bob.WorldMapDialog, bob.OpenedGuis);
    }

    [Fact]
    public void WhileDownedActionsAreRefusedWithAnErrorAtMostOnceASecond()
    {
        using GameHost host = DownedBob();
        // Jump and Sneak are both refused in the same moment. Only one error line results, and the
        // Sneak control stays off.
        Assert.False(host.Act("Bob", EnumEntityAction.Jump, true));
        Assert.False(host.Act("Bob", EnumEntityAction.Sneak, true));
        Assert.False(host.Player("Bob").Controls.Sneak);
        Assert.Single(host.Output, Blocked);
        // Moving forward stays allowed while downed.
        Assert.True(host.Act("Bob", EnumEntityAction.Forward, true));
        // After ten ticks the next refusal prints the error again, bringing the count to two.
        host.Ticks(10);
        Assert.False(host.Act("Bob", EnumEntityAction.InWorldLeftMouseDown, true));
        Assert.Equal(2, host.Output.Count(l => l == Blocked));
    }

    [Fact]
    public void ABlacklistedCommandIsRefusedWhileDowned()
    {
        using GameHost host = DownedBob();
        // The upper-case ".CP" is still refused. The refused line never reaches chat.
        host.Chat("Bob", ".CP 1 2");
        Assert.Contains("[Bob] chat: You can't use this command while downed.", host.Output);
        Assert.DoesNotContain(host.Output, l => l.Contains("Bob: .CP"));
    }

    [Fact]
    public void WithHideMapOffNothingIsBlocked()
    {
        using GameHost host = DownedBob("{ \"HideMap\": false }");
        Assert.Contains(host.Client("Bob").WorldMapDialog, host.Client("Bob").OpenedGuis);
        host.Chat("Bob", ".cp 1 2");
        Assert.Contains("[Alice] chat: Bob: .cp 1 2", host.Output);
    }

    [Fact]
    public void LookingAtADownedPlayerPromptsReviveExecuteAndDrag()
    {
        using GameHost host = Harness.StartWith("{ \"DragHoldSeconds\": 0.5 }", "Alice", "Bob");
        host.Look("Alice", "Bob");
        // No prompt shows before Bob is downed. Afterwards there are three, in a fixed order, and
        // the revive prompt shows the clean bandage.
        Assert.Empty(host.InteractionHelp("Alice"));
        host.Chat("Alice", "/downed make Bob");
        host.Tick(100);
        var help = host.InteractionHelp("Alice");
        Assert.Equal(new[] { "downed:reviveplayer", "downed:executeplayer", "downed:dragplayer" }, help.Select(h => h.ActionLangCode));
        Assert.Equal("bandage-clean", help[0].Itemstacks.Single().Collectible.Code.Path);

        // With a 0.5 s drag hold, seven ticks of right mouse start the drag. The prompts then
        // vanish, and Alice's client shows Bob "dragged" and herself "draggingidle".
        host.SetRightMouse("Alice", true);
        host.Ticks(7);
        Assert.Empty(host.InteractionHelp("Alice"));
        Assert.Equal(new[] { "dragged" }, Running(host, "Alice", "Bob"));
        Assert.Equal(new[] { "draggingidle" }, Running(host, "Alice", "Alice"));
    }

    [Fact]
    public void DownedPlayersLieProneAndOtherAnimationsAreHeldBack()
    {
        using GameHost host = Harness.StartWith(null, "Alice", "Bob");
        host.Tick(100);
        Assert.Equal(new[] { "idle" }, Running(host, "Bob", "Bob"));
        host.Chat("Alice", "/downed make Bob");
        host.Tick(100);
        // Each state plays exactly one animation: "prone" when still, "pronecrawl" when moving
        // forward, "idle" after revival and "deathprone" after execution.
        Assert.Equal(new[] { "prone" }, Running(host, "Bob", "Bob"));
        host.SetControl("Bob", EnumEntityAction.Forward, true);
        host.Tick(100);
        Assert.Equal(new[] { "pronecrawl" }, Running(host, "Bob", "Bob"));
        host.SetControl("Bob", EnumEntityAction.Forward, false);
        host.Chat("Alice", "/downed revive Bob");
        host.Tick(100);
        Assert.Equal(new[] { "idle" }, Running(host, "Bob", "Bob"));
        host.Chat("Alice", "/downed make Bob");
        host.Chat("Alice", "/downed execute Bob");
        host.Tick(100);
        Assert.Equal(new[] { "deathprone" }, Running(host, "Bob", "Bob"));
    }

    [Fact]
    public void TheExecutionerPlaysOnlyTheExecuteAnimation()
    {
        using GameHost host = Harness.StartWith("{ \"ExecuteHoldSeconds\": 2 }", "Alice", "Bob");
        host.Chat("Alice", "/downed make Bob");
        host.Give("Alice", host.Item("knife-generic-flint"));
        host.Look("Alice", "Bob");
        // Shift+E with a knife while looking at a downed player starts the execution. Only
        // "execute" runs.
        host.SetKeys("Alice", true, GlKeys.LShift, GlKeys.E);
        host.Ticks(3);
        Assert.Equal(new[] { "execute" }, Running(host, "Alice", "Alice"));
        // Expected speed is 196 / 30 / 2 ≈ 3.267. The divisor 2 matches ExecuteHoldSeconds in the
        // config above.
        Assert.Equal(196f / 30f / 2f, host.ClientCopy("Alice", "Alice").TpAnimManager.Animator.Animations.Single().Meta.AnimationSpeed, 3);
    }

    [Fact]
    public void WhileDownedTheEyesAreLowAndTheBodyFollowsTheWalkYaw()
    {
        using GameHost host = Harness.StartWith(null, "Bob");
        ClientApi bob = host.Client("Bob");
        EntityPlayer own = host.ClientCopy("Bob", "Bob");
        // Walk yaw 1 with Bob standing gives eye height 1.7, body yaw 0 and one damaged-effect
        // motion frame.
        host.SetWalkYaw("Bob", 1f);
        host.Tick(100);
        Assert.Equal(1.7, own.LocalEyePos.Y, 3);
        Assert.Equal(0f, own.BodyYaw);
        Assert.Equal(1, bob.DamagedEffect.MotionFrames);

        host.Chat("Bob", "/downed make Bob");
        host.Ticks(2);
        // While downed, the eyes drop to 0.51. They shift along X by sin(1) × 0.5 ≈ 0.421. The
        // body yaw follows the walk yaw of 1.
        Assert.Equal(0.51, own.LocalEyePos.Y, 3);
        Assert.Equal(Math.Sin(1) * 0.5, own.LocalEyePos.X, 3);
        Assert.Equal(1f, own.BodyYaw, 3);
        // The damaged-effect motion frame count stays at 1, so that motion is held back while Bob
        // is downed.
        Assert.Equal(1, bob.DamagedEffect.MotionFrames);
    }

    [Fact]
    public void WhileDraggingTheHandsStayStillAndTheOverheadYawTurnsAround()
    {
        using GameHost host = Harness.StartWith("{ \"DragHoldSeconds\": 0.5 }", "Alice", "Bob");
        EntityPlayer alice = host.ClientCopy("Alice", "Alice");
        host.SetCamera("Alice", EnumCameraMode.Overhead);
        host.SetWalkYaw("Alice", 1f);
        host.Tick(100);
        // Before the drag, one tick moves the hands one frame and leaves yaw 0 under the overhead
        // camera.
        Assert.Equal(1, alice.HandAnimationFrames);
        Assert.Equal(0f, alice.Pos.Yaw);

        host.Chat("Alice", "/downed make Bob");
        host.Look("Alice", "Bob");
        host.SetRightMouse("Alice", true);
        host.Ticks(7);
        // Once dragging, the hand frame count no longer grows. Yaw becomes (1 + π) mod 2π ≈ 4.142,
        // which is the walk yaw turned half around.
        int frames = alice.HandAnimationFrames;
        host.Tick(100);
        Assert.Equal(frames, alice.HandAnimationFrames);
        Assert.Equal(GameMath.Mod(1f + GameMath.PI, GameMath.TWOPI), alice.Pos.Yaw, 3);
    }
}
