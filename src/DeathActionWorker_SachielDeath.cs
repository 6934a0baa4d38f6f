/*
 * When Sachiel dies, the base big explosion runs first, and then one EVA_ATFieldCore item is
 * dropped near the corpse.
 */
using Verse;
using Verse.AI.Group;
using RimWorld;

namespace Garbenor.MechEVA
{
    public class DeathActionWorker_SachielDeath : DeathActionWorker_BigExplosion
    {
        public override void PawnDied(Corpse corpse, Lord prevLord)
        {
            base.PawnDied(corpse, prevLord);

            Map map = corpse?.Map;
            // A null corpse, or one not on a map, still gets the explosion but no loot.
            if (map == null) return;

            SpawnLootItem("EVA_ATFieldCore", corpse.Position, map);
        }

        private static void SpawnLootItem(string defName, IntVec3 center, Map map)
        {
            ThingDef def = DefDatabase<ThingDef>.GetNamedSilentFail(defName);
            if (def == null)
            {
                Log.Warning($"[MechEVA] SachielDeath: ThingDef '{defName}' not found.");
                return;
            }
            // The item goes on a random walkable, unfogged cell within 4 tiles. If none is found,
            // it lands on the corpse's own cell.
            if (!CellFinder.TryFindRandomCellNear(center, map, 4,
                    c => c.Walkable(map) && !c.Fogged(map), out IntVec3 spot))
            {
                spot = center;
            }
            Thing thing = ThingMaker.MakeThing(def);
            GenSpawn.Spawn(thing, spot, map);
            Log.Message($"[MechEVA] SachielDeath: Spawned {defName} at {spot}.");
        }
    }
}
