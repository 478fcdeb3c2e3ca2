/*
 * Stand-in for the two calls of HarmonyX that Lib.Harmony, the real patch library used here,
 * lacks: PatchAll(Type) patches the one annotated class, UnpatchSelf removes every patch made
 * under this Harmony's id. Both hand on to Lib.Harmony.
 */
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
