/*
 * Runs once at game startup. It first applies every attribute-driven patch in the assembly, then
 * the two patches that locate their targets by hand.
 */
using HarmonyLib;
using Verse;
using Garbenor.MechEVA.Patches;

namespace Garbenor.MechEVA
{
    [StaticConstructorOnStartup]
    public static class MechEVAMod
    {
        static MechEVAMod()
        {
            var harmony = new Harmony("Garbenor.MechEVA");
            harmony.PatchAll();
            Patch_HideShieldOrbs.Apply(harmony);
            Patch_DraftPowerBlock.Apply(harmony);
            Log.Message("[MechEVA] Harmony patches applied — Angel wave system active.");
        }
    }
}
