/*
 * Stand-in for the game's world: the game and its components, factions, research, a grid map with
 * fog and lords, cell finders, explosions and damage, targets, pawn generation, abilities, letters,
 * messages, the log, saving through Scribe_Values, and the sound and camera stand-ins. Only the
 * members that the mod and the stand-in host use, doing plain, simple work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using RimWorld;
using Verse;
using Verse.AI.Group;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public abstract class GameComponent
    {
        public virtual void ExposeData() { }
    }

    public class Game
    {
        public readonly List<GameComponent> components = new List<GameComponent>();
        public readonly World World = new World();
        public readonly List<Map> Maps = new List<Map>();
        public readonly FactionManager factionManager = new FactionManager();
        public readonly ResearchManager researchManager = new ResearchManager();
        public readonly LetterStack letterStack = new LetterStack();

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Saves or loads the world seed, then each component under a node named by its type.
        /// </summary>
        public void ExposeData()
        {
            Scribe_Values.Look(ref World.info.Seed, "seed");
            XmlElement gameNode = Scribe.curNode;
            foreach (GameComponent component in components)
            {
                string name = component.GetType().FullName;
                Scribe.curNode = Scribe.mode == LoadSaveMode.Saving
                    ? (XmlElement)gameNode.AppendChild(gameNode.OwnerDocument.CreateElement(name))
                    : gameNode[name];
                if (Scribe.curNode != null) component.ExposeData();
                Scribe.curNode = gameNode;
            }
        }
    }

    public class World
    {
        public readonly WorldInfo info = new WorldInfo();
    }

    public class WorldInfo
    {
        public int Seed;
    }

    public static class Current
    {
        public static Game Game;
    }

    public static class Find
    {
        public static World World => Current.Game.World;
        public static FactionManager FactionManager => Current.Game.factionManager;
        public static ResearchManager ResearchManager => Current.Game.researchManager;
        public static LetterStack LetterStack => Current.Game.letterStack;
        public static CameraDriver CameraDriver { get; } = new CameraDriver();
    }

    public class Map
    {
        public readonly int sizeX, sizeZ;
        public readonly bool[] fogGrid;
        public readonly List<Thing> things = new List<Thing>();
        public readonly List<Lord> lords = new List<Lord>();

        public Map(int sizeX, int sizeZ)
        {
            this.sizeX = sizeX;
            this.sizeZ = sizeZ;
            fogGrid = new bool[sizeX * sizeZ];
        }

        public IEnumerable<IntVec3> AllCells
            => Enumerable.Range(0, sizeX * sizeZ).Select(i => new IntVec3(i % sizeX, 0, i / sizeX));
    }

    public static class GridsUtility
    {
        public static bool InBounds(this IntVec3 c, Map map)
            => c.x >= 0 && c.z >= 0 && c.x < map.sizeX && c.z < map.sizeZ;

        public static List<Thing> GetThingList(this IntVec3 c, Map map)
            => map.things.Where(t => t.Position == c).ToList();

        /// <summary>
        /// A cell on the map with nothing impassable on it.
        /// </summary>
        public static bool Walkable(this IntVec3 c, Map map)
            => c.InBounds(map) && c.GetThingList(map).All(t => t.def?.passability != Traversability.Impassable);

        /// <summary>
        /// A cell on the map where everything on it may be stood on.
        /// </summary>
        public static bool Standable(this IntVec3 c, Map map)
            => c.InBounds(map) && c.GetThingList(map).All(t => t.def == null || t.def.passability == Traversability.Standable);

        public static bool Fogged(this IntVec3 c, Map map) => map.fogGrid[c.z * map.sizeX + c.x];

        public static Pawn GetFirstPawn(this IntVec3 c, Map map) => c.GetThingList(map).OfType<Pawn>().FirstOrDefault();
    }

    public static class CellFinder
    {
        public const float EdgeRoadChance_Animal = 0f;

        internal static readonly Random random = new Random();

        public static IntVec3 RandomEdgeCell(Map map) => RandomOf(EdgeCells(map).ToList());

        internal static IEnumerable<IntVec3> EdgeCells(Map map)
            => map.AllCells.Where(c => c.x == 0 || c.z == 0 || c.x == map.sizeX - 1 || c.z == map.sizeZ - 1);

        internal static IntVec3 RandomOf(List<IntVec3> cells)
            => cells.Count == 0 ? IntVec3.Invalid : cells[random.Next(cells.Count)];

        /// <summary>
        /// A random cell on the map within the square radius of root that passes the validator.
        /// </summary>
        public static bool TryFindRandomCellNear(IntVec3 root, Map map, int squareRadius,
            Predicate<IntVec3> validator, out IntVec3 result)
        {
            var cells = new List<IntVec3>();
            for (int x = root.x - squareRadius; x <= root.x + squareRadius; x++)
            {
                for (int z = root.z - squareRadius; z <= root.z + squareRadius; z++)
                {
                    var c = new IntVec3(x, 0, z);
                    if (c.InBounds(map) && (validator == null || validator(c))) cells.Add(c);
                }
            }
            result = RandomOf(cells);
            return result.IsValid;
        }
    }

    public static class GenAdj
    {
        private static readonly IntVec3[] Cardinal =
            { new IntVec3(0, 0, 1), new IntVec3(1, 0, 0), new IntVec3(0, 0, -1), new IntVec3(-1, 0, 0) };
        private static readonly IntVec3[] Diagonal =
            { new IntVec3(1, 0, 1), new IntVec3(1, 0, -1), new IntVec3(-1, 0, -1), new IntVec3(-1, 0, 1) };

        public static IEnumerable<IntVec3> CellsAdjacentCardinal(Thing t) => Cardinal.Select(o => t.Position + o);

        public static IEnumerable<IntVec3> CellsAdjacent8Way(Thing t) => Cardinal.Concat(Diagonal).Select(o => t.Position + o);
    }

    public static class GenExplosion
    {
        /// <summary>
        /// Hits every spawned thing within the radius once with the damage, or with the def's
        /// default damage when none is given. Corpses and the ignored things are left whole.
        /// </summary>
        public static void DoExplosion(IntVec3 center, Map map, float radius, DamageDef damType, Thing instigator,
            int damAmount = -1, float armorPenetration = -1f, Thing intendedTarget = null, List<Thing> ignoredThings = null)
        {
            float amount = damAmount >= 0 ? damAmount : damType.defaultDamage;
            Log.Message($"[stand-in] Explosion of {damType.defName} at {center}, radius {radius}.");
            // This stub hits everything in the radius at once, with the full amount, and armor
            // never lowers it. The game's explosion spreads outward over several ticks, and walls
            // shield the cells behind them.
            foreach (Thing thing in map.things.Where(t => !(t is Corpse) && ignoredThings?.Contains(t) != true
                && t.Position.DistanceTo(center) <= radius).ToList())
                thing.TakeDamage(new DamageInfo(damType, amount, armorPenetration, -1f, instigator));
        }
    }

    public struct DamageInfo
    {
        public DamageDef Def { get; }
        public float Amount { get; }
        public float ArmorPenetration { get; }
        public float Angle { get; }
        public Thing Instigator { get; }

        public DamageInfo(DamageDef def, float amount, float armorPenetration = 0f, float angle = -1f, Thing instigator = null)
        {
            Def = def;
            Amount = amount;
            ArmorPenetration = armorPenetration;
            Angle = angle;
            Instigator = instigator;
        }
    }

    public struct LocalTargetInfo
    {
        private readonly IntVec3 cell;

        public Thing Thing { get; }
        public bool HasThing => Thing != null;
        public IntVec3 Cell => Thing?.Position ?? cell;
        public bool IsValid => HasThing || cell.IsValid;

        public LocalTargetInfo(Thing thing)
        {
            Thing = thing;
            cell = IntVec3.Invalid;
        }

        public LocalTargetInfo(IntVec3 cell)
        {
            Thing = null;
            this.cell = cell;
        }

        public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo(thing);
        public static implicit operator LocalTargetInfo(IntVec3 cell) => new LocalTargetInfo(cell);
    }

    public struct TargetInfo
    {
        public IntVec3 Cell;
        public Map Map;

        public TargetInfo(IntVec3 cell, Map map)
        {
            Cell = cell;
            Map = map;
        }
    }

    public class LookTargets
    {
        public readonly List<Thing> targets = new List<Thing>();

        public LookTargets(Thing thing) => targets.Add(thing);

        public static implicit operator LookTargets(Thing thing) => new LookTargets(thing);
    }

    public enum PawnGenerationContext { All, PlayerStarter, NonPlayer }

    public enum DevelopmentalStage { Newborn, Baby, Child, Adult }

    public enum Gender { None, Male, Female }

    /// <summary>
    /// The stand-in generates from the kind and faction only; the other settings are taken and kept
    /// out of the way, as the stand-in pawns have no age, gender, names, titles or ideoligion.
    /// </summary>
    public struct PawnGenerationRequest
    {
        public PawnKindDef KindDef { get; }
        public Faction Faction { get; }

        public PawnGenerationRequest(PawnKindDef kind, Faction faction = null,
            PawnGenerationContext context = PawnGenerationContext.NonPlayer, int tile = -1,
            bool forceGenerateNewPawn = false, bool canGeneratePawnRelations = true,
            bool mustBeCapableOfViolence = false, float colonistRelationChanceFactor = 1f,
            float? fixedBiologicalAge = null, float? fixedChronologicalAge = null, Gender? fixedGender = null,
            string fixedLastName = null, string fixedBirthName = null, object fixedTitle = null,
            object fixedIdeo = null, bool forceNoIdeo = false, bool forceDead = false,
            DevelopmentalStage developmentalStages = DevelopmentalStage.Adult)
        {
            KindDef = kind;
            Faction = faction;
        }
    }

    public static class PawnGenerator
    {
        /// <summary>
        /// Makes a pawn of the kind's race for the request's faction, with a draft controller and
        /// the kind's abilities.
        /// </summary>
        public static Pawn GeneratePawn(PawnGenerationRequest request)
        {
            var pawn = (Pawn)ThingMaker.MakeThing(request.KindDef.race);
            pawn.kindDef = request.KindDef;
            pawn.Faction = request.Faction;
            pawn.drafter = new Pawn_DraftController(pawn);
            pawn.abilities = new Pawn_AbilityTracker { pawn = pawn };
            foreach (AbilityDef ability in request.KindDef.abilities) pawn.abilities.GainAbility(ability);
            return pawn;
        }

        public static Pawn GeneratePawn(PawnKindDef kindDef, Faction faction = null)
            => GeneratePawn(new PawnGenerationRequest(kindDef, faction));
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;

        public FloatMenuOption(string label, Action action)
        {
            Label = label;
            this.action = action;
        }

        /// <summary>
        /// An option without an action is shown greyed out.
        /// </summary>
        public bool Disabled => action == null;
    }

    public class Letter
    {
        public string Label, Text;
        public LetterDef def;
        public LookTargets lookTargets;
    }

    public class LetterStack
    {
        public readonly List<Letter> LettersListForReading = new List<Letter>();

        public void ReceiveLetter(string label, string text, LetterDef textLetterDef, LookTargets lookTargets = null)
        {
            LettersListForReading.Add(new Letter { Label = label, Text = text, def = textLetterDef, lookTargets = lookTargets });
            Log.Message($"[stand-in] Letter ({textLetterDef.defName}): {label}");
        }
    }

    public class Message
    {
        public string text;
        public MessageTypeDef def;
        public LookTargets lookTargets;
    }

    public static class Messages
    {
        public static readonly List<Message> Live = new List<Message>();

        /// <summary>
        /// This stub ignores historical. In the game, a historical message is also kept in the
        /// message history.
        /// </summary>
        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true)
        {
            Live.Add(new Verse.Message { text = text, def = def, lookTargets = lookTargets });
            Log.Message($"[stand-in] Message ({def.defName}): {text}");
        }

        public static void Message(string text, MessageTypeDef def, bool historical = true)
            => Message(text, null, def, historical);
    }

    /// <summary>
    /// Writes to the console and keeps each line, warnings and errors marked, where it can be read.
    /// </summary>
    public static class Log
    {
        public static readonly List<string> Lines = new List<string>();

        public static void Message(string text) => Write(text);
        public static void Warning(string text) => Write("Warning: " + text);
        public static void Error(string text) => Write("Error: " + text);

        private static void Write(string line)
        {
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }

    public static class GenText
    {
        public static string CapitalizeFirst(this string text)
            => string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        public static XmlElement curNode;
    }

    public static class Scribe_Values
    {
        /// <summary>
        /// Saving writes the value under the label unless it is the default; loading reads it back,
        /// or takes the default when the label is absent.
        /// </summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.mode == LoadSaveMode.Saving && !Equals(value, defaultValue))
            {
                XmlElement node = Scribe.curNode.OwnerDocument.CreateElement(label);
                node.InnerText = Convert.ToString(value, CultureInfo.InvariantCulture);
                Scribe.curNode.AppendChild(node);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement node = Scribe.curNode[label];
                value = node == null ? defaultValue
                    : (T)Convert.ChangeType(node.InnerText, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }

    public class CameraDriver
    {
        public readonly CameraShaker shaker = new CameraShaker();
    }

    public class CameraShaker
    {
        public float CurShakeMag;

        /// <summary>
        /// The magnitude only ever grows in this stub. The game's shaker lets it fade away each
        /// frame.
        /// </summary>
        public void DoShake(float mag) => CurShakeMag += mag;
    }
}

namespace Verse.Sound
{
    /// <summary>
    /// Stand-in for the sound system: records each sound played so that it can be read back.
    /// </summary>
    public static class SoundStarter
    {
        public static readonly List<string> Played = new List<string>();

        public static void PlayOneShot(this SoundDef soundDef, TargetInfo info) => Played.Add($"{soundDef.defName} at {info.Cell}");
    }
}

namespace Verse.AI.Group
{
    public abstract class LordJob { }

    public class Lord
    {
        public Faction faction;
        public LordJob LordJob;
        public readonly List<Pawn> ownedPawns = new List<Pawn>();
    }

    public static class LordMaker
    {
        public static Lord MakeNewLord(Faction faction, LordJob lordJob, Map map, IEnumerable<Pawn> startingPawns = null)
        {
            var lord = new Lord { faction = faction, LordJob = lordJob };
            if (startingPawns != null) lord.ownedPawns.AddRange(startingPawns);
            map.lords.Add(lord);
            return lord;
        }
    }
}

namespace RimWorld
{
    public class LordJob_AssaultColony : LordJob
    {
        public Faction assaulterFaction;

        public LordJob_AssaultColony(Faction assaulterFaction) => this.assaulterFaction = assaulterFaction;
    }

    public class Faction
    {
        public FactionDef def;
        public string Name;
    }

    public class FactionManager
    {
        public readonly List<Faction> AllFactions = new List<Faction>();

        public Faction FirstFactionOfDef(FactionDef facDef) => AllFactions.FirstOrDefault(f => f.def == facDef);
    }

    public class ResearchManager
    {
        private readonly Dictionary<ResearchProjectDef, float> progress = new Dictionary<ResearchProjectDef, float>();

        public float GetProgress(ResearchProjectDef proj) => progress.TryGetValue(proj, out float done) ? done : 0f;

        public void FinishProject(ResearchProjectDef proj) => progress[proj] = proj.baseCost;
    }

    public static class RCellFinder
    {
        /// <summary>
        /// A random standable, unfogged edge cell; the stand-in map has no roads.
        /// </summary>
        public static bool TryFindRandomPawnEntryCell(out IntVec3 result, Map map, float roadChance)
        {
            // This stub ignores roofs and does not check whether the cell can reach the colony.
            // The game's entry cell finder rejects roofed cells and cells that cannot reach the
            // colony.
            result = CellFinder.RandomOf(CellFinder.EdgeCells(map).Where(c => c.Standable(map) && !c.Fogged(map)).ToList());
            return result.IsValid;
        }
    }

    public class AbilityCompProperties
    {
        public Type compClass;
    }

    public class CompProperties_AbilityEffect : AbilityCompProperties { }

    public class AbilityComp
    {
        public Ability parent;
        public AbilityCompProperties props;
    }

    public class CompAbilityEffect : AbilityComp
    {
        public virtual void Apply(LocalTargetInfo target, LocalTargetInfo dest) { }

        public virtual bool Valid(LocalTargetInfo target, bool throwMessages = false) => target.IsValid;
    }

    public class Ability
    {
        public AbilityDef def;
        public Pawn pawn;
        public readonly List<AbilityComp> comps = new List<AbilityComp>();

        /// <summary>
        /// Casts as the game does once a target is chosen: every effect comp must find the target
        /// valid, telling the player why not, and then each applies its effect.
        /// </summary>
        public bool Activate(LocalTargetInfo target, LocalTargetInfo dest)
        {
            var effects = comps.OfType<CompAbilityEffect>().ToList();
            if (!effects.All(effect => effect.Valid(target, true))) return false;
            foreach (CompAbilityEffect effect in effects) effect.Apply(target, dest);
            return true;
        }
    }

    public class Pawn_AbilityTracker
    {
        public Pawn pawn;
        public readonly List<Ability> abilities = new List<Ability>();

        /// <summary>
        /// Gives the pawn the ability with one comp of each compClass in the def.
        /// </summary>
        public void GainAbility(AbilityDef def)
        {
            var ability = new Ability { def = def, pawn = pawn };
            foreach (AbilityCompProperties props in def.comps)
            {
                var comp = (AbilityComp)Activator.CreateInstance(props.compClass);
                comp.parent = ability;
                comp.props = props;
                ability.comps.Add(comp);
            }
            abilities.Add(ability);
        }

        public Ability GetAbility(AbilityDef def) => abilities.FirstOrDefault(a => a.def == def);
    }
}
