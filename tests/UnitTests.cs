/*
 * Jobs 5 to 11: the Angels' deaths and Sachiel's core warning, and the EVA units' hidden shield
 * orbs, suit power and rush strike.
 */
using System.Linq;
using Garbenor.MechEVA.Abilities;
using MechSuit;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;
using Xunit;
using static Garbenor.MechEVA.Tests.TestGame;

namespace Garbenor.MechEVA.Tests
{
    public class AngelTests
    {
        /// <summary>
        /// Deals Blunt damage of the given amount in one hit, so the tests can push a pawn's lost
        /// health to an exact total.
        /// </summary>
        private static void Hit(Thing thing, int amount) => thing.TakeDamage(new DamageInfo(Def<DamageDef>("Blunt"), amount));

        /// <summary>
        /// Lists the def names of every thing on the map except pawns and corpses, in map order, so
        /// death drops can be compared as an ordered array.
        /// </summary>
        private static string[] Items(Map map)
            => map.things.Where(t => !(t is Pawn) && !(t is Corpse)).Select(t => t.def.defName).ToArray();

        [Fact]
        public void SachielDeath_ExplodesThenDropsOneCoreNearTheCorpse()
        {
            Map map = New();
            Pawn sachiel = Spawn("EVA_PawnKind_Sachiel", 15, 15, Mechanoids);
            Pawn colonist = Spawn("Colonist", 17, 15);
            // 5000 Blunt is enough to kill Sachiel in one hit, so the death effects run at once.
            Hit(sachiel, 5000);

            Assert.True(sachiel.Dead);
            Assert.Equal(sachiel, Assert.Single(map.things.OfType<Corpse>()).InnerPawn);
            // The colonist stands two cells from Sachiel and loses exactly 50 health, which shows
            // the death explosion reached it.
            Assert.Equal(50, colonist.health.summaryHealth.lost);
            Assert.Equal(new[] { "EVA_ATFieldCore" }, Items(map));
            IntVec3 core = map.things.Single(t => t.def?.defName == "EVA_ATFieldCore").Position;
            // The core may land on any cell up to 4 cells from the corpse on each axis, not only
            // on the death cell.
            Assert.True(System.Math.Abs(core.x - 15) <= 4 && System.Math.Abs(core.z - 15) <= 4);
        }

        [Fact]
        public void ZeruelDeath_DropsS2EngineAndCore()
        {
            Map map = New();
            Hit(Spawn("EVA_PawnKind_Zeruel", 15, 15, Mechanoids), 9000);
            // Order matters here: the S2 engine is dropped before the core.
            Assert.Equal(new[] { "EVA_S2Engine", "EVA_ATFieldCore" }, Items(map));
        }

        [Fact]
        public void SachielCoreWarning_OneLetterAtThirtyPercent()
        {
            New();
            // A single 2100 hit on a fresh Sachiel is enough to raise the critical letter.
            Hit(Spawn("EVA_PawnKind_Sachiel", 15, 15, Mechanoids), 2100);
            Letter letter = Assert.Single(Find.LetterStack.LettersListForReading);
            Assert.Equal("NERV ALERT — SACHIEL CRITICAL", letter.Label);
        }

        [Fact]
        public void SachielCoreWarning_NoneAboveThreshold_NoneAgain_NoneForOthers()
        {
            New();
            Pawn sachiel = Spawn("EVA_PawnKind_Sachiel", 15, 15, Mechanoids);
            // At 2000 lost health no letter has appeared yet.
            Hit(sachiel, 2000);
            Assert.Empty(Find.LetterStack.LettersListForReading);
            // This hit brings the total to 2100 and raises the one letter; the next hit, past the
            // threshold again, must not raise a second.
            Hit(sachiel, 100);
            Hit(sachiel, 100);
            // Zeruel takes damage too but never gets Sachiel's warning, so the count stays at one.
            Hit(Spawn("EVA_PawnKind_Zeruel", 5, 5, Mechanoids), 5900);
            Assert.Single(Find.LetterStack.LettersListForReading);
        }
    }

    public class SuitTests
    {
        [Fact]
        public void ShieldOrbs_InactiveEvaUnitDrawsNothing()
        {
            New();
            // Zero shield hit points marks this EVA unit's shield as down.
            Spawn("EVA_PawnKind_UnitZero", 5, 5).GetComp<CompProjectileInterceptor>().currentHitPoints = 0;
            Host.Draw();
            // A downed EVA shield draws neither orbs nor globe.
            Assert.Empty(Graphics.Drawn);
        }

        [Fact]
        public void ShieldOrbs_ActiveEvaUnitAndOtherPawnsDrawAsBefore()
        {
            New();
            Spawn("EVA_PawnKind_UnitTwo", 5, 5);
            // A non-EVA mech with a downed shield still draws its orbs, so the hiding applies only
            // to EVA units.
            Spawn("Mech_Centurion", 9, 9, Mechanoids).GetComp<CompProjectileInterceptor>().currentHitPoints = 0;
            Host.Draw();
            // The active EVA unit draws orbs and a radius-4 globe; the Centurion draws only its
            // orbs.
            Assert.Equal(new[] { "InterceptorOrbs at (5, 0, 5)", "InterceptorGlobe r4 at (5, 0, 5)", "InterceptorOrbs at (9, 0, 9)" },
                Graphics.Drawn);
        }

