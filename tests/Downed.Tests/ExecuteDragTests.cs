/*
 * Tests the client input for executing and dragging a downed player, run through a server with its
 * clients. Each test builds its scene with Harness.DownedBobInAlicesSight, presses or releases
 * keys, then advances time in 100 ms ticks. It then checks the flags, walk speeds, mounts,
 * progress bar and output lines that each action leaves. Expected values come from tick counts
 * measured against the hold times set in each test's JSON config. Execution needs Shift+E with a
 * weapon in hand, and dragging needs the right mouse button held with an empty hand.
 */
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using Vintagestory.Host;
using Xunit;

namespace Downed.Tests;

// Jobs 6 and 7: executing and dragging a downed player, from the client's input.
public class ExecuteDragTests
{
    /// <summary>
    /// Presses or releases Left Shift and E together for Alice. Releasing them partway through the
    /// hold cancels the execution, as the second test shows.
    /// </summary>
    private static void HoldExecute(GameHost host, bool down) => host.SetKeys("Alice", down, GlKeys.LShift, GlKeys.E);
    private static bool Flag(GameHost host, string name, string flag) => host.Player(name).WatchedAttributes.GetBool(flag);

    [Fact]
    public void HoldingShiftEWithAWeaponExecutes()
    {
        using GameHost host = Harness.DownedBobInAlicesSight("{ \"ExecuteHoldSeconds\": 1, \"ExecuteBloodExplosion\": true }", "knife-generic-flint");
        HoldExecute(host, true);
        host.Ticks(3);
        // Three 100 ms ticks against a 1 s hold give 300/1000 = 0.3 progress on the single bar,
        // checked to three decimals.
        Assert.Equal(0.3f, Assert.Single(host.Client("Alice").GetModSystem<ModSystemProgressBar>().Bars).Progress, 3);
        Assert.True(Flag(host, "Alice", "executing"));
        Assert.True(Flag(host, "Bob", "beingexecuted"));
        Assert.Equal(0f, host.Player("Alice").Stats.GetBlended("walkspeed"));
        Assert.Equal(0f, host.Player("Bob").Stats.GetBlended("walkspeed"));
        // Checks where the executioner ends up: 0.6 blocks from a point 0.6 along +Z from Bob.
        Assert.Equal(0.6, host.Player("Alice").Pos.DistanceTo(host.Player("Bob").Pos.XYZ.AddCopy(0, 0, 0.6)), 3);
        Assert.DoesNotContain("[server] sound downed:sounds/splatter2 at Bob", host.Output);

        // At 0.8 s the blood effect, turned on by ExecuteBloodExplosion, has played but Bob still
        // lives, so the effect comes before the kill.
        host.Ticks(5);
        Assert.Contains("[server] sound downed:sounds/splatter2 at Bob", host.Output);
        Assert.Contains("[server] particles 500-500 at 102, 10, 100", host.Output);
        Assert.True(host.Player("Bob").Alive);

        // At 1.1 s the 1 s hold is over. Bob dies, an audit line is logged, both players' flags
        // clear, and Alice's walk speed is back to 1.
        host.Ticks(3);
        Assert.False(host.Player("Bob").Alive);
        Assert.Contains(host.Output, l => l.StartsWith("[server] Audit: Bob (uid-bob) was executed by Alice (uid-alice)"));
        Assert.False(Flag(host, "Alice", "executing"));
        Assert.False(Flag(host, "Bob", "beingexecuted"));
        Assert.Equal(1f, host.Player("Alice").Stats.GetBlended("walkspeed"));
    }

    [Fact]
    public void ReleasingEarlyOrTakingDamageCancelsTheExecution()
    {
        using GameHost host = Harness.DownedBobInAlicesSight("{ \"ExecuteHoldSeconds\": 1 }", "knife-generic-flint");
        HoldExecute(host, true);
        host.Ticks(3);
        // Alice releases at 0.3 s and the test waits 0.8 s more, past the point where the hold
        // would have finished. Bob must still be downed and the bar gone.
        HoldExecute(host, false);
        host.Ticks(8);
        Assert.True(host.Downed("Bob").IsDowned);
        Assert.False(Flag(host, "Alice", "executing"));
        Assert.False(Flag(host, "Bob", "beingexecuted"));
        Assert.Empty(host.Client("Alice").GetModSystem<ModSystemProgressBar>().Bars);

        HoldExecute(host, true);
        host.Ticks(3);
        Assert.True(Flag(host, "Alice", "executing"));
        // Damage to the executioner cancels the execution at once, with no tick needed. Bob's walk
        // speed goes from the 0 he had during the execution back to 0.15.
        host.Damage("Alice", 1);
        Assert.False(Flag(host, "Alice", "executing"));
        Assert.Equal(0.15f, host.Player("Bob").Stats.GetBlended("walkspeed"), 3);
    }

