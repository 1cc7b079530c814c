/*
 * Harmony patches route player damage, player sight, Sosig start-up and Sosig link damage through
 * static switches that other code sets. The player-hit prefix reads Paused, Active, Invulnerable
 * and Status in that order. The berserk prefix scales a melee Damage before SosigLink applies it.
 * The Sosig finalizer collects failed instances in Failed for later replacement.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using DoomLoader.Doom;
using FistVR;
using HarmonyLib;
using UnityEngine;

namespace DoomLoader.Unity
{
    [HarmonyPatch(typeof(FVRPlayerBody), "RegisterPlayerHit")]
    public static class ArmorPatch
    {
        public static DoomPlayerStatus Status;
        public static bool Active;
        public static bool Invulnerable;
        public static bool Paused;

        static bool Prefix(FVRPlayerBody __instance, ref float __0)
        {
            // paused = no damage at all.
            if (Paused && __0 > 0f) { __0 = 0f; return false; }
            if (!Active || __0 <= 0f) return true;
            if (Invulnerable) { __0 = 0f; return false; }
            if (Status == null) return true;

            float maxHp = __instance.GetMaxHealthPlayerRaw();
            if (maxHp <= 0f) return true;

            // Armor soaks part of the hit, scaled to the player's health pool.
            float absorbed = Status.Absorb(__0, maxHp / 100f);
            __0 -= absorbed;
            return true;
        }
    }

    [HarmonyPatch(typeof(FVRPlayerBody), "PlayerEntityUpdate")]
    public static class InvisibilityPatch
    {
        public static bool Invisible;

        static void Postfix(List<AIEntity> ___PlayerEntities)
        {
            // While invisible, every player entity gets a raised visibility multiplier.
            if (!Invisible || ___PlayerEntities == null) return;
            foreach (var ae in ___PlayerEntities)
                if (ae != null) ae.VisibilityMultiplier = 2.2f;
        }
    }

    // Records every Sosig whose Init throws, so it can be replaced later.
    [HarmonyPatch(typeof(Sosig), "Init")]
    public static class SosigInitWatch
    {
        public static ManualLogSource Log;
        public static readonly HashSet<Sosig> Failed = new HashSet<Sosig>();
        static int _logged;

        static Exception Finalizer(Sosig __instance, Exception __exception)
        {
            if (__exception != null && __instance != null)
            {
                Failed.Add(__instance);
                // The post-increment caps the warnings at the first three failures; later ones are
                // still added to Failed.
                if (_logged++ < 3 && Log != null)
                    Log.LogWarning("A Sosig failed to start (" + __exception.GetType().Name + ": " + __exception.Message
                        + "); AI manager " + (GM.CurrentAIManager == null ? "MISSING" : "present")
                        + ". It will be replaced.\n" + __exception.StackTrace);
            }
            // Returning the exception unchanged lets it propagate, so the finalizer only observes.
            return __exception;
        }
    }

    // BERSERK multiplies melee damage ten-fold. Sosig damage lands on SosigLink.Damage.
    [HarmonyPatch(typeof(SosigLink), "Damage")]
    public static class BerserkPatch
    {
        public static bool Berserk;
        public const float Multiplier = 10f;

        static void Prefix(Damage __0)
        {
            if (!Berserk || __0 == null || __0.Class != Damage.DamageClass.Melee) return;
            __0.Dam_Blunt *= Multiplier;
            __0.Dam_Cutting *= Multiplier;
            __0.Dam_Piercing *= Multiplier;
            __0.Dam_TotalKinetic *= Multiplier;
        }
    }
}
