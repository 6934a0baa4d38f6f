/*
 * Keeps a per-game count of Angel summons, saved with the game, and turns it into the next wave
 * number. The comms console patch reads NextWave and calls RecordSummon once a wave is sent.
 */
using RimWorld;
using Verse;

namespace Garbenor.MechEVA
{
    public class AngelWaveTracker : GameComponent
    {
        private int summonCount = 0;

        public AngelWaveTracker(Game game) { }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref summonCount, "EVA_angelSummonCount", 0);
        }

        public int NextWave
        {
            get
            {
                // The first five summons give waves 1 to 5 in order. After that, the world seed
                // mixed with the count gives a wave from 3 to 5 that stays the same on reload. For
                // example, a value of 7 gives 7 % 3 + 3 = 4.
                if (summonCount < 5) return summonCount + 1;
                int seed = Find.World.info.Seed ^ (summonCount * 1234567);
                return System.Math.Abs(seed) % 3 + 3;
            }
        }

        public int TotalSummons => summonCount;
        public void RecordSummon() => summonCount++;
    }
}
