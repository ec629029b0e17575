/*
 * Rewrites a method's IL so each call to Entity.GetInterface<IMountable> goes to MountableOrNull
 * instead, which yields null for players. NeedsPatch reports whether a method body holds such a
 * call, and Transpiler swaps each one in place.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Downed
{
    public static class TeleporterMountPatch
    {
        public static bool NeedsPatch(MethodBase method)
        {
            if (method == null) return false;
            foreach (var instruction in PatchProcessor.ReadMethodBody(method))
            {
                if (IsGetMountable(instruction.Value)) return true;
            }
            return false;
        }

        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo replacement = AccessTools.Method(typeof(TeleporterMountPatch), nameof(MountableOrNull));
            foreach (var instruction in instructions)
            {
                if (IsGetMountable(instruction.operand))
                {
                    // The opcode becomes Call because the replacement is static and takes the
                    // receiver entity already on the stack as its argument.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                }
                yield return instruction;
            }
        }

        public static IMountable MountableOrNull(Entity entity)
        {
            // Players never count as mountable here, so patched code treats them as not mountable.
            if (entity is EntityPlayer) return null;
            return entity.GetInterface<IMountable>();
        }

        private static bool IsGetMountable(object operand)
        {
            return operand is MethodInfo method &&
                method.Name == nameof(Entity.GetInterface) &&
                method.IsGenericMethod &&
                method.GetGenericArguments() is Type[] args &&
                args.Length == 1 &&
                args[0] == typeof(IMountable);
        }
    }
}
