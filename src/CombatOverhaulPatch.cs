/*
 * Finds the library's assemblies by name and, in each one, uses reflection to look up up to three
 * methods and attach Harmony prefixes to them. Both animation OnFrame methods share
 * SkipWhileDowned, and the action dispatcher gets BlockActionsWhileDowned. Both prefixes end in
 * ShouldSuppress, which reads the "downed" and "executing" watched attributes. Apply keeps the
 * client API in a static field because the input prefix receives no entity and must look up the
 * local player itself; Remove unpatches by Harmony id and clears that field.
 */
using System;
using System.Linq;
using HarmonyLib;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Downed;

// Optional compatibility with the Overhaul library. While the local player is downed or executing,
// its first and third person animation behaviors skip their frame and its action listener stops
// dispatching input. Nothing is patched when the library is not loaded.
public static class CombatOverhaulPatch
{
    private const string HarmonyId = "downed.overhaullib";

    private static readonly string[] OverhaulAssemblyNames =
    {
        "overhaullib",
        "OverhaullibLegacyCompat"
    };

    private static Harmony harmony;
    private static ICoreClientAPI capi;

    public static void Apply(ICoreClientAPI api)
    {
        // Names are compared ignoring case, so the main assembly and its legacy-compat assembly
        // both match; with neither loaded, Apply returns before storing capi or creating the
        // Harmony instance, and Remove then has nothing to unpatch.
        Assembly[] overhaulAssemblies = AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => OverhaulAssemblyNames.Contains(assembly.GetName().Name, StringComparer.OrdinalIgnoreCase))
            .ToArray();
        if (overhaulAssemblies.Length == 0)
        {
            return;
        }

        capi = api;
        harmony = new Harmony(HarmonyId);

        var skip = new HarmonyMethod(typeof(CombatOverhaulPatch), nameof(SkipWhileDowned));
        var gate = new HarmonyMethod(typeof(CombatOverhaulPatch), nameof(BlockActionsWhileDowned));
        // This exact parameter list selects one OnFrame overload; if a type lacks it, GetMethod
        // returns null and that patch is skipped instead of throwing.
        var parameters = new[] { typeof(Entity), typeof(ElementPose), typeof(AnimatorBase) };

        foreach (Assembly assembly in overhaulAssemblies)
        {
            Type firstPerson = assembly.GetType("CombatOverhaul.Animations.FirstPersonAnimationsBehavior");
            Type thirdPerson = assembly.GetType("CombatOverhaul.Animations.ThirdPersonAnimationsBehavior");

            MethodInfo firstTarget = firstPerson?.GetMethod("OnFrame", parameters);
            MethodInfo thirdTarget = thirdPerson?.GetMethod("OnFrame", parameters);
            if (firstTarget != null)
            {
                harmony.Patch(firstTarget, prefix: skip);
            }
            if (thirdTarget != null)
            {
                harmony.Patch(thirdTarget, prefix: skip);
            }

            // CallSubscriptions is non-public, so Instance | NonPublic is required; the
            // null-conditional leaves inputTarget null when this assembly has no ActionListener
            // type.
            MethodInfo inputTarget = assembly.GetType("CombatOverhaul.Inputs.ActionListener")
                ?.GetMethod("CallSubscriptions", BindingFlags.Instance | BindingFlags.NonPublic,
                            null, new[] { typeof(EnumEntityAction) }, null);
            if (inputTarget != null)
            {
                harmony.Patch(inputTarget, prefix: gate);
            }
        }
    }

    public static void Remove()
    {
        // Passing the id removes only patches owned by this Harmony id, not other mods' patches on
        // the same methods.
        harmony?.UnpatchAll(HarmonyId);
        capi = null;
    }

    /// <summary>
    /// Harmony binds __0 to the patched method's first argument, the entity; returning false skips
    /// the original OnFrame for this frame.
    /// </summary>
    private static bool SkipWhileDowned(Entity __0)
    {
        return !ShouldSuppress(__0);
    }

    // Stops Overhaul's action dispatch for the local player while downed or executing.
    private static bool BlockActionsWhileDowned(ref bool __result)
    {
        // With no client API or no local player the entity is null, ShouldSuppress returns false,
        // and returning true lets the original dispatch run.
        if (!ShouldSuppress(capi?.World?.Player?.Entity))
        {
            return true;
        }

        // Because the original is skipped, __result becomes its return value, so callers see the
        // dispatch report false.
        __result = false;
        return false;
    }

    private static bool ShouldSuppress(Entity entity)
    {
        // A null entity or attribute tree counts as not suppressed, so the patched methods run
        // normally.
        if (entity?.WatchedAttributes == null)
        {
            return false;
        }

        return entity.WatchedAttributes.GetBool("downed")
               || entity.WatchedAttributes.GetBool("executing");
    }
}
