/*
 * Resolves a unit's targeted strike. Apply may move the caster beside the target thing, then plays
 * a sound, then either sets off an area explosion at the strike cell or deals one hit to the
 * target thing. FindAdjacentDashCell picks the landing cell, and Valid stops the caster from
 * choosing itself. Every setting is read from Props on each call.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.Sound;
using UnityEngine;

namespace Garbenor.MechEVA.Abilities
{
    /// <summary>
    /// Ability effect for a rush strike.
    /// Teleports the pawn to the target then applies a strong physical strike.
    /// Can be configured to also trigger a small explosion for AoE counterstrike attacks.
    /// </summary>
    public class CompAbilityEffect_RushStrike : CompAbilityEffect
    {
        /// <summary>
        /// A props object of any other type makes this cast throw.
        /// </summary>
        private CompProperties_AbilityEffect_RushStrike Props => (CompProperties_AbilityEffect_RushStrike)this.props;

        public override void Apply(LocalTargetInfo target, LocalTargetInfo dest)
        {
            Pawn caster = this.parent.pawn;
            // With no caster on a map, the ability does nothing.
            if (caster == null || caster.Map == null) return;

            // Safety check: must have a valid DamageDef
            if (Props.damageDef == null)
            {
                // A missing damage type stops the whole effect, including the move.
                Log.Error("[MechEVA] CompAbilityEffect_RushStrike: damageDef is null. Set <damageDef> in the AbilityDef XML.");
                return;
            }

            // Determine strike position
            IntVec3 strikePos = target.Cell;
            // Saved before any move so the effecter can run from the old cell to the new one.
            IntVec3 startPos  = caster.Position;

            // If dashToTarget is enabled and target is a Thing, teleport to an adjacent cell
            if (Props.dashToTarget && target.HasThing)
            {
                // Cell-only targets skip this block, so the strike lands on the chosen cell
                // without a move.
                IntVec3 dashCell = FindAdjacentDashCell(caster, target.Thing);
                // If no landing cell is found, the caster stays put but still strikes the target
                // cell.
                if (dashCell.IsValid)
                {
                    // Spawn dash effecter between origin and destination
                    if (Props.dashEffecter != null)
                    {
                        Props.dashEffecter.Spawn(startPos, dashCell, caster.Map).Cleanup();
                    }

                    caster.Position = dashCell;
                    caster.Notify_Teleported(false, true);
                    // target.HasThing is already true here, so this always takes the thing's own
                    // cell.
                    strikePos = target.HasThing ? target.Thing.Position : target.Cell;
                }
            }

            // Play impact sound
            if (Props.impactSound != null)
            {
                Props.impactSound.PlayOneShot(new TargetInfo(strikePos, caster.Map));
            }

            // Deal damage / explosion at strike position
            if (Props.explosionRadius > 0f)
            {
                // AoE counterstrike; the caster, now beside the target, is kept out of its own blast
                GenExplosion.DoExplosion(
                    center:       strikePos,
                    map:          caster.Map,
                    radius:       Props.explosionRadius,
                    damType:      Props.damageDef,
                    instigator:   caster,
                    damAmount:    Props.damageAmount,
                    armorPenetration: Props.armorPenetration,
                    intendedTarget: target.Thing,
                    ignoredThings: new List<Thing> { caster }
                );
                Find.CameraDriver.shaker.DoShake(3f);
            }
            else
            {
                // Single-target strike
                Thing victim = target.Thing;
                // The sound has already played, so a cell-only target with no explosion radius
                // makes sound but deals no damage.
                if (victim == null) return;

                DamageInfo dinfo = new DamageInfo(
                    def:               Props.damageDef,
                    amount:            Props.damageAmount,
                    armorPenetration:  Props.armorPenetration,
                    angle:             -1f,
                    instigator:        caster
                );
                victim.TakeDamage(dinfo);
                Find.CameraDriver.shaker.DoShake(3f);
            }
        }

        /// <summary>
        /// Find a free cell adjacent to the target for the dash destination.
        /// </summary>
        private IntVec3 FindAdjacentDashCell(Pawn caster, Thing target)
        {
            // Prefer a non-occupied adjacent cell
            foreach (IntVec3 cell in GenAdj.CellsAdjacentCardinal(target))
            {
                // Takes the first side neighbour that is standable, holds no pawn and is not the
                // caster's cell. A caster already beside the target therefore moves to another
                // side.
                if (cell == caster.Position) continue;
                if (!cell.Standable(caster.Map)) continue;
                if (cell.GetFirstPawn(caster.Map) != null) continue;
                return cell;
            }
            // Fallback: any adjacent 8-way cell
            foreach (IntVec3 cell in GenAdj.CellsAdjacent8Way(target))
            {
                // Diagonal cells are allowed here, and pawns are not checked. If all four side
                // cells are blocked, a standable diagonal with a pawn on it can still be picked.
                if (cell.Standable(caster.Map) && cell != caster.Position)
                    return cell;
            }
            return IntVec3.Invalid;
        }

        public override bool Valid(LocalTargetInfo target, bool throwMessages = false)
        {
            if (!base.Valid(target, throwMessages)) return false;
            // A cell target has a null Thing, so it passes this check.
            if (target.Thing == this.parent.pawn)
            {
                if (throwMessages) Messages.Message("Cannot target self.", MessageTypeDefOf.RejectInput, false);
                return false;
            }
            return true;
        }
    }
}
