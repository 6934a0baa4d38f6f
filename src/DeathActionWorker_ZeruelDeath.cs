/*
 * When Zeruel dies, the base big explosion runs, and then each listed loot def is dropped near the
 * corpse. Every item searches for its own spot, so drops may land on different or shared cells.
 */
using Verse;
using Verse.AI.Group;
using RimWorld;

namespace Garbenor.MechEVA
{
    /// <summary>
    /// Spawns Zeruel loot drops on death:
    ///   EVA_S2Engine
    ///   EVA_ATFieldCore
    /// </summary>
    public class DeathActionWorker_ZeruelDeath : DeathActionWorker_BigExplosion
    {
        /// <summary>
        /// Items drop in this order. A def missing from the database is skipped with a warning, and
        /// the rest still drop.
        /// </summary>
        private static readonly string[] LootDefNames =
        {
            "EVA_S2Engine",
            "EVA_ATFieldCore"
        };

        public override void PawnDied(Corpse corpse, Lord prevLord)
        {
            // The base explosion runs before any loot spawns.
            base.PawnDied(corpse, prevLord);

            Map map = corpse?.Map;
            if (map == null) return;

            IntVec3 center = corpse.Position;

            foreach (string defName in LootDefNames)
            {
                SpawnLootItem(defName, center, map);
            }
        }

        /// <summary>
        /// Looks up the def, picks a spot within 4 tiles and spawns one item of it.
        /// </summary>
        private static void SpawnLootItem(string defName, IntVec3 center, Map map)
        {
            ThingDef def = DefDatabase<ThingDef>.GetNamedSilentFail(defName);
            if (def == null)
            {
                Log.Warning($"[MechEVA] ZeruelDeath: ThingDef '{defName}' not found — loot skipped.");
                return;
            }

            // Search nearby cells (up to 4 tiles out) for a valid spawn spot
            if (!CellFinder.TryFindRandomCellNear(
                    center, map, 4,
                    c => c.Walkable(map) && !c.Fogged(map),
                    out IntVec3 spot))
            {
                spot = center; // fallback: exact death position
            }

            Thing thing = ThingMaker.MakeThing(def);
            GenSpawn.Spawn(thing, spot, map);
            Log.Message($"[MechEVA] ZeruelDeath: Spawned {defName} at {spot}.");
        }
    }
}
