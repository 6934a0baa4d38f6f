/*
 * Holds the data-file settings for the strike effect: damage, armour penetration, damage type,
 * blast radius, whether to dash, and the optional effecter and sound. The defaults give a
 * 250-damage single-target hit with 0.80 penetration and a dash. damageDef starts null and must be
 * set, or Apply logs an error and does nothing.
 */
using RimWorld;
using Verse;

namespace Garbenor.MechEVA.Abilities
{
    /// <summary>
    /// Properties for the Rush Strike ability effect.
    /// Teleports the caster to an adjacent cell then deals a single-target high-damage hit.
    /// Can optionally spawn an explosion at the impact point for counterstrike-style attacks.
    /// </summary>
    public class CompProperties_AbilityEffect_RushStrike : CompProperties_AbilityEffect
    {
        /// <summary>Raw damage amount of the strike.</summary>
        public int damageAmount = 250;

        /// <summary>Armour penetration (0.0–1.0).</summary>
        public float armorPenetration = 0.80f;

        /// <summary>Damage type used for the strike. Must be set in XML.</summary>
        public DamageDef damageDef = null;

        /// <summary>
        /// Radius (in cells) of the area explosion on impact.
        /// 0 means no explosion — only the primary target takes damage.
        /// </summary>
        public float explosionRadius = 0f;

        /// <summary>
        /// If true the caster teleports adjacent to the target before striking.
        /// If false the damage simply hits at the distance.
        /// </summary>
        public bool dashToTarget = true;

        /// <summary>Optional effecter shown during the dash movement.</summary>
        public EffecterDef dashEffecter = null;

        /// <summary>Optional sound played at impact.</summary>
        public SoundDef impactSound = null;

        public CompProperties_AbilityEffect_RushStrike()
        {
            // Links these settings to CompAbilityEffect_RushStrike, so that effect class is
            // created for any ability that uses them.
            this.compClass = typeof(CompAbilityEffect_RushStrike);
        }
    }
}
