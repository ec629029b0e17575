/*
 * Checks the downed state on server and client. It covers lethal damage downing instead of
 * killing, ignored damage while downed, and bleeding out. It also covers the give-up bar and
 * reviving with a healing item. Client effects are read through the client's progress-bar mod
 * system, perception effects, shader uniforms and open dialogs. The host's audit, HUD and chat
 * lines give the server-side record of each step.
 */
using System.Threading;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using Vintagestory.Host;
using Xunit;

namespace Downed.Tests;

// Jobs 2 to 5: going down, bleeding out, giving up, reviving.
public class DownedTests
{
    /// <summary>
    /// Bars come from the named player's client, so each player's progress bars are checked
    /// separately.
    /// </summary>
    private static ModSystemProgressBar Bars(GameHost host, string name) => host.Client(name).GetModSystem<ModSystemProgressBar>();

    [Fact]
    public void LethalDamageDownsInsteadOfKilling()
    {
        using GameHost host = Harness.StartWith(null, "Alice", "Bob");
        // 100 damage from Alice leaves Bob alive at 0.1 health with walk speed 0.15. The audit
        // names both players, their uids and Bob's position.
        host.Damage("Bob", 100, host.Player("Alice"));
        EntityPlayer bob = host.Player("Bob");
        Assert.True(bob.Alive);
        Assert.Equal(0.1f, bob.GetBehavior<EntityBehaviorHealth>().Health, 3);
        Assert.Equal(0.15f, bob.Stats.GetBlended("walkspeed"), 3);
        Assert.Contains(host.Output, l => l.StartsWith("[server] Audit: Bob (uid-bob) was downed by Alice (uid-alice) at 102, 10, 100"));

        host.Ticks(2);
        // Two ticks bring the HUD text with the default five-minute bleed-out. They also apply the
        // "downed" perception effect and a sepia of 0.6.
        Assert.Contains("[Bob] HUD: You will succumb to your wounds in 5 minutes and 0 seconds. | Hold Ctrl+Shift+G to give up.", host.Output);
        Assert.Contains("downed", host.Client("Bob").PerceptionEffects.Active);
        Assert.Equal(0.6f, host.Client("Bob").ShaderUniforms.ExtraSepia);
    }

    [Fact]
    public void DamageWhileDownedIsIgnoredAndHealingNeverDowns()
    {
        using GameHost host = Harness.StartWith(null, "Alice", "Bob");
        host.Damage("Bob", 100);
        // A second hit while downed leaves health at 0.1.
        host.Damage("Bob", 5);
        Assert.Equal(0.1f, host.Player("Bob").GetBehavior<EntityBehaviorHealth>().Health, 3);
        Assert.True(host.Player("Bob").Alive);

        // A heal of 100 goes through the same damage path but must not down Alice.
        host.Player("Alice").ReceiveDamage(new DamageSource { Type = EnumDamageType.Heal }, 100);
        Assert.False(host.Downed("Alice").IsDowned);
    }

    [Fact]
    public void BleedingOutKillsAndRespawnClearsIt()
    {
        using GameHost host = Harness.StartWith("{ \"DurationSeconds\": 0.3 }", "Alice", "Bob");
        host.Damage("Bob", 100);
        host.Ticks(2);
        Assert.Contains(host.Client("Bob").OpenedGuis, g => g is DownedHud);
        // Sleeping 400 ms lets more than the configured 0.3 s pass. The next ticks end the
        // bleed-out in death, set "downeddied" and remove the HUD.
        Thread.Sleep(400);
        host.Ticks(2);
        Assert.False(host.Player("Bob").Alive);
        Assert.True(host.Player("Bob").WatchedAttributes.GetBool("downeddied"));
        Assert.DoesNotContain(host.Client("Bob").OpenedGuis, g => g is DownedHud);

        // Respawning clears the "downeddied" flag.
        host.Respawn("Bob");
        Assert.False(host.Player("Bob").WatchedAttributes.GetBool("downeddied"));
    }

    [Fact]
    public void HoldingTheGiveUpKeysFillsABarThenKills()
    {
        using GameHost host = Harness.StartWith("{ \"GiveUpHoldSeconds\": 1 }", "Alice", "Bob");
        host.Damage("Bob", 100);
        host.Tick(100);
        host.SetKeys("Bob", true, GlKeys.LControl, GlKeys.LShift, GlKeys.G);
        // With a 1 s hold, five ticks fill the single bar to 0.5.
        host.Ticks(5);
        Assert.Equal(0.5f, Assert.Single(Bars(host, "Bob").Bars).Progress, 3);

        // Releasing G removes the bar. Holding again starts over, reaching 0.5 after five ticks,
        // and five more ticks complete it and kill Bob.
        host.SetKeys("Bob", false, GlKeys.G);
        host.Tick(100);
        Assert.Empty(Bars(host, "Bob").Bars);
        host.SetKeys("Bob", true, GlKeys.G);
        host.Ticks(5);
        Assert.Equal(0.5f, Assert.Single(Bars(host, "Bob").Bars).Progress, 3);
        Assert.True(host.Player("Bob").Alive);
        host.Ticks(5);
        Assert.False(host.Player("Bob").Alive);
    }

    [Fact]
    public void APlayerNotDownedGetsNoGiveUpBar()
    {
        using GameHost host = Harness.StartWith(null, "Alice");
        // The same keys give no bar to a player who is not downed.
        host.SetKeys("Alice", true, GlKeys.LControl, GlKeys.LShift, GlKeys.G);
        host.Ticks(5);
        Assert.Empty(Bars(host, "Alice").Bars);
    }

    [Fact]
    public void SneakingStillWithAHealingItemRevives()
    {
        using GameHost host = Harness.DownedBobInAlicesSight(null, "bandage-clean");
        // Sneaking while using the bandage revives Bob. His walk speed returns to 1, and the
        // revive is audited with both uids.
        host.SetControl("Alice", EnumEntityAction.Sneak, true);
        host.UseItem("Alice");
        Assert.False(host.Downed("Bob").IsDowned);
        Assert.Equal(1f, host.Player("Bob").Stats.GetBlended("walkspeed"));
        Assert.Contains(host.Output, l => l.StartsWith("[server] Audit: Bob (uid-bob) was revived by Alice (uid-alice)"));
    }

    [Fact]
    public void HealingWithoutSneakingOrWhileMovingRevivesNobody()
    {
        using GameHost host = Harness.DownedBobInAlicesSight(null, "bandage-clean");
        // Using the bandage without sneaking, or while sneaking and walking forward, leaves Bob
        // downed.
        host.UseItem("Alice");
        Assert.True(host.Downed("Bob").IsDowned);
        host.SetControl("Alice", EnumEntityAction.Sneak, true);
        host.SetControl("Alice", EnumEntityAction.Forward, true);
        host.UseItem("Alice");
        Assert.True(host.Downed("Bob").IsDowned);
    }
}
