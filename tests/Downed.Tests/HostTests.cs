/*
 * Checks the mod's start-up, its config handling and its /downed admin commands. Each test runs a
 * host, joins players, sends chat commands, then reads output lines, config files and mod-system
 * state on the server and clients. The config tests write downed.json in the host's folder. They
 * then either restart the host or push the configlib change event, and check which values each
 * side ends up with.
 */
using System;
using System.IO;
using Vintagestory.Host;
using Xunit;

namespace Downed.Tests;

// Jobs 1, 10 and 11: start, admin commands, config sync.
public class HostTests
{
    [Fact]
    public void StartWritesTheDefaultConfigAndReadsAnEditedOne()
    {
        string path;
        // On a first run with no config, the mod writes its defaults, including DurationSeconds
        // 300.0, and the joining client gets a HUD.
        using (GameHost host = Harness.Start())
        {
            host.Join("Alice");
            Assert.NotNull(host.Client("Alice").Mod().Hud);
            path = Path.Combine(host.ConfigFolder, "downed.json");
            Assert.Contains("\"DurationSeconds\": 300.0", File.ReadAllText(path));
        }
        // Edits the saved file, then starts a new host on the same folder; 42 replacing 300 shows
        // the file is read back on start.
        File.WriteAllText(path, File.ReadAllText(path).Replace("300.0", "42.0"));
        using var again = new GameHost(typeof(DownedModSystem).Assembly, AppContext.BaseDirectory, Path.GetDirectoryName(path));
        Assert.Equal(42f, again.Server.GetModSystem<DownedModSystem>().Config.DurationSeconds);
    }

    [Fact]
    public void ABrokenConfigIsReportedAndKept()
    {
        using GameHost host = Harness.Start("{ not json");
        // Unparseable JSON falls back to the default of 300, leaves the file as written and logs
        // an error.
        Assert.Equal(300f, host.Server.GetModSystem<DownedModSystem>().Config.DurationSeconds);
        Assert.Equal("{ not json", File.ReadAllText(Path.Combine(host.ConfigFolder, "downed.json")));
        Assert.Contains(host.Output, l => l.StartsWith("[server] Error: Could not read downed.json"));
    }

    [Fact]
    public void AdminCommandsDownReviveAndExecute()
    {
        using GameHost host = Harness.StartWith(null, "Alice", "Bob");
        host.Chat("Alice", "/downed make Bob");
        Assert.Contains("[Alice] chat: Bob is now downed.", host.Output);
        Assert.True(host.Downed("Bob").IsDowned);
        host.Tick(100);
        // The tick lets the downed flag reach Bob's client copy of his entity.
        Assert.True(host.ClientCopy("Bob", "Bob").WatchedAttributes.GetBool("downed"));

        host.Chat("Alice", "/downed revive Bob");
        Assert.Contains("[Alice] chat: Bob has been revived.", host.Output);
        Assert.False(host.Downed("Bob").IsDowned);

        // The lowercase 'bob' matches the player, since the execute on Bob that follows succeeds.
        host.Chat("Alice", "/downed make bob");
        host.Chat("Alice", "/downed execute Bob");
        Assert.Contains("[Alice] chat: Bob has been executed.", host.Output);
        Assert.False(host.Player("Bob").Alive);
        Assert.Contains(host.Output, l => l.StartsWith("[server] Audit: Bob (uid-bob) was executed by Alice (uid-alice)"));
    }

    [Fact]
    public void AdminCommandErrors()
    {
        using GameHost host = Harness.StartWith(null, "Alice", "Bob");
        host.Chat("Alice", "/downed make Carol");
        Assert.Contains("[Alice] chat: No online player matching 'Carol'.", host.Output);
        host.Chat("Alice", "/downed revive Bob");
        Assert.Contains("[Alice] chat: Bob is not downed.", host.Output);
        host.Chat("Alice", "/downed make Bob");
        host.Chat("Alice", "/downed make Bob");
        Assert.Contains("[Alice] chat: Bob is already downed.", host.Output);
        host.Chat("Bob", "/downed make Alice");
        // Bob is refused for lacking the privilege, and Alice stays up.
        Assert.Contains(host.Output, l => l.StartsWith("[Bob] chat: You don't have the privilege"));
        Assert.False(host.Downed("Alice").IsDowned);
    }

    [Fact]
    public void ClientsGetTheServersConfigAndItsReload()
    {
        using GameHost host = Harness.Start("{ \"DurationSeconds\": 42, \"HideMap\": false }", "configlib");
        host.Join("Alice");
        host.Join("Bob");
        // Clients take the server's values when they join, including HideMap set to false.
        Assert.Equal(42f, host.Client("Bob").Mod().Config.DurationSeconds);
        Assert.False(host.Client("Bob").Mod().Config.HideMap);

        File.WriteAllText(Path.Combine(host.ConfigFolder, "downed.json"), "{ \"DurationSeconds\": 7 }");
        // With configlib enabled, the change event makes the new value of 7 reach every client.
        host.Server.PushEvent("configlib:downed:setting-changed");
        Assert.All(host.Clients, c => Assert.Equal(7f, c.Mod().Config.DurationSeconds));
    }

    [Fact]
    public void WithoutConfiglibTheConfigIsNotReloaded()
    {
        using GameHost host = Harness.StartWith("{ \"DurationSeconds\": 42 }", "Alice");
        File.WriteAllText(Path.Combine(host.ConfigFolder, "downed.json"), "{ \"DurationSeconds\": 7 }");
        // Without configlib the same event changes nothing, and the client keeps 42.
        host.Server.PushEvent("configlib:downed:setting-changed");
        Assert.Equal(42f, host.Client("Alice").Mod().Config.DurationSeconds);
    }
}
