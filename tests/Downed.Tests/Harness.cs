/*
 * Builds the hosts the tests run on. Each host gets its own temporary config folder, an optional
 * config JSON and a mod list, then players join. One helper also downs one player and points
 * another at them. Extension methods add fixed-step ticking and shortcuts to the mod system and
 * the downed behavior.
 */
using System;
using System.IO;
using Downed;
using Vintagestory.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Downed.Tests;

// Starts the mod in the stand-in host the way the example does, with a fresh config folder.
public static class Harness
{
    public static GameHost Start(string config = null, params string[] enabledMods)
    {
        // A GUID in "N" form gives each host its own folder, so a config written by one test is
        // never read by another.
        string folder = Path.Combine(Path.GetTempPath(), "downed-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // With a null config no file is written, so the mod writes its defaults itself.
        if (config != null) File.WriteAllText(Path.Combine(folder, "downed.json"), config);
        return new GameHost(typeof(DownedModSystem).Assembly, AppContext.BaseDirectory, folder, enabledMods);
    }

    public static GameHost StartWith(string config, params string[] players)
    {
        GameHost host = Start(config);
        foreach (string player in players) host.Join(player);
        return host;
    }

    // Bob downed by damage, Alice holding the item (or nothing) and looking at him.
    public static GameHost DownedBobInAlicesSight(string config, string aliceHolds)
    {
        GameHost host = StartWith(config, "Alice", "Bob");
        // 100 damage downs Bob. The final 100 ms tick lets the downed state and Alice's aim settle
        // before the test acts.
        host.Damage("Bob", 100);
        if (aliceHolds != null) host.Give("Alice", host.Item(aliceHolds));
        host.Look("Alice", "Bob");
        host.Tick(100);
        return host;
    }

    /// <summary>
    /// Advances the host count times by ms each, 100 ms unless the caller says otherwise.
    /// </summary>
    public static void Ticks(this GameHost host, int count, int ms = 100)
    {
        for (int i = 0; i < count; i++) host.Tick(ms);
    }

    public static DownedModSystem Mod(this ClientApi client) => client.ModLoader.GetModSystem<DownedModSystem>();
    public static EntityBehaviorDowned Downed(this GameHost host, string name) => host.Player(name).GetBehavior<EntityBehaviorDowned>();
}
