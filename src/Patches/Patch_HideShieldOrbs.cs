/*
 * Controls whether CompProjectileInterceptor's PostDraw runs for the three EVA unit defs. The
 * interceptor type, its PostDraw method, and an Active property or a hit-point field are found by
 * name at startup. A prefix then decides, for each draw, whether the original drawing runs.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Verse;

namespace Garbenor.MechEVA.Patches
{
    /// <summary>
    /// Suppresses CompProjectileInterceptor's visible shimmer orb ring on EVA units
    /// while keeping the blocking zone functional.
    ///
    /// A Harmony prefix on PostDraw returns false for EVA mechanoids, skipping the
    /// orb drawing. Interception itself is untouched, so the blocking mechanic is unaffected.
    /// </summary>
    public static class Patch_HideShieldOrbs
    {
        /// <summary>
        /// Matched exactly against the parent pawn's def name.
        /// </summary>
        private static readonly string[] EVAMechDefs =
        {
            "EVA_UnitZero", "EVA_UnitOne", "EVA_UnitTwo"
        };

        /// <summary>
        /// Both members are cached once in Apply and read by the prefix on every draw. Either may
        /// be null.
        /// </summary>
        private static FieldInfo _hitPointsField;
        private static PropertyInfo _activeProp;

        public static void Apply(Harmony harmony)
        {
            // CompProjectileInterceptor lives in the game assembly — search all assemblies by name
            Type compType =
                AccessTools.TypeByName("RimWorld.CompProjectileInterceptor") ??
                AccessTools.TypeByName("CompProjectileInterceptor");

            if (compType == null)
            {
                Log.Warning("[MechEVA] CompProjectileInterceptor type not found — orb patch skipped.");
                return;
            }

            // PostDraw draws the interceptor's orb and range globe
            var postDraw = AccessTools.Method(compType, "PostDraw");
            if (postDraw == null)
            {
                Log.Warning("[MechEVA] PostDraw not found — orb patch skipped.");
                return;
            }

            // Cache the member we use to detect a broken (depleted-HP) dome
            _hitPointsField = AccessTools.Field(compType, "currentHitPoints")
                           ?? AccessTools.Field(compType, "hitPoints");

            // When Active is false we skip the orb drawing; when it is true we let the original draw.
            _activeProp = AccessTools.Property(compType, "Active");

            harmony.Patch(postDraw,
                prefix: new HarmonyMethod(typeof(Patch_HideShieldOrbs), nameof(Prefix_PostDraw)));
            Log.Message("[MechEVA] Shield orb suppression patch applied (orbs hidden, bubble kept).");
        }

        /// <summary>
        /// Returns false (skip original) when this CompProjectileInterceptor belongs to an
        /// EVA mechanoid, suppressing orb and globe rendering.
        /// </summary>
        private static bool Prefix_PostDraw(ThingComp __instance)
        {
            // A comp whose parent is not a pawn draws as usual.
            var pawn = __instance?.parent as Pawn;
            if (pawn == null) return true; // not a pawn — allow original

            string defName = pawn.def?.defName ?? string.Empty;
            bool isEVA = false;
            foreach (var evaDef in EVAMechDefs)
                if (defName == evaDef) { isEVA = true; break; }

            if (!isEVA) return true; // allow original for all other mechs

            // If Active exists, it alone decides: true draws, and false or a non-bool value skips
            // drawing. Only without Active does the hit-point field decide, where any positive
            // float or int draws.
            if (_activeProp != null)
            {
                var activeVal = _activeProp.GetValue(__instance);
                if (activeVal is bool active && active)
                    return true; // Active == true → let the original draw
            }
            else if (_hitPointsField != null)
            {
                var hp = _hitPointsField.GetValue(__instance);
                if (hp is float hpF && hpF > 0f) return true;
                if (hp is int   hpI && hpI > 0) return true;
            }

            // This is also reached for EVA pawns when neither member was found.
            return false; // skip the original entirely → no orb, no globe
        }
    }
}
