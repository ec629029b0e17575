/*
 * Checks how the mod changes other game systems. It covers whether AI tasks can sense downed
 * players, that the game's own revival is off, and how a teleporter treats a dragger. It also
 * covers how Combat Overhaul's animation frames, actions and melee weapons behave with and without
 * the overhaullib mod. Each test starts a host and downs a player with /downed make. It then calls
 * game or Combat Overhaul objects directly and compares counts or flags before and after.
 */
using System;
using CombatOverhaul;
using CombatOverhaul.Animations;
using CombatOverhaul.Implementations;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Host;
using Xunit;

namespace Downed.Tests;

// Jobs 15 and 16: server rules, and the Combat Overhaul compatibility.
public class ServerRulesTests
{
    [Fact]
    public void MonstersDoNotSenseDownedPlayers()
    {
        using GameHost host = Harness.StartWith(null, "Alice", "Bob");
        host.Chat("Alice", "/downed make Bob");
        // A wolf's targeting task cannot sense the downed Bob but still senses Alice, who is
        // standing. A bat's fly-circle task is also kept from sensing Bob.
        var wolf = new AiTaskBaseTargetable(host.SpawnEntity("game:wolf", 101, 10, 101));
        Assert.False(wolf.CanSensePlayer(host.Player("Bob")));
        Assert.True(wolf.CanSensePlayer(host.Player("Alice")));
        Assert.False(new AiTaskFlyCircleTarget(host.SpawnEntity("game:bat", 101, 12, 101)).CanSensePlayer(host.Player("Bob")));
    }

    [Fact]
    public void WithMonstersIgnoreDownedOffMonstersSenseThem()
    {
        using GameHost host = Harness.StartWith("{ \"MonstersIgnoreDowned\": false }", "Alice", "Bob");
        host.Chat("Alice", "/downed make Bob");
        // With MonstersIgnoreDowned false, the wolf senses the downed Bob again.
        Assert.True(new AiTaskBaseTargetable(host.SpawnEntity("game:wolf", 101, 10, 101)).CanSensePlayer(host.Player("Bob")));
    }

    [Fact]
    public void TheGamesOwnRevivalIsOff()
    {
        using GameHost host = Harness.StartWith(null, "Alice", "Bob");
        host.Chat("Alice", "/downed make Bob");
        host.Chat("Alice", "/downed execute Bob");
        // After an execution, the game's revivable time reads -1 and no revival message is
        // printed.
        Assert.Equal(-1, host.Player("Bob").RevivableIngameHoursLeft());
        Assert.DoesNotContain(host.Output, l => l.Contains("can be revived"));
    }

    [Fact]
    public void ATeleporterTakesADraggerWithoutTheDragged()
    {
        using GameHost host = Harness.StartWith("{ \"DragHoldSeconds\": 0.5 }", "Alice", "Bob");
        // NeedsPatch reports true for the teleporter's OnEntityCollide.
        Assert.True(TeleporterMountPatch.NeedsPatch(AccessTools.Method(typeof(BlockEntityTeleporterBase), "OnEntityCollide")));
        host.Chat("Alice", "/downed make Bob");
        host.Look("Alice", "Bob");
        host.SetRightMouse("Alice", true);
        // Seven ticks (0.7 s) pass the 0.5 s drag hold.
        host.Ticks(7);
        Assert.NotNull(host.Player("Bob").MountedOn);

        // The teleporter sends Alice to x 200 while Bob stays below x 110, so the dragged player
        // is not carried along.
        new BlockEntityTeleporterBase { Target = new Vec3d(200, 10, 200) }.OnEntityCollide(host.Player("Alice"));
        Assert.Equal(200, host.Player("Alice").Pos.X);
        Assert.True(host.Player("Bob").Pos.X < 110);
    }

    [Fact]
    public void WithOverhaullibFramesAndActionsPauseWhileDowned()
    {
        using GameHost host = Harness.Start(null, "overhaullib");
        host.Join("Bob");
        var overhaul = host.Client("Bob").GetModSystem<CombatOverhaulSystem>();
        int calls = 0;
        // The handler counts its calls and returns true, so calls shows whether the action reached
        // subscribers.
        overhaul.Actions.Subscribe(EnumEntityAction.InWorldLeftMouseDown, () => ++calls > 0);
        host.Tick(100);
        int frames = overhaul.FirstPerson.Frames;
        Assert.True(frames > 0);

        host.Chat("Bob", "/downed make Bob");
        // Two ticks let the downed state reach Bob's client before the frame count is sampled.
        host.Ticks(2);
        frames = overhaul.FirstPerson.Frames;
        host.Tick(100);
        host.Act("Bob", EnumEntityAction.InWorldLeftMouseDown, true);
        // While Bob is downed, the first-person frame count does not move and the left click never
        // reaches the subscriber.
        Assert.Equal(frames, overhaul.FirstPerson.Frames);
        Assert.Equal(0, calls);

        host.Chat("Bob", "/downed revive Bob");
        host.Ticks(2);
        host.Act("Bob", EnumEntityAction.InWorldLeftMouseDown, true);
        // After the revive, frames advance again and the click reaches the subscriber once.
        Assert.True(overhaul.FirstPerson.Frames > frames);
        Assert.Equal(1, calls);
    }

    [Fact]
    public void OverhaulMeleeWeaponsExecuteAndExecutingPausesFrames()
    {
        using GameHost host = Harness.Start("{ \"ExecuteHoldSeconds\": 2 }", "overhaullib");
        host.Join("Alice");
        host.Join("Bob");
        host.Chat("Alice", "/downed make Bob");
        host.Give("Alice", new MeleeWeapon { Code = new AssetLocation("falx") });
        host.Look("Alice", "Bob");
        host.SetKeys("Alice", true, GlKeys.LShift, GlKeys.E);
        host.Ticks(3);
        // Holding a Combat Overhaul MeleeWeapon is enough for the execution to start.
        Assert.True(host.Player("Alice").WatchedAttributes.GetBool("executing"));
        var overhaul = host.Client("Alice").GetModSystem<CombatOverhaulSystem>();
        int frames = overhaul.ThirdPerson.Frames;
        host.Tick(100);
        // While Alice is executing, her third-person frame count stays still across a tick.
        Assert.Equal(frames, overhaul.ThirdPerson.Frames);

        var withBehavior = new CollectibleObject { CollectibleBehaviors = new CollectibleBehavior[] { new MeleeWeaponBehavior() } };
        // A plain collectible that carries MeleeWeaponBehavior also counts as an execute weapon.
        Assert.True(host.Server.GetModSystem<DownedModSystem>().IsExecuteWeapon(new ItemStack(withBehavior)));
    }

    [Fact]
    public void WithoutOverhaullibNothingIsPatched()
    {
        using GameHost host = Harness.StartWith(null, "Alice");
        Patches info = Harmony.GetPatchInfo(typeof(FirstPersonAnimationsBehavior).GetMethod("OnFrame"));
        // Either no patch info or info with no prefixes means nothing was added before OnFrame.
        Assert.True(info == null || info.Prefixes.Count == 0);
    }
}
