/*
 * Checks the blood trail a downed player leaves and what becomes of it. Helpers lay a granite
 * floor and place decals on it. The mod's records of decal times are then read from the chunk
 * where the decals lie. Those records must match the decals through periodic sweeps, chunk loads,
 * watering, the clear command and an execution.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.MathTools;
using Vintagestory.Host;
using Xunit;

namespace Downed.Tests;

// Jobs 8 and 9: the blood trail, its decals' records and their cleanup.
public class BloodTests
{
    /// <summary>
    /// Config fragment for the tests that read the records. Decals expire one in-game day after
    /// they are made, and none is made long-lasting. The sweep interval is 0 minutes, and with it
    /// the sweep at 501 runs within ten ticks.
    /// </summary>
    private const string Tracked = "\"BloodDecalCleanupIngameDays\": 1, \"LongLastingBloodDecalChance\": 0, \"BloodDecalCleanupIntervalMinutes\": 0";

    /// <summary>
    /// Granite at y=9 over x 95..110 and z 95..105 puts a floor under the spawn point at 102, 10,
    /// 100, which the audit line in DownedTests shows. Decals need a surface to land on.
    /// </summary>
    private static GameHost OnFloor(string config)
    {
        GameHost host = Harness.StartWith(config, "Alice", "Bob");
        for (int x = 95; x <= 110; x++) for (int z = 95; z <= 105; z++) host.SetBlock(new BlockPos(x, 9, z, 0), "game:rock-granite");
        return host;
    }

    /// <summary>
    /// Chunk size 32 puts (102, 9, 100) in chunk column (3, 3), the one loaded at 507. The property
    /// gives null once that chunk's "downedblood" record is gone, as at 509.
    /// </summary>
    private static Dictionary<int, double> Times(GameHost host)
        => host.Map.GetChunkAtBlockPos(new BlockPos(102, 9, 100, 0)).GetModdata<BloodDecalTracker.BloodDecalTimes>("downedblood")?.Times;

    /// <summary>
    /// The decor goes on the up face of the floor block at (x, 9, z). The default scribbles code is
    /// treated as blood, because watering at 519 washes it away.
    /// </summary>
    private static void Decal(GameHost host, int x, int z, string code = "game:scribbles-black-1-1-6")
        => host.Map.SetDecor(host.Blocks[code], new BlockPos(x, 9, z, 0), (int)new DecorBits(BlockFacing.UP, 2, 0, 2));

    [Fact]
    public void AMovingDownedPlayerLeavesBloodWithItsDayRecorded()
    {
        using GameHost host = OnFloor("{ " + Tracked + " }");
        // Sets the day before the decals are made, so that both records read 3.0 at 476.
        host.TotalDays = 3;
        host.Damage("Bob", 100);
        host.Tick(100);
        Assert.Equal(1, host.Map.DecorCount);
        // Three more ticks with Bob lying still add no decal. The server still emits blood
        // particles around x 102. Only the move at 473, one block along x, yields the second
        // decal.
        host.Ticks(3);
        Assert.Equal(1, host.Map.DecorCount);
        Assert.Contains(host.Output, l => l.StartsWith("[server] particles 4-8 at 102"));

        host.SetPos("Bob", 103.5, 10, 100.5);
        host.Tick(100);
        Assert.Equal(2, host.Map.DecorCount);
        Assert.Equal(new[] { 3.0, 3.0 }, Times(host).Values);
    }

    [Fact]
    public void WithTrailDecalsOffNoDecalIsLeft()
    {
        using GameHost host = OnFloor("{ \"BloodTrailDecals\": false }");
        host.Damage("Bob", 100);
        host.Tick(100);
        host.SetPos("Bob", 103.5, 10, 100.5);
        host.Tick(100);
        Assert.Equal(0, host.Map.DecorCount);
    }

    [Fact]
    public void ExpiredDecalsAreSweptAndCleanedOnChunkLoad()
    {
        using GameHost host = OnFloor("{ " + Tracked + " }");
        host.Damage("Bob", 100);
        host.Tick(100);
        // The first decal was recorded before this point and the second at day 0.5. At day 1.2
        // only the first is past its one-day life. The second survives because 0.5 + 1 = 1.5 is
        // still ahead.
        host.TotalDays = 0.5;
        host.SetPos("Bob", 103.5, 10, 100.5);
        host.Tick(100);

        host.TotalDays = 1.2;
        host.Ticks(10);
        Assert.Contains("[server] Notification: Periodic blood cleanup removed 1 decal(s).", host.Output);
        Assert.Equal(1, host.Map.DecorCount);
        Assert.Equal(new[] { 0.5 }, Times(host).Values);

        // At day 2 the remaining decal is also past 1.5. Loading its column removes the decal and
        // drops the chunk's record.
        host.TotalDays = 2;
        host.LoadColumn(3, 3);
        Assert.Equal(0, host.Map.DecorCount);
        Assert.Null(Times(host));
    }

    [Fact]
    public void WateringWashesOnlyBlood()
    {
        using GameHost host = OnFloor(null);
        var pos = new BlockPos(102, 9, 100, 0);
        Decal(host, 102, 100);
        // A granite decor shares the block with the blood decal. Watering must remove the blood
        // and leave the granite.
        host.Map.SetDecor(host.Blocks["game:rock-granite"], pos, (int)new DecorBits(BlockFacing.UP, 5, 0, 5));
        host.Water("Alice", pos);
        Assert.Equal("rock-granite", host.Map.GetSubDecors(pos).Values.Single().Code.Path);
    }

    [Fact]
    public void DecalsClearCommandClearsAroundTheCaller()
    {
        using GameHost host = OnFloor(null);
        // Alice stands at x 102. The decal at 101 is 1 block away and the one at 106 is 4, so
        // range 3 clears only the first.
        Decal(host, 101, 100);
        Decal(host, 106, 100, "game:scribbles-black-1-2-6");
        host.Chat("Alice", "/downed decals clear 3");
        Assert.Contains("[Alice] chat: Cleared 1 blood decal(s) within 3 block(s).", host.Output);
        Assert.Equal(1, host.Map.DecorCount);
        host.Chat("Alice", "/downed decals clear -1");
        Assert.Contains("[Alice] chat: Range must be 0 or greater.", host.Output);
    }

    [Fact]
    public void AnExecutionPaintsTheRoomAndRecordsTheDecals()
    {
        using GameHost host = OnFloor("{ " + Tracked + " }");
        // Walls at x 98 and 106, walls at z 97 and 104, and a ceiling at y 13 enclose Bob. They
        // give the execution many surfaces to paint.
        for (int x = 98; x <= 106; x++)
            for (int y = 10; y <= 13; y++)
                for (int z = 97; z <= 104; z++)
                    if (x == 98 || x == 106 || z == 97 || z == 104 || y == 13) host.SetBlock(new BlockPos(x, y, z, 0), "game:rock-granite");
        host.Chat("Alice", "/downed make Bob");
        host.Chat("Alice", "/downed execute Bob");
        Assert.True(host.Map.DecorCount > 50);
        Assert.True(Times(host).Count > 20);
    }
}
