/*
 * Stand-in for the game's things: cells, things with hit points and comps, pawns that draft, tick
 * and die into corpses, the comms console, power, the projectile interceptor and death actions.
 * Only the members that the mod and the stand-in host use, doing plain, simple work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse;
using UnityEngine;
using Verse.AI.Group;

namespace Verse
{
    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;

        public static readonly IntVec3 Invalid = new IntVec3(-1000, -1000, -1000);

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public bool IsValid => y >= 0;

        public float DistanceTo(IntVec3 other)
            => (float)Math.Sqrt((x - other.x) * (x - other.x) + (z - other.z) * (z - other.z));

        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public bool Equals(IntVec3 other) => this == other;
        public override bool Equals(object obj) => obj is IntVec3 other && this == other;
        public override int GetHashCode() => (x * 397 ^ y) * 397 ^ z;
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public class Thing
    {
        /// <summary>
        /// One count for the whole process, so an ID is never given twice, even across games.
        /// </summary>
        private static int nextID;

        public ThingDef def;
        public int thingIDNumber = ++nextID;
        public int HitPoints;

        public Map Map { get; private set; }
        public IntVec3 Position { get; set; }
        public bool Destroyed { get; private set; }
        public bool Spawned => Map != null;

        public virtual int MaxHitPoints
            => def.statBases.TryGetValue("MaxHitPoints", out float hitPoints) ? (int)hitPoints : 100;

        public virtual string LabelShortCap => def.label.CapitalizeFirst();

        public void SpawnSetup(Map map)
        {
            Map = map;
            map.things.Add(this);
        }

        public void DeSpawn()
        {
            Map.things.Remove(this);
            Map = null;
        }

        public virtual void Kill(DamageInfo dinfo)
        {
            if (Spawned) DeSpawn();
            Destroyed = true;
        }

        /// <summary>
        /// Lowers hit points by the damage, or a pawn's health, as its body takes the damage and its
        /// hit points stay whole. Tells PostApplyDamage how much was dealt, and kills the thing when
        /// none is left.
        /// </summary>
        public void TakeDamage(DamageInfo dinfo)
        {
            if (Destroyed) return;
            SummaryHealthHandler body = (this as Pawn)?.health.summaryHealth;
            int left = body != null ? MaxHitPoints - body.lost : HitPoints;
            int dealt = Math.Min((int)dinfo.Amount, left);
            if (body != null) body.lost += dealt;
            else HitPoints -= dealt;
            PostApplyDamage(dinfo, dealt);
            if (left - dealt <= 0) Kill(dinfo);
        }

        public virtual void PostApplyDamage(DamageInfo dinfo, float totalDamageDealt) { }

        public virtual IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn myPawn)
        {
            yield break;
        }
    }

    public class ThingWithComps : Thing
    {
        public List<ThingComp> AllComps { get; } = new List<ThingComp>();

        public T GetComp<T>() where T : ThingComp => AllComps.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Makes one comp of each compClass listed in the def and hands it its props.
        /// </summary>
        public void InitializeComps()
        {
            foreach (CompProperties props in def.comps)
            {
                var comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                AllComps.Add(comp);
                comp.Initialize(props);
            }
        }
    }

    public static class ThingCompUtility
    {
        public static T TryGetComp<T>(this Thing thing) where T : ThingComp
            => (thing as ThingWithComps)?.GetComp<T>();
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void Initialize(CompProperties props) => this.props = props;

        public virtual void CompTick() { }

        public virtual void PostDraw() { }
    }

    public class Building : ThingWithComps { }

    public class Corpse : ThingWithComps
    {
        public Pawn InnerPawn;

        public override string LabelShortCap => InnerPawn.LabelShortCap;
    }

    public class Pawn : ThingWithComps
    {
        public PawnKindDef kindDef;
        public Faction Faction;
        public Pawn_DraftController drafter;
        public Pawn_AbilityTracker abilities;
        public readonly Pawn_HealthTracker health;

        public bool Dead { get; private set; }
        public bool Drafted => drafter != null && drafter.Drafted;

        public override string LabelShortCap => (kindDef?.label ?? def.label).CapitalizeFirst();

        public Pawn() => health = new Pawn_HealthTracker { summaryHealth = { pawn = this } };

        public Lord GetLord() => Map?.lords.FirstOrDefault(lord => lord.ownedPawns.Contains(this));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick()
        {
            foreach (ThingComp comp in AllComps) comp.CompTick();
        }

        public void Notify_Teleported(bool endCurrentJob = true, bool resetTweenedPos = true) { }

        /// <summary>
        /// Dies: leaves its lord, becomes a corpse at its cell, and then its race's death action
        /// worker runs with that corpse and the lord.
        /// </summary>
        public override void Kill(DamageInfo dinfo)
        {
            Map map = Map;
            IntVec3 cell = Position;
            Lord lord = GetLord();
            lord?.ownedPawns.Remove(this);
            Dead = true;
            if (map == null) return;
            DeSpawn();
            var corpse = (Corpse)GenSpawn.Spawn(new Corpse { InnerPawn = this }, cell, map);
            def.race?.DeathActionWorker?.PawnDied(corpse, lord);
        }
    }

    /// <summary>
    /// A pawn's health. The game spreads damage over body parts; here it is one sum of what is lost.
    /// </summary>
    public class Pawn_HealthTracker
    {
        public readonly SummaryHealthHandler summaryHealth = new SummaryHealthHandler();
    }

    public class SummaryHealthHandler
    {
        public Pawn pawn;
        public int lost;

        public float SummaryHealthPercent => 1f - (float)lost / pawn.MaxHitPoints;
    }

    public abstract class DeathActionWorker
    {
        public abstract void PawnDied(Corpse corpse, Lord prevLord);
    }

    public class DeathActionWorker_BigExplosion : DeathActionWorker
    {
        public override void PawnDied(Corpse corpse, Lord prevLord)
        {
            if (corpse?.Map == null) return;
            GenExplosion.DoExplosion(corpse.Position, corpse.Map, 4.9f, DamageDefOf.Bomb, corpse.InnerPawn);
        }
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.HitPoints = thing.MaxHitPoints;
            (thing as ThingWithComps)?.InitializeComps();
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map)
        {
            newThing.Position = loc;
            newThing.SpawnSetup(map);
            return newThing;
        }
    }
}

namespace RimWorld
{
    public class Pawn_DraftController
    {
        public Pawn pawn;
        private bool drafted;

        public Pawn_DraftController(Pawn pawn) => this.pawn = pawn;

        public bool Drafted
        {
            get => drafted;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => drafted = value;
        }
    }

    public class CompPowerTrader : ThingComp
    {
        public bool PowerOn { get; set; } = true;
    }

    public class Building_CommsConsole : Building
    {
        /// <summary>
        /// The console's own options: one call to each faction that is not the player's and not
        /// hidden.
        /// </summary>
        public override IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn myPawn)
        {
            foreach (Faction faction in Find.FactionManager.AllFactions)
            {
                if (faction.def.isPlayer || faction.def.hidden) continue;
                yield return new FloatMenuOption($"Call {faction.Name}",
                    () => Messages.Message($"{myPawn.LabelShortCap} called {faction.Name}.",
                        MessageTypeDefOf.NegativeEvent, false));
            }
        }
    }

    public class CompProperties_ProjectileInterceptor : CompProperties
    {
        public float radius = 3f;
        public int hitPoints = 200;

        public CompProperties_ProjectileInterceptor() => compClass = typeof(CompProjectileInterceptor);
    }

    public class CompProjectileInterceptor : ThingComp
    {
        public int currentHitPoints;

        private CompProperties_ProjectileInterceptor Props => (CompProperties_ProjectileInterceptor)props;

        /// <summary>
        /// The shield is up while it holds hit points.
        /// </summary>
        public bool Active => currentHitPoints > 0;

        public override void Initialize(CompProperties props)
        {
            base.Initialize(props);
            currentHitPoints = Props.hitPoints;
        }

        /// <summary>
        /// Always draws the emitter's orbs, and the shield globe around them while it is active.
        /// </summary>
        public override void PostDraw()
        {
            Graphics.DrawMesh("InterceptorOrbs", parent.Position);
            if (Active) Graphics.DrawMesh($"InterceptorGlobe r{Props.radius}", parent.Position);
        }
    }
}

namespace UnityEngine
{
    /// <summary>
    /// Stand-in for the renderer: records each draw call so that what was drawn can be read back.
    /// </summary>
    public static class Graphics
    {
        public static readonly List<string> Drawn = new List<string>();

        public static void DrawMesh(string mesh, Verse.IntVec3 at) => Drawn.Add($"{mesh} at {at}");
    }
}
