// Stands in for the two HarmonyX members that Lib.Harmony lacks.
using System;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Takes off every patch made with this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }

        /// <summary>HarmonyX's six slots; the finalizer goes on as a finalizer.</summary>
        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix,
                                       HarmonyMethod postfix, HarmonyMethod transpiler, HarmonyMethod finalizer,
                                       HarmonyMethod ilmanipulator)
        {
            if (ilmanipulator != null)
                throw new NotSupportedException("IL manipulators are not supported by Lib.Harmony.");
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }
    }
}