        [Fact]
        public void Draft_RefusedWithoutSuitPower()
        {
            New();
            Pawn unit = Spawn("EVA_PawnKind_UnitZero", 5, 5);
            // With an empty battery the draft is refused and a reject-input message is shown.
            unit.GetComp<CompMechSuit>().battery = 0f;
            unit.drafter.Drafted = true;
            Assert.False(unit.Drafted);
            Assert.Same(MessageTypeDefOf.RejectInput, Assert.Single(Messages.Live).def);
        }

        [Fact]
        public void Draft_CautionAtLowBattery_PlainWithoutSuit()
        {
            New();
            Pawn unit = Spawn("EVA_PawnKind_UnitOne", 5, 5);
            // At 15 battery the draft still goes through, but with a caution message instead of a
            // refusal.
            unit.GetComp<CompMechSuit>().battery = 15f;
            unit.drafter.Drafted = true;
            Assert.True(unit.Drafted);
            Assert.Same(MessageTypeDefOf.CautionInput, Assert.Single(Messages.Live).def);

            Pawn colonist = Spawn("Colonist", 7, 7);
            colonist.drafter.Drafted = true;
            Assert.True(colonist.Drafted);
            // Drafting a pawn with no suit adds no message, so the count stays at one.
            Assert.Single(Messages.Live);
        }

        [Fact]
        public void DraftedSuitLosingPower_IsUndraftedOnItsNextTick()
        {
            New();
            Pawn unit = Spawn("EVA_PawnKind_UnitZero", 5, 5);
            unit.drafter.Drafted = true;
            // The battery drops to zero only after the unit is drafted, so the draft check is
            // passed and only the tick can undraft it.
            unit.GetComp<CompMechSuit>().battery = 0f;
            Host.Tick();
            Assert.False(unit.Drafted);
            Assert.Same(MessageTypeDefOf.NegativeEvent, Assert.Single(Messages.Live).def);
        }

        [Fact]
        public void EmergencyPower_DrainsHalfATick_WarnsEvery300Ticks()
        {
            New();
            Pawn unit = Spawn("EVA_PawnKind_UnitZero", 5, 5);
            var suit = unit.GetComp<CompMechSuit>();
            // 200 of 2000 puts the suit at 10 percent, which counts as emergency power.
            suit.maxBattery = 2000f;
            suit.battery = 200f;
            unit.drafter.Drafted = true;
            // Clears any message the draft posted, so only the warnings from ticking are counted.
            Messages.Live.Clear();
            Host.Tick(300);
            // 200 minus 50 is 150 drained over 300 ticks, which is half a unit per tick; only one
            // warning is posted in that span.
            Assert.Equal(50f, suit.battery);
            Assert.Contains("Emergency power", Assert.Single(Messages.Live).text);
        }
    }

    public class RushStrikeTests
    {
        /// <summary>
        /// Reads the shared ability def's first comp; changes to it carry over to later activations
        /// and tests unless they are put back.
        /// </summary>
        private static CompProperties_AbilityEffect_RushStrike Props
            => (CompProperties_AbilityEffect_RushStrike)Def<AbilityDef>("EVA_RushStrike").comps[0];

        [Fact]
        public void RushStrike_DashesBesideTheTargetAndHitsOnce()
        {
            New();
            Pawn unit = Spawn("EVA_PawnKind_UnitOne", 5, 5);
            Pawn sachiel = Spawn("EVA_PawnKind_Sachiel", 15, 15, Mechanoids);
            Assert.True(Assert.Single(unit.abilities.abilities).Activate(sachiel, sachiel));

            // After the dash the unit stands on a cell cardinally adjacent to the target.
            Assert.Contains(unit.Position, GenAdj.CellsAdjacentCardinal(sachiel));
            Assert.Equal(250, sachiel.health.summaryHealth.lost);
            // One punch sound is played at the target's cell, so the strike hit only once.
            Assert.Equal(new[] { "Pawn_Melee_Punch_HitPawn at (15, 0, 15)" }, SoundStarter.Played);
        }

        [Fact]
        public void RushStrike_ExplosionRadius_SelfTarget_MissingDamageDef()
        {
            New();
            Pawn unit = Spawn("EVA_PawnKind_UnitOne", 5, 5);
            Pawn sachiel = Spawn("EVA_PawnKind_Sachiel", 15, 15, Mechanoids);
            Pawn bystander = Spawn("Mech_Centurion", 16, 16, Mechanoids);
            Ability strike = unit.abilities.abilities[0];
            // With radius 2 the bystander at (16, 16), about 1.4 cells away, is inside the blast;
            // the radius is reset right away so other tests see the def unchanged.
            Props.explosionRadius = 2f;
            strike.Activate(sachiel, sachiel);
            Props.explosionRadius = 0f;
            Assert.Equal(250, sachiel.health.summaryHealth.lost);
            Assert.Equal(250, bystander.health.summaryHealth.lost);
            // The striking unit takes no damage from its own blast.
            Assert.Equal(0, unit.health.summaryHealth.lost);

            // Targeting itself fails and posts one message instead of dashing.
            Assert.False(strike.Activate(unit, unit));
            Assert.Equal("Cannot target self.", Assert.Single(Messages.Live).text);

            IntVec3 before = unit.Position;
            DamageDef damageDef = Props.damageDef;
            // With no damage def the strike logs an error and leaves the unit where it was; the
            // def is put back before the asserts so a failure cannot leak into later tests.
            Props.damageDef = null;
            strike.Activate(sachiel, sachiel);
            Props.damageDef = damageDef;
            Assert.Equal(before, unit.Position);
            Assert.StartsWith("Error: [MechEVA] CompAbilityEffect_RushStrike: damageDef is null.", Log.Lines.Last());
        }
    }
}
