/*
 * Jobs 1 to 4: the mod's start, the comms console's Angel option, the wave's arrival and the wave
 * order kept with the save.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI.Group;
using Xunit;
using static Garbenor.MechEVA.Tests.TestGame;

namespace Garbenor.MechEVA.Tests
{
    public class WaveTests
    {
        private static readonly string[] ConsoleOwnOptions = { "Call Outlander union", "Call Gentle tribe" };

        [Fact]
        public void Startup_PatchesAllFiveTargets()
        {
            New();
            var targets = new[]
            {
                AccessTools.Method(typeof(Building_CommsConsole), nameof(Building_CommsConsole.GetFloatMenuOptions)),
                AccessTools.Method(typeof(Thing), nameof(Thing.PostApplyDamage)),
                AccessTools.Method(typeof(CompProjectileInterceptor), nameof(CompProjectileInterceptor.PostDraw)),
                AccessTools.PropertySetter(typeof(Pawn_DraftController), nameof(Pawn_DraftController.Drafted)),
                AccessTools.Method(typeof(Pawn), nameof(Pawn.Tick)),
            };
            // Each of the five patched methods must list the mod's Harmony id among its patch
            // owners.
            Assert.All(targets, target => Assert.Contains("Garbenor.MechEVA", Harmony.GetPatchInfo(target).Owners));
            Assert.Contains("[MechEVA] Harmony patches applied — Angel wave system active.", Log.Lines);
        }

        private static (Building_CommsConsole console, Pawn colonist) ConsoleAndColonist()
        {
            var console = (Building_CommsConsole)GenSpawn.Spawn(
                ThingMaker.MakeThing(Def<ThingDef>("CommsConsole")), new IntVec3(15, 0, 15), Current.Game.Maps[0]);
            // The colonist is placed one cell south of the console so it can use it.
            return (console, Spawn("Colonist", 15, 14));
        }

        [Fact]
        public void ConsoleOption_SendsWaveAndAdvancesTracker()
        {
            Map map = New();
            var (console, colonist) = ConsoleAndColonist();
            Find.ResearchManager.FinishProject(Def<ResearchProjectDef>("EVA_EvangelionProject"));

            var options = console.GetFloatMenuOptions(colonist).ToList();
            // The console's own two options come first, and the mod's wave option is added after
            // them.
            Assert.Equal(ConsoleOwnOptions, options.Take(2).Select(o => o.Label));
            Assert.EndsWith("Wave 1 (Pattern Blue — Third Angel)", options[2].Label);
            // Running the option's action calls the wave in at once.
            options[2].action();

            // Wave 1 brings in 9 mechanoid pawns, and the tracker moves on to wave 2.
            Assert.Equal(9, map.things.OfType<Pawn>().Count(p => p.Faction == Mechanoids));
            Assert.Equal(2, Current.Game.GetComponent<AngelWaveTracker>().NextWave);
        }

        [Fact]
        public void ConsoleOption_DisabledWithoutResearch_AbsentWithoutPower()
        {
            New();
            var (console, colonist) = ConsoleAndColonist();
            var locked = console.GetFloatMenuOptions(colonist).ToList();
            // Without the research the option is still listed as a third entry, but disabled and
            // labelled with why.
            Assert.Equal(3, locked.Count);
            Assert.True(locked[2].Disabled);
            Assert.Contains("requires Evangelion Project research", locked[2].Label);

            Find.ResearchManager.FinishProject(Def<ResearchProjectDef>("EVA_EvangelionProject"));
            console.GetComp<CompPowerTrader>().PowerOn = false;
            // With power off the mod's option disappears, leaving only the console's own two.
            Assert.Equal(ConsoleOwnOptions, console.GetFloatMenuOptions(colonist).Select(o => o.Label));
        }

        [Fact]
        public void WaveOne_SachielAndEightEscortsUnderOneAssaultLord()
        {
            Map map = New();
            AngelWaveSpawner.SpawnWave(1, map);

            var pawns = map.things.OfType<Pawn>().ToList();
            // Kinds appear in this order with counts 1, 6 and 2, making Sachiel plus 8 escorts.
            Assert.Equal(new[] { "Sachiel", "Militor", "Pikeman" }, pawns.Select(p => p.LabelShortCap).Distinct());
            Assert.Equal(new[] { 1, 6, 2 }, pawns.GroupBy(p => p.kindDef).Select(g => g.Count()));
            // On the 30 by 30 map the edge cells have x or z equal to 0 or 29, so each pawn
            // arrives at the map edge.
            Assert.All(pawns, p => Assert.True(p.Position.x is 0 or 29 || p.Position.z is 0 or 29));
            Lord lord = Assert.Single(map.lords);
            Assert.IsType<LordJob_AssaultColony>(lord.LordJob);
            // One assault lord owns every spawned pawn, in the same order they sit on the map.
            Assert.Equal(pawns, lord.ownedPawns);
            Letter letter = Assert.Single(Find.LetterStack.LettersListForReading);
            Assert.Same(LetterDefOf.ThreatBig, letter.def);
        }

        [Fact]
        public void Wave_ErrorPaths()
        {
            Map map = New();
            // Log lines are counted first so the checks below see only what this test logged.
            int logged = Log.Lines.Count;
            PawnKindDef sachiel = Def<PawnKindDef>("EVA_PawnKind_Sachiel"), pikeman = Def<PawnKindDef>("Mech_Pikeman");
            // Each removed def is added back right after the call so later steps and tests can
            // still find it.
            DefDatabase<PawnKindDef>.Remove(sachiel);
            AngelWaveSpawner.SpawnWave(1, map);
            DefDatabase<PawnKindDef>.Add(sachiel);
            // A missing boss stops the whole wave: nothing spawns and an error is logged.
            Assert.Empty(map.things);
            Assert.Equal("Error: [MechEVA] Boss PawnKindDef 'EVA_PawnKind_Sachiel' not found.", Log.Lines[logged]);

            DefDatabase<PawnKindDef>.Remove(pikeman);
            AngelWaveSpawner.SpawnWave(1, map);
            DefDatabase<PawnKindDef>.Add(pikeman);
            // A missing escort kind is only warned about; the rest of the wave still spawns, 7
            // things, Sachiel and 6 Militors.
            Assert.Equal(7, map.things.Count);
            Assert.Contains(Log.Lines.Skip(logged), l => l.StartsWith("Warning:") && l.Contains("'Mech_Pikeman' not found"));

            Find.FactionManager.AllFactions.Remove(Mechanoids);
            AngelWaveSpawner.SpawnWave(2, map);
            // With no mechanoid faction, wave 2 spawns nothing and the count stays at 7.
            Assert.Equal(7, map.things.Count);
            Assert.Equal("Error: [MechEVA] AngelWaveSpawner: no faction available.", Log.Lines.Last());
        }

        [Fact]
        public void Tracker_WavesInOrderThenFromSeed_CountKeptWithSave()
        {
            New();
            var tracker = Current.Game.GetComponent<AngelWaveTracker>();
            // Each step reads NextWave before RecordSummon, so the list holds the wave every
            // summon would have used.
            var waves = Enumerable.Range(0, 8).Select(_ => { int wave = tracker.NextWave; tracker.RecordSummon(); return wave; }).ToList();
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, waves.Take(5));
            // After the first five in order, later waves are drawn from 3 to 5.
            Assert.All(waves.Skip(5), wave => Assert.InRange(wave, 3, 5));

            string path = Path.GetTempFileName();
            Host.SaveGame(path);
            Assert.Contains("<EVA_angelSummonCount>8</EVA_angelSummonCount>", File.ReadAllText(path));
            int next = tracker.NextWave;
            // A game with a different seed is started first, so loading must restore both the
            // summon count and the same next wave from the save.
            New(seed: 7);
            Host.LoadGame(path);
            Assert.Equal(8, Current.Game.GetComponent<AngelWaveTracker>().TotalSummons);
            Assert.Equal(next, Current.Game.GetComponent<AngelWaveTracker>().NextWave);
        }
    }
}
