using HarmonyLib;
using Vintagestory.API.Common;
using Xunit;

namespace Downed.Tests;

public class BuildTests
{
    [Fact]
    public void ClientPatchesApplyAndTurnOffTheGamesRevival()
    {
        var harmony = new Harmony("downed");
        harmony.PatchAll(typeof(DownedModSystem).Assembly);
        try
        {
            Assert.Equal(-1, new EntityPlayer().RevivableIngameHoursLeft());
        }
        finally
        {
            harmony.UnpatchAll("downed");
        }
    }
}
