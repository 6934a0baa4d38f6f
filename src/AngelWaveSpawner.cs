/*
 * Adds a comms console menu option that sends an Angel wave, and spawns that wave. The patch
 * checks research, console power and the save tracker, then builds a label from the tracker's next
 * wave. Choosing the option calls SpawnWave and then advances the tracker. SpawnWave picks a
 * faction, spawns the boss and the escorts at map edges, puts them all under one assault lord and
 * sends a threat letter. The Boss, Escorts and WaveName tables are parallel, so a given index
 * picks the matching boss, escort list and title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI.Group;

namespace Garbenor.MechEVA
{
    internal static class AngelWaves
    {
        /// <summary>
        /// These are PawnKindDef names looked up at spawn time. Wave 1 maps to index 0.
        /// </summary>
        internal static readonly string[] Boss =
        {
            "EVA_PawnKind_Sachiel",
            "EVA_PawnKind_Shamshel",
            "EVA_PawnKind_Ramiel",
            "EVA_PawnKind_Bardiel",
            "EVA_PawnKind_Zeruel"
        };

        /// <summary>
        /// Each entry is a list of escort PawnKindDef names and how many to spawn, in the same
        /// order as Boss. The letter's escort total is the sum of these counts, not the number that
        /// actually spawned.
        /// </summary>
        internal static readonly (string defName, int count)[][] Escorts =
        {
            // Sachiel
            new[]
            {
                ("Mech_Militor",  6),
                ("Mech_Pikeman",  2),
            },
            // Shamshel
            new[]
            {
                ("Mech_Militor",  8),
                ("Mech_Pikeman",  4),
                ("Mech_Scyther",  3),
            },
            // Ramiel
            new[]
            {
                ("Mech_Militor",  10),
                ("Mech_Pikeman",   4),
                ("Mech_Scyther",   4),
                ("Mech_Tesseron",  2),
                ("Mech_CentipedeGunner", 1),
            },
            // Bardiel
            new[]
            {
                ("Mech_Militor",   12),
                ("Mech_Pikeman",    5),
                ("Mech_Scyther",    5),
                ("Mech_Tesseron",   3),
                ("Mech_Centurion",  2),
                ("Mech_CentipedeGunner", 2),
            },
            // Zeruel
            new[]
            {
                ("Mech_Militor",    20),
                ("Mech_Pikeman",     6),
                ("Mech_Scyther",     8),
                ("Mech_Tesseron",    4),
                ("Mech_Centurion",   3),
                ("Mech_CentipedeGunner",  4),
                ("Mech_CentipedeBurner",  2),
                ("Mech_Diabolus",    1),
            },
        };

        internal static readonly string[] WaveName =
        {
            "Pattern Blue — Third Angel",
            "Code 4 — Fourth Angel",
            "Operation Yashima — Fifth Angel",
            "Hazard Pattern — Seventh Angel",
            "Critical Alert — Fourteenth Angel"
        };

        /// <summary>
        /// Turns a 1-based wave into a table index clamped to 0..4. Wave 1 gives 0, wave 0 or less
        /// gives 0, and wave 9 gives min(8, 4) = 4.
        /// </summary>
        internal static int ClampedIndex(int wave)
            => Math.Min(Math.Max(wave - 1, 0), Boss.Length - 1);
    }

    /// <summary>
    /// Postfix on the console's float menu, so the game's own options are kept and the Angel option
    /// is added after them.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Building_CommsConsole), nameof(Building_CommsConsole.GetFloatMenuOptions))]
    public static class Patch_CommsConsole_AngelSummon
    {
        static void Postfix(
            Building_CommsConsole __instance,
            Pawn myPawn,
            ref IEnumerable<FloatMenuOption> __result)
        {
            // The result is materialised into a list so options can be appended and assigned back.
            // A null result becomes an empty list.
            var opts = (__result ?? Enumerable.Empty<FloatMenuOption>()).ToList();

            var researchProj = DefDatabase<ResearchProjectDef>
                                   .GetNamedSilentFail("EVA_EvangelionProject");
            // Without the finished research, the option is added with a null action, which shows
            // it but leaves it disabled.
            if (researchProj == null || !researchProj.IsFinished)
            {
                opts.Add(new FloatMenuOption(
                    "NERV Pattern Blue [requires Evangelion Project research]", null));
                __result = opts;
                return;
            }

            var power = __instance.TryGetComp<CompPowerTrader>();
            // A powered-off console adds nothing at all. A console with no power comp is treated
            // as powered.
            if (power != null && !power.PowerOn) { __result = opts; return; }

            var tracker = Current.Game.GetComponent<AngelWaveTracker>();
            if (tracker == null) { __result = opts; return; }

            // The wave is read while the menu is built and captured by the action below, so the
            // wave sent is the one the label showed.
            int wave = tracker.NextWave;
            int waveIdx = AngelWaves.ClampedIndex(wave);

            string label = wave <= 5
                ? $"NERV: Transmit Pattern Blue — Wave {wave} ({AngelWaves.WaveName[waveIdx]})"
                : $"NERV: Transmit Pattern Blue — Repeat ({AngelWaves.WaveName[waveIdx]})";

            // The count advances after SpawnWave returns, even when SpawnWave logged an error and
            // spawned nothing.
            opts.Add(new FloatMenuOption(label, () =>
            {
                AngelWaveSpawner.SpawnWave(wave, myPawn.Map);
                tracker.RecordSummon();
            }));

            __result = opts;
        }
    }

    public static class AngelWaveSpawner
    {
        /// <summary>
        /// The boss must exist as a def or nothing spawns. A boss that fails to generate still lets
        /// its escorts spawn.
        /// </summary>
        public static void SpawnWave(int wave, Map map)
        {
            int idx = AngelWaves.ClampedIndex(wave);

            // Faction order is the Angel faction if its def and an instance exist, then the base
            // Mechanoid faction, and otherwise the wave is abandoned.
            var factionDef = DefDatabase<FactionDef>.GetNamedSilentFail("EVA_Faction_Angels");
            Faction faction = factionDef != null
                ? Find.FactionManager.FirstFactionOfDef(factionDef)
                : null;

            if (faction == null)
                faction = Find.FactionManager.FirstFactionOfDef(FactionDefOf.Mechanoid);

            if (faction == null)
            {
                Log.Error("[MechEVA] AngelWaveSpawner: no faction available.");
                return;
            }

            var allSpawned = new List<Pawn>();

            var bossKind = DefDatabase<PawnKindDef>.GetNamedSilentFail(AngelWaves.Boss[idx]);
            if (bossKind == null)
            {
                Log.Error($"[MechEVA] Boss PawnKindDef '{AngelWaves.Boss[idx]}' not found.");
                return;
            }
            Pawn boss = TrySpawnPawn(bossKind, faction, map);
            if (boss != null) allSpawned.Add(boss);

            // Each missing escort def is skipped with a warning, and the remaining escorts still
            // spawn.
            foreach (var (escortDefName, count) in AngelWaves.Escorts[idx])
            {
                var kind = DefDatabase<PawnKindDef>.GetNamedSilentFail(escortDefName);
                if (kind == null)
                {
                    Log.Warning($"[MechEVA] Escort PawnKindDef '{escortDefName}' not found — skipping.");
                    continue;
                }
                for (int i = 0; i < count; i++)
                {
                    Pawn pawn = TrySpawnPawn(kind, faction, map);
                    if (pawn != null) allSpawned.Add(pawn);
                }
            }

            // Returning here avoids making a lord with no pawns and indexing allSpawned[0] in the
            // letter.
            if (allSpawned.Count == 0)
            {
                Log.Error("[MechEVA] No pawns were spawned for Angel wave.");
                return;
            }

            // One lord drives every spawned pawn, boss and escorts alike, in a single colony
            // assault.
            LordMaker.MakeNewLord(
                faction,
                new LordJob_AssaultColony(faction),
                map,
                allSpawned);

            string bossName  = bossKind.label.CapitalizeFirst();
            string waveName  = AngelWaves.WaveName[idx];
            // For Sachiel this is 6 + 2 = 8, taken from the table whatever actually spawned.
            int totalCount   = AngelWaves.Escorts[idx].Sum(e => e.count);

            Find.LetterStack.ReceiveLetter(
                "NERV ALERT — PATTERN BLUE",
                $"Signal transmitted.\n\n" +
                $"{bossName} — {waveName} — is inbound with {totalCount} mechanoid escorts.\n\n" +
                $"Wave {wave}. Prepare your defences. Do not let it reach the colony core.\n\n" +
                $"WARNING: Angels self-destruct on death. Sachiel core detonation radius: 14 tiles at 280 Bomb damage. " +
                $"Zeruel warhead: 12 tile blast. Clear your units before the kill shot.",
                LetterDefOf.ThreatBig,
                new LookTargets(allSpawned[0]));
        }

        /// <summary>
        /// Generates one adult pawn of the kind and spawns it on this map. It returns null, after
        /// logging, on any exception.
        /// </summary>
        private static Pawn TrySpawnPawn(PawnKindDef kind, Faction faction, Map map)
        {
            try
            {
                // Each pawn looks for its own entry cell, so a wave can arrive spread over several
                // edges. If no entry cell is found, any edge cell is used.
                if (!RCellFinder.TryFindRandomPawnEntryCell(
                        out IntVec3 cell, map,
                        CellFinder.EdgeRoadChance_Animal))
                    cell = CellFinder.RandomEdgeCell(map);

                PawnGenerationRequest request = new PawnGenerationRequest(
                    kind: kind,
                    faction: faction,
                    context: PawnGenerationContext.NonPlayer,
                    tile: -1,
                    forceGenerateNewPawn: true,
                    canGeneratePawnRelations: false,
                    mustBeCapableOfViolence: true,
                    colonistRelationChanceFactor: 0f,
                    fixedBiologicalAge: null,
                    fixedChronologicalAge: null,
                    fixedGender: null,
                    fixedLastName: null,
                    fixedBirthName: null,
                    fixedTitle: null,
                    fixedIdeo: null,
                    forceNoIdeo: false,
                    forceDead: false,
                    developmentalStages: DevelopmentalStage.Adult);

                Pawn pawn = PawnGenerator.GeneratePawn(request);
                GenSpawn.Spawn(pawn, cell, map);
                return pawn;
            }
            catch (Exception ex)
            {
                Log.Error($"[MechEVA] Failed to spawn {kind.defName}: {ex.Message}");
                return null;
            }
        }
    }
}
