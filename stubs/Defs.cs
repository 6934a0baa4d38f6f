/*
 * Stand-in for the game's def classes, DefDatabase and DefOf classes: plain data that the stand-in
 * host (Host.cs) fills from def XML. Only the members that the mod, its Defs and the host use.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> defs = new Dictionary<string, T>();

        public static IEnumerable<T> AllDefs => defs.Values;

        public static void Add(T def) => defs[def.defName] = def;

        public static void Remove(T def) => defs.Remove(def.defName);

        public static T GetNamedSilentFail(string defName)
            => defName != null && defs.TryGetValue(defName, out T def) ? def : null;
    }

    public enum Traversability { Standable, PassThroughOnly, Impassable }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public Traversability passability;
        public Dictionary<string, float> statBases = new Dictionary<string, float>();
        public List<CompProperties> comps = new List<CompProperties>();
        public RaceProperties race;
    }

    public class RaceProperties
    {
        public Type deathActionWorkerClass;
        private DeathActionWorker deathActionWorker;

        /// <summary>
        /// Made once from deathActionWorkerClass. A race without one has no death action.
        /// </summary>
        public DeathActionWorker DeathActionWorker
            => deathActionWorker ?? (deathActionWorkerClass == null ? null
                : deathActionWorker = (DeathActionWorker)Activator.CreateInstance(deathActionWorkerClass));
    }

    public class PawnKindDef : Def
    {
        public ThingDef race;
        public List<AbilityDef> abilities = new List<AbilityDef>();
    }

    public class DamageDef : Def
    {
        public int defaultDamage = 10;
    }

    public class LetterDef : Def { }

    public class SoundDef : Def { }

    public class EffecterDef : Def
    {
        /// <summary>
        /// This stub's Spawn ignores both cells and the map, and its effecter's Cleanup does
        /// nothing, so no effect is ever shown or removed. The game's effecter makes its
        /// sub-effects at the target and cleans them up later.
        /// </summary>
        public Effecter Spawn(IntVec3 from, IntVec3 to, Map map) => new Effecter { def = this };
    }

    public class Effecter
    {
        public EffecterDef def;

        public void Cleanup() { }
    }

    [DefOf]
    public static class DamageDefOf
    {
        public static DamageDef Bomb;
    }
}

namespace RimWorld
{
    public class FactionDef : Def
    {
        public bool isPlayer;
        public bool hidden;
    }

    public class ResearchProjectDef : Def
    {
        public float baseCost = 100f;

        public bool IsFinished => Find.ResearchManager.GetProgress(this) >= baseCost;
    }

    public class MessageTypeDef : Def { }

    public class AbilityDef : Def
    {
        public List<AbilityCompProperties> comps = new List<AbilityCompProperties>();
    }

    /// <summary>
    /// Marks a class whose static def fields the host fills by defName after loading.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute { }

    [DefOf]
    public static class FactionDefOf
    {
        public static FactionDef Mechanoid;
    }

    [DefOf]
    public static class LetterDefOf
    {
        public static LetterDef ThreatBig;
    }

    [DefOf]
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef RejectInput;
        public static MessageTypeDef CautionInput;
        public static MessageTypeDef NegativeEvent;
    }
}
