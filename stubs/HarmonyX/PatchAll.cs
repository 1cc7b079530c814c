/*
 * Stand-in for HarmonyX's Harmony.PatchAll(Type), BepInEx's fork's way to apply one patch class;
 * Lib.Harmony lacks it, so this extension hands on to Lib.Harmony's class processor.
 */
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) { harmony.CreateClassProcessor(type).Patch(); }
    }
}
