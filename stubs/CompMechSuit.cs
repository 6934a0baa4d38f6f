/*
 * Stand-in for outside code: the suit that the EVA units wear, which the mod finds only by its
 * type name. A battery with the members that the mod reads; it has power while charge is left.
 */
using System;
using Verse;

namespace MechSuit
{
    public class CompMechSuit : ThingComp
    {
        public float maxBattery = 100f;
        public float battery = 100f;

        public bool HasPower => battery > 0f;
        public float TotalBattery => battery;
        public float TotalMaxBattery => maxBattery;

        public void DrainBattery(float amount) => battery = Math.Max(0f, battery - amount);
    }
}
