/*
 * The example start: boots the stand-in host with this repository as the mod folder, starts a new
 * game with a powered comms console and a colonist, finishes the Evangelion research as the
 * research manager does, chooses the Angel option from the console's menu, and prints what came.
 */
using System;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;

string modFolder = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(modFolder, "About", "About.xml")))
    modFolder = Path.GetDirectoryName(modFolder.TrimEnd(Path.DirectorySeparatorChar));
Host.LoadMod(modFolder);

Map map = Host.NewGame(seed: 42, mapSize: 30);
var console = (Building_CommsConsole)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamedSilentFail("CommsConsole"));
GenSpawn.Spawn(console, new IntVec3(15, 0, 15), map);
Pawn colonist = PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.GetNamedSilentFail("Colonist"),
    Find.FactionManager.AllFactions.First(f => f.def.isPlayer));
GenSpawn.Spawn(colonist, new IntVec3(15, 0, 14), map);
Find.ResearchManager.FinishProject(DefDatabase<ResearchProjectDef>.GetNamedSilentFail("EVA_EvangelionProject"));

var options = console.GetFloatMenuOptions(colonist).ToList();
Console.WriteLine("\nComms console options:");
foreach (FloatMenuOption option in options)
    Console.WriteLine($"  {option.Label}{(option.Disabled ? " [disabled]" : "")}");
FloatMenuOption angel = options.First(o => o.Label.Contains("Pattern Blue"));
Console.WriteLine($"\nChoosing: {angel.Label}");
angel.action();

Console.WriteLine("\nLetters:");
foreach (Letter letter in Find.LetterStack.LettersListForReading)
    Console.WriteLine($"  [{letter.def.defName}] {letter.Label}\n    {letter.Text.Replace("\n\n", "\n    ")}");
Console.WriteLine("\nPawns on the map:");
foreach (var group in map.things.OfType<Pawn>().GroupBy(p => p.LabelShortCap))
    Console.WriteLine($"  {group.Key} x{group.Count()} ({group.First().Faction.Name})");
