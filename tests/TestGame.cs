/*
 * Loads the mod once in the stand-in host, as the game does, and gives each test a new game with
 * a 30 by 30 map. Tests run one at a time, as they share the one game.
 */
using System;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garbenor.MechEVA.Tests
{
    internal static class TestGame
    {
        static TestGame()
        {
            string modFolder = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(modFolder, "About", "About.xml")))
                modFolder = Path.GetDirectoryName(modFolder.TrimEnd(Path.DirectorySeparatorChar));
            Host.LoadMod(modFolder);
        }

        public static Map New(int seed = 42) => Host.NewGame(seed, 30);

        public static T Def<T>(string defName) where T : Def => DefDatabase<T>.GetNamedSilentFail(defName);

        public static Faction Mechanoids => Find.FactionManager.FirstFactionOfDef(FactionDefOf.Mechanoid);

        public static Pawn Spawn(string kind, int x, int z, Faction faction = null)
            => (Pawn)GenSpawn.Spawn(PawnGenerator.GeneratePawn(Def<PawnKindDef>(kind), faction),
                new IntVec3(x, 0, z), Current.Game.Maps[0]);
    }
}
