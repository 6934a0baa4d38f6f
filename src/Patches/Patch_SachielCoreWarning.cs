/*
 * Sends a one-time NERV letter when a Sachiel pawn's summary health falls to 30% or lower. The
 * postfix runs after damage to every Thing, and anything that is not a living pawn of that def is
 * filtered out first.
 */
using System;
using System.Collections.Generic;
using Verse;
using HarmonyLib;
using RimWorld;

namespace Garbenor.MechEVA.Patches
{
    /// <summary>
    /// Patches Thing.PostApplyDamage to send a one-time NERV warning when
    /// Sachiel's health falls to 30% or lower, alerting the player to the core detonation
    /// threat before the pawn actually dies.
    /// </summary>
    [HarmonyPatch(typeof(Thing), nameof(Thing.PostApplyDamage))]
    public static class Patch_SachielCoreWarning
    {
        /// <summary>
        /// Holds the thing IDs already warned. It is static and not saved, so after a reload a
        /// damaged Sachiel can warn again on its next hit.
        /// </summary>
        private static readonly HashSet<int> _warned      = new HashSet<int>();
        private const float WarningHpFraction = 0.30f;

        static void Postfix(Thing __instance)
        {
            if (!(__instance is Pawn pawn)) return;
            if (pawn.def?.defName != "EVA_Angel_Sachiel") return;
            if (pawn.Dead || pawn.Destroyed) return;

            int id = pawn.thingIDNumber;
            if (_warned.Contains(id)) return;

            // A pawn's damage falls on its body parts, so its health is read from the summary.
            // Exactly 0.30 is not above the threshold, so the warning fires.
            float hp = pawn.health.summaryHealth.SummaryHealthPercent;
            if (hp > WarningHpFraction) return;

            // The ID is recorded before the letter is sent, so further hits on the same pawn
            // return early.
            _warned.Add(id);

            Find.LetterStack.ReceiveLetter(
                "NERV ALERT — SACHIEL CRITICAL",
                "Sachiel's biological structure has sustained critical damage.\n\n" +
                "Internal core destabilisation detected. Self-destruct sequence initialising.\n\n" +
                "CLEAR THE BLAST ZONE IMMEDIATELY.\n\n" +
                "Detonation radius: 14 tiles. 280 Bomb damage. Do not allow units or colonists " +
                "to remain within range of the target.",
                LetterDefOf.ThreatBig,
                new LookTargets(pawn));
        }
    }
}