    [Fact]
    public void AnExecutionEndedPastTheCommitPointFreesTheExecutionersView()
    {
        using GameHost host = Harness.DownedBobInAlicesSight("{ \"ExecuteHoldSeconds\": 1 }", "knife-generic-flint");
        HoldExecute(host, true);
        // At 0.7 s into the 1 s hold, an admin revive ends the execution. The five ticks after it
        // let Alice's client drop the bar and clear her body and head yaw limits.
        host.Ticks(7);
        host.Chat("Alice", "/downed revive Bob");
        host.Ticks(5);
        Assert.Empty(host.Client("Alice").GetModSystem<ModSystemProgressBar>().Bars);
        Assert.Null(host.ClientCopy("Alice", "Alice").BodyYawLimits);
        Assert.Null(host.ClientCopy("Alice", "Alice").HeadYawLimits);
    }

    [Fact]
    public void NoWeaponOrOutOfRangeStartsNothing()
    {
        using GameHost host = Harness.DownedBobInAlicesSight(null, "bandage-clean");
        // A bandage is not a weapon, so holding the keys starts nothing.
        HoldExecute(host, true);
        host.Ticks(3);
        Assert.False(Flag(host, "Alice", "executing"));
        host.Give("Alice", host.Item("knife-generic-flint"));
        // Even with a knife, standing at x 110.5 puts Alice out of range.
        host.SetPos("Alice", 110.5, 10, 100.5);
        host.Ticks(3);
        Assert.False(Flag(host, "Alice", "executing"));
        Assert.Empty(host.Client("Alice").GetModSystem<ModSystemProgressBar>().Bars);
    }

    /// <summary>
    /// Returns a host in which the drag has begun, because 6 ticks = 0.6 s exceeds DragHoldSeconds
    /// 0.5. The caller owns the returned host and disposes it.
    /// </summary>
    private static GameHost DraggingAlice()
    {
        GameHost host = Harness.DownedBobInAlicesSight("{ \"DragHoldSeconds\": 0.5 }", null);
        host.SetRightMouse("Alice", true);
        host.Ticks(6);
        return host;
    }

    [Fact]
    public void HoldingRightMouseEmptyHandedDragsUntilReleased()
    {
        using GameHost host = DraggingAlice();
        EntityPlayer bob = host.Player("Bob");
        Assert.IsType<DragSeat>(bob.MountedOn);
        Assert.True(Flag(host, "Bob", "dragged"));
        Assert.Equal(host.Player("Alice").EntityId, bob.WatchedAttributes.GetLong("draggerId"));
        Assert.True(Flag(host, "Alice", "dragging"));
        Assert.Equal(0.35f, host.Player("Alice").Stats.GetBlended("walkspeed"), 3);
        // Rebuilding Bob's mount must give back the same DragSeat instance.
        Assert.Same(bob.MountedOn, host.RebuildMount(bob));

        // Moves Alice one block per tick from x 101.5 to 104.5. Bob ends at her x and 0.25 off her
        // z (100.75 − 100.5).
        for (int x = 101; x <= 104; x++)
        {
            host.SetPos("Alice", x + 0.5, 10, 100.5);
            host.Tick(100);
        }
        Assert.Equal(104.5, bob.Pos.X, 3);
        Assert.Equal(100.75, bob.Pos.Z, 3);

        host.SetRightMouse("Alice", false);
        host.Tick(100);
        Assert.Null(bob.MountedOn);
        Assert.False(Flag(host, "Bob", "dragged"));
        Assert.False(Flag(host, "Alice", "dragging"));
        Assert.Equal(1f, host.Player("Alice").Stats.GetBlended("walkspeed"));
    }

    [Fact]
    public void RevivalOrDistanceEndsTheDrag()
    {
        // Uses a separate host for each way of ending the drag.
        using (GameHost host = DraggingAlice())
        {
            host.Chat("Alice", "/downed revive Bob");
            host.Tick(100);
            Assert.False(Flag(host, "Alice", "dragging"));
            Assert.Null(host.Player("Bob").MountedOn);
        }
        using (GameHost host = DraggingAlice())
        {
            // Moves Alice to x 112.5, far enough from Bob to break the drag.
            host.SetPos("Alice", 112.5, 10, 100.5);
            host.Tick(100);
            Assert.False(Flag(host, "Alice", "dragging"));
            Assert.False(Flag(host, "Bob", "dragged"));
        }
    }

    [Fact]
    public void AHeldItemStopsTheDragFromStarting()
    {
        using GameHost host = Harness.DownedBobInAlicesSight("{ \"DragHoldSeconds\": 0.5 }", "bandage-clean");
        // This is the same 0.6 s hold as in DraggingAlice, but the bandage in hand keeps the drag
        // from starting.
        host.SetRightMouse("Alice", true);
        host.Ticks(6);
        Assert.Null(host.Player("Bob").MountedOn);
        Assert.False(Flag(host, "Alice", "dragging"));
    }
}
