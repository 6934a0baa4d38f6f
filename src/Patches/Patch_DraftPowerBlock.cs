/*
 * Harmony patches tie drafting to suit power for pawns that carry a component whose type name is
 * CompMechSuit, reading it through reflection. A prefix on the Drafted setter blocks drafting when
 * the suit reports no power and warns when the battery is at or below 15%. A postfix on Pawn.Tick
 * undrafts drafted suits that lose power, and it drains extra battery with periodic warnings while
 * they run at emergency level. The setter prefix and the tick postfix share the same lookup
 * helpers.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace Garbenor.MechEVA.Patches
{
    /// <summary>
    /// Prevents EVA units from going on Draft if they lack power.
    /// When drafted, if power runs out mid-combat, the EVA is undrafted automatically.
    /// </summary>
    public static class Patch_DraftPowerBlock
    {
        /// <summary>
        /// Compared against battery / maxBattery, so 0.15 means 15% of maximum. Reaching that
        /// fraction exactly also counts as emergency.
        /// </summary>
        private const float EmergencyThreshold = 0.15f; // 15% - trigger emergency warning
        private const float EmergencyDrainPerTick = 0.5f; // Drains emergency battery when drafted
        private const int WarnIntervalTicks = 300;
        /// <summary>
        /// Shared by every suit pawn, not kept per pawn. With two suits at emergency level, the
        /// counter rises twice per tick and warnings come about every 150 ticks.
        /// </summary>
        private static int _warnTick = 0;

        /// <summary>
        /// Either target may be missing. The setter logs a warning when absent, and the tick patch
        /// is skipped silently.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            // Patch the draft setter
            var setter = AccessTools.PropertySetter(typeof(Pawn_DraftController), "Drafted");
            if (setter != null)
            {
                harmony.Patch(setter,
                    prefix: new HarmonyMethod(typeof(Patch_DraftPowerBlock), nameof(Prefix_SetDrafted)));
                Log.Message("[MechEVA] Draft/power patch applied via Pawn_DraftController.set_Drafted.");
            }
            else
            {
                Log.Warning("[MechEVA] Pawn_DraftController.set_Drafted not found — draft/power patch skipped.");
            }

            // Also patch the pawn tick so power loss during combat undrafts the pawn
            var tickMethod = AccessTools.Method(typeof(Pawn), "Tick");
            if (tickMethod != null)
            {
                harmony.Patch(tickMethod,
                    postfix: new HarmonyMethod(typeof(Patch_DraftPowerBlock), nameof(Postfix_PawnTick)));
            }
        }

        /// <summary>
        /// Returning false skips the original setter, so the pawn stays undrafted.
        /// </summary>
        private static bool Prefix_SetDrafted(Pawn_DraftController __instance, bool value)
        {
            if (!value) return true; // Allow undrafting always

            var pawn = __instance.pawn;
            if (pawn == null) return true;

            // Check if this is an EVA mech with a power comp
            var (comp, battery, maxBattery) = GetMechPowerInfo(pawn);
            // Pawns without the suit component draft normally.
            if (comp == null) return true;

            bool hasPower = GetHasPower(comp);

            if (!hasPower)
            {
                Messages.Message(
                    $"{pawn.LabelShortCap}: No power. Entry plug cannot engage.",
                    pawn,
                    MessageTypeDefOf.RejectInput,
                    historical: false);
                return false; // Block draft
            }

            // Warn if running on emergency only (at or below 15%)
            if (maxBattery > 0f && battery / maxBattery <= EmergencyThreshold)
            {
                Messages.Message(
                    $"{pawn.LabelShortCap}: WARNING — Emergency internal power only. Battery critical. EVA will shut down imminently.",
                    pawn,
                    MessageTypeDefOf.CautionInput,
                    historical: false);
            }

            return true;
        }

        /// <summary>
        /// Runs on every pawn tick, so non-drafted pawns and pawns without the suit leave early.
        /// </summary>
        private static void Postfix_PawnTick(Pawn __instance)
        {
            var pawn = __instance;
            if (pawn == null || !pawn.Drafted) return;

            var (comp, battery, maxBattery) = GetMechPowerInfo(pawn);
            if (comp == null) return;

            bool hasPower = GetHasPower(comp);

            // If power has run out while drafted, undraft
            if (!hasPower)
            {
                // Setting false goes back through Prefix_SetDrafted, which always lets undrafting
                // through.
                pawn.drafter.Drafted = false;
                Messages.Message(
                    $"{pawn.LabelShortCap}: Power lost. EVA shut down.",
                    pawn,
                    MessageTypeDefOf.NegativeEvent,
                    historical: false);
            }
            // Emergency power drain while drafted (only at or below 15%)
            else if (maxBattery > 0f && battery / maxBattery <= EmergencyThreshold)
            {
                // The percent in the warning uses the battery read before this drain. The cast
                // truncates, so 0.149 shows as 14%.
                DrainBattery(comp, EmergencyDrainPerTick);
                _warnTick++;

                if (_warnTick >= WarnIntervalTicks)
                {
                    _warnTick = 0;
                    Messages.Message(
                        $"{pawn.LabelShortCap}: Emergency power — " +
                        $"{(int)((battery / maxBattery) * 100f)}% battery remaining.",
                        pawn,
                        MessageTypeDefOf.CautionInput,
                        historical: false);
                }
            }
        }

        /// <summary>
        /// Returns (null, 0, 0) when no CompMechSuit is present. Either value is 0 when none of its
        /// candidate names holds a float.
        /// </summary>
        private static (object comp, float battery, float maxBattery) GetMechPowerInfo(Pawn pawn)
        {
            var comp = pawn.AllComps?.FirstOrDefault(c => c.GetType().Name == "CompMechSuit");
            if (comp == null) return (null, 0f, 0f);

            var type = comp.GetType();
            float battery    = GetFloat(comp, type,
                                new[] { "TotalBattery", "CurrentBattery", "battery" });
            float maxBattery = GetFloat(comp, type,
                                new[] { "TotalMaxBattery", "MaxBattery", "maxBattery" });

            return (comp, battery, maxBattery);
        }

        /// <summary>
        /// Tries each name in order, checking the property first and then the field, and returns
        /// the first float found. If none match, it returns 0, which turns off the emergency checks
        /// because maxBattery must be above 0.
        /// </summary>
        private static float GetFloat(object obj, Type type, params string[] names)
        {
            foreach (var name in names)
            {
                var prop = type.GetProperty(name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (prop != null && prop.GetValue(obj) is float val) return val;

                var field = type.GetField(name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null && field.GetValue(obj) is float fval) return fval;
            }
            return 0f;
        }

        /// <summary>
        /// Reads only a public instance HasPower property. A component without one is treated as
        /// powered, so it never blocks drafting.
        /// </summary>
        private static bool GetHasPower(object comp)
        {
            // Check HasPower property first
            var prop = comp.GetType().GetProperty("HasPower",
                BindingFlags.Public | BindingFlags.Instance);
            if (prop != null) return (bool)(prop.GetValue(comp) ?? true);
            return true; // assume power present if we can't check
        }

        /// <summary>
        /// Prefers the component's own DrainBattery method. Otherwise it lowers the first float
        /// field found among the names, clamped at 0, and stops after that one field.
        /// </summary>
        private static void DrainBattery(object comp, float amount)
        {
            var type   = comp.GetType();
            var method = type.GetMethod("DrainBattery",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (method != null)
                method.Invoke(comp, new object[] { amount });
            else
            {
                // Direct field manipulation fallback
                foreach (var name in new[] { "battery", "currentBattery", "Battery" })
                {
                    var field = type.GetField(name,
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (field != null && field.GetValue(comp) is float cur)
                    {
                        field.SetValue(comp, Math.Max(0f, cur - amount));
                        break;
                    }
                }
            }
        }
    }
}
