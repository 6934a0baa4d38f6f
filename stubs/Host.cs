/*
 * Stand-in for the game program that loads a mod: it takes the mod's assemblies, reads the def XML
 * of its own core defs and of the mod's Defs/ folder into DefDatabase (class names and def
 * references resolved), fills the DefOf classes and runs every [StaticConstructorOnStartup] class.
 * It starts new games with every GameComponent, a world seed, the factions and a grid map, ticks
 * and draws them, and saves and loads a game through Scribe_Values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using RimWorld;
using UnityEngine;
using Verse.Sound;

namespace Verse
{
    public static class Host
    {
        private static readonly List<Type> types = new List<Type>(typeof(Host).Assembly.GetTypes());
        private static readonly List<Def> allDefs = new List<Def>();

        /// <summary>
        /// Loads the mod in the given folder once, as the game does at startup.
        /// </summary>
        public static void LoadMod(string modFolder)
        {
            if (allDefs.Count > 0) return;
            foreach (string dll in Directory.GetFiles(Path.Combine(modFolder, "Assemblies"), "*.dll"))
                types.AddRange(LoadAssembly(dll).GetTypes());

            var docs = new List<XmlDocument> { new XmlDocument() };
            docs[0].Load(typeof(Host).Assembly.GetManifestResourceStream("CoreDefs.xml"));
            foreach (string file in Directory.GetFiles(Path.Combine(modFolder, "Defs"), "*.xml", SearchOption.AllDirectories))
            {
                docs.Add(new XmlDocument());
                docs[docs.Count - 1].Load(file);
            }
            LoadDefs(docs);

            foreach (Type type in types.Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }

        /// <summary>
        /// An assembly that the process already knows by name is taken as it is, so that its types
        /// are not loaded twice.
        /// </summary>
        private static Assembly LoadAssembly(string path)
        {
            try
            {
                return Assembly.Load(AssemblyName.GetAssemblyName(path));
            }
            catch (FileNotFoundException)
            {
                return Assembly.LoadFrom(path);
            }
        }

        /// <summary>
        /// Makes every def first, so that the fields filled next can name any def by defName.
        /// </summary>
        private static void LoadDefs(List<XmlDocument> docs)
        {
            var nodes = new List<(XmlElement node, Def def)>();
            foreach (XmlElement node in docs.SelectMany(doc => doc.DocumentElement.ChildNodes.OfType<XmlElement>()))
            {
                Type databaseType = TypeNamed(node.Name);
                var def = (Def)Activator.CreateInstance(TypeNamed(node.GetAttribute("Class")) ?? databaseType);
                def.defName = node["defName"].InnerText;
                allDefs.Add(def);
                typeof(DefDatabase<>).MakeGenericType(databaseType).GetMethod("Add").Invoke(null, new object[] { def });
                nodes.Add((node, def));
            }
            foreach (var (node, def) in nodes) Fill(def, node);

            foreach (Type defOf in types.Where(t => t.IsDefined(typeof(DefOf), false)))
                foreach (FieldInfo field in defOf.GetFields(BindingFlags.Public | BindingFlags.Static))
                    field.SetValue(null, FindDef(field.FieldType, field.Name));
        }

        private static void Fill(object obj, XmlElement node)
        {
            foreach (XmlElement child in node.ChildNodes.OfType<XmlElement>())
            {
                FieldInfo field = obj.GetType().GetField(child.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    ?? throw new InvalidDataException($"{obj.GetType().Name} has no field '{child.Name}'.");
                field.SetValue(obj, Read(child, field.FieldType));
            }
        }

        /// <summary>
        /// Reads one XML value as the field's type: text, numbers, enums, class names, def
        /// references, lists of li items, stat tables, or an object (of the Class the node names).
        /// </summary>
        private static object Read(XmlElement node, Type type)
        {
            string text = node.InnerText.Trim();
            if (type == typeof(string)) return text;
            if (type == typeof(Type)) return TypeNamed(text);
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type.IsPrimitive) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            if (typeof(Def).IsAssignableFrom(type)) return FindDef(type, text);
            if (type == typeof(Dictionary<string, float>))
                return node.ChildNodes.OfType<XmlElement>().ToDictionary(e => e.Name, e => (float)Read(e, typeof(float)));
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (XmlElement item in node.ChildNodes.OfType<XmlElement>())
                    list.Add(Read(item, type.GetGenericArguments()[0]));
                return list;
            }
            object obj = Activator.CreateInstance(TypeNamed(node.GetAttribute("Class")) ?? type);
            Fill(obj, node);
            return obj;
        }

        private static Def FindDef(Type type, string defName)
            => allDefs.FirstOrDefault(d => d.defName == defName && type.IsInstanceOfType(d))
               ?? throw new InvalidDataException($"No {type.Name} named '{defName}'.");

        /// <summary>
        /// A full type name, or a short one as the game's data writes its own classes.
        /// </summary>
        private static Type TypeNamed(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return types.FirstOrDefault(t => t.FullName == name) ?? types.FirstOrDefault(t => t.Name == name)
                ?? throw new InvalidDataException($"No class named '{name}'.");
        }

        /// <summary>
        /// Starts a new game with every GameComponent, a world of the seed, one faction of each
        /// FactionDef and a square map, and returns the map.
        /// </summary>
        public static Map NewGame(int seed, int mapSize)
        {
            Game game = MakeGame();
            game.World.info.Seed = seed;
            foreach (FactionDef def in DefDatabase<FactionDef>.AllDefs)
                game.factionManager.AllFactions.Add(new Faction { def = def, Name = def.label.CapitalizeFirst() });
            var map = new Map(mapSize, mapSize);
            game.Maps.Add(map);
            Messages.Live.Clear();
            Graphics.Drawn.Clear();
            SoundStarter.Played.Clear();
            return map;
        }

        private static Game MakeGame()
        {
            var game = Current.Game = new Game();
            foreach (Type type in types.Where(t => t.IsSubclassOf(typeof(GameComponent)) && !t.IsAbstract))
                game.components.Add((GameComponent)Activator.CreateInstance(type, game));
            return game;
        }

        private static IEnumerable<Thing> SpawnedThings => Current.Game.Maps.SelectMany(m => m.things);

        /// <summary>
        /// Runs the game for the given ticks: each pawn spawned on a map ticks once a tick.
        /// </summary>
        public static void Tick(int ticks = 1)
        {
            for (int i = 0; i < ticks; i++)
                foreach (Pawn pawn in SpawnedThings.OfType<Pawn>().ToList())
                    pawn.Tick();
        }

        /// <summary>
        /// Draws one frame: the comps of every thing spawned on a map.
        /// </summary>
        public static void Draw()
        {
            foreach (ThingWithComps thing in SpawnedThings.OfType<ThingWithComps>())
                foreach (ThingComp comp in thing.AllComps)
                    comp.PostDraw();
        }

        public static void SaveGame(string path)
        {
            var doc = new XmlDocument();
            Scribe.curNode = (XmlElement)doc.AppendChild(doc.CreateElement("game"));
            Scribe.mode = LoadSaveMode.Saving;
            Current.Game.ExposeData();
            Scribe.mode = LoadSaveMode.Inactive;
            doc.Save(path);
        }

        /// <summary>
        /// Makes a game with fresh components and reads the saved values into them; the stand-in
        /// saves no maps.
        /// </summary>
        public static void LoadGame(string path)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            Scribe.curNode = doc.DocumentElement;
            Scribe.mode = LoadSaveMode.LoadingVars;
            MakeGame().ExposeData();
            Scribe.mode = LoadSaveMode.Inactive;
        }
    }
}
