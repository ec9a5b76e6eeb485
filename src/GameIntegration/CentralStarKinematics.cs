/*
 * Tracks the moving members of a central multi-star system in universe coordinates, one tick at a
 * time. Update turns the contract's AU offsets for the current tick and the next tick into
 * positions, per-second velocities and reaches around the host. It also moves each visual star
 * other than the host. Nearest, Gravity, IsClear and IsArrivalClear read those arrays, so their
 * answers reflect the tick last passed to Update.
 */
using System;
using TitanWorlds.Models;

namespace TitanWorlds.GameIntegration
{
    internal sealed class CentralStarKinematics
    {
        internal const double UnitsPerAu = 40000.0;
        private const double NativeGravityScale = 6.4e13;
        private const double NativeGravityConstant = 1.3538551990520382E-06;
        internal const double TicksPerSecond = 60.0;

        private readonly CentralMultiStarSystem _system;
        private MasterVector[] _now;
        private MasterVector[] _next;
        private readonly double[] _arrivalRadii;
        private long _tick = long.MinValue;

        internal CentralStarKinematics(CentralMultiStarSystem system)
        {
            _system = system;
            CentralStarMember[] members = system.Contract.Members;
            Count = members.Length;
            _now = new MasterVector[Count];
            _next = new MasterVector[Count];
            Positions = new VectorLF3[Count];
            Velocities = new VectorLF3[Count];
            NextPositions = new VectorLF3[Count];
            Masses = new float[Count];
            ViewRadii = new float[Count];
            PhysicsRadii = new float[Count];
            OccupiedRadii = new double[Count];
            RealizationRadii = new double[Count];
            _arrivalRadii = new double[Count];
            // For example, radius 1 with an occupied radius of 0.05 AU gives a physics radius of
            // 1200 and an occupied radius of 2000 units. The realization radius is then max(2400,
            // 2000) = 2400, and the arrival radius is max(1200, 2000) = 2000.
            for (int i = 0; i < Count; i++)
            {
                Masses[i] = members[i].Mass;
                ViewRadii[i] = members[i].Radius * 800f;
                PhysicsRadii[i] = members[i].Radius * 1200f;
                double occupied = members[i].OccupiedRadiusAu * UnitsPerAu;
                OccupiedRadii[i] = occupied;
                RealizationRadii[i] = Math.Max(PhysicsRadii[i] * 2.0, occupied);
                _arrivalRadii[i] = Math.Max(PhysicsRadii[i], occupied);
            }
        }

        internal int Count { get; private set; }
        internal VectorLF3[] Positions { get; private set; }
        internal VectorLF3[] Velocities { get; private set; }
        internal VectorLF3[] NextPositions { get; private set; }
        internal float[] Masses { get; private set; }
        internal float[] ViewRadii { get; private set; }
        internal float[] PhysicsRadii { get; private set; }
        internal double[] OccupiedRadii { get; private set; }
        internal double[] RealizationRadii { get; private set; }
        internal VectorLF3 Center { get; private set; }
        internal double Extent { get; private set; }
        internal double Reach { get; private set; }
        internal double ArrivalReach { get; private set; }
        internal long Tick { get { return _tick; } }

        internal void Update(long tick)
        {
            // Negative ticks are treated as tick 0, and repeating the last tick does nothing.
            if (tick < 0) tick = 0;
            if (tick == _tick) return;
            // Advancing by exactly one tick reuses the old next-tick buffer as the current one and
            // computes only the new next tick. Any other jump recomputes both, including the first
            // call, when _tick is still long.MinValue.
            if (tick == _tick + 1 && _tick >= 0)
            {
                MasterVector[] recycled = _now;
                _now = _next;
                _next = recycled;
                _system.Contract.WritePositions(tick + 1, _next);
            }
            else
            {
                _system.Contract.WritePositions(tick, _now);
                _system.Contract.WritePositions(tick + 1, _next);
            }
            VectorLF3 host = _system.Host.uPosition;
            double maximum = 0.0, maximumPhysicalReach = 0.0, maximumArrivalReach = 0.0;
            for (int i = 0; i < Count; i++)
            {
                MasterVector before = _now[i], after = _next[i];
                MasterVector delta = after - before;
                VectorLF3 offset = new VectorLF3(before.X, before.Y, before.Z) * UnitsPerAu;
                VectorLF3 position = host + offset;
                // A change of 0.001 AU per tick becomes 0.001 × 40000 × 60 = 2400 units per
                // second. As a result, NextPositions equals the host plus the next tick's offset.
                VectorLF3 velocity = new VectorLF3(delta.X, delta.Y, delta.Z) *
                    (UnitsPerAu * TicksPerSecond);
                Positions[i] = position;
                Velocities[i] = velocity;
                NextPositions[i] = position + velocity * (1.0 / TicksPerSecond);
                double distance = offset.magnitude;
                maximum = Math.Max(maximum, distance);
                // Extent is the farthest member centre from the host. Reach and ArrivalReach
                // instead add each member's physics or arrival radius to its distance.
                maximumPhysicalReach = Math.Max(maximumPhysicalReach, distance + PhysicsRadii[i]);
                maximumArrivalReach = Math.Max(maximumArrivalReach, distance + _arrivalRadii[i]);
                StarData visual = _system.VisualMembers[i];
                if (!ReferenceEquals(visual, _system.Host)) visual.uPosition = position;
            }
            Center = host;
            Extent = maximum;
            Reach = maximumPhysicalReach;
            ArrivalReach = maximumArrivalReach;
            _tick = tick;
        }

        /// <summary>
        /// Returns the member whose surface, measured with the caller's radii, is closest. The
        /// clearance goes negative when the point lies inside that radius, and with no members the
        /// result is index 0 with double.MaxValue.
        /// </summary>
        internal int Nearest(VectorLF3 point, float[] radii, out double clearance)
        {
            int best = 0;
            clearance = double.MaxValue;
            for (int i = 0; i < Count; i++)
            {
                double native = (point - Positions[i]).magnitude - radii[i];
                if (native < clearance) { clearance = native; best = i; }
            }
            return best;
        }

        internal VectorLF3 Gravity(VectorLF3 point)
        {
            return Gravity(point, Positions, Masses, PhysicsRadii);
        }

        /// <summary>
        /// Each member pulls with NativeGravity(mass) divided by the squared distance. The distance
        /// is raised to at least the physics radius so the pull stops growing inside the star, and
        /// any member within one unit of the point is skipped.
        /// </summary>
        internal static VectorLF3 Gravity(
            VectorLF3 point, VectorLF3[] positions, float[] masses, float[] physicsRadii)
        {
            VectorLF3 total = VectorLF3.zero;
            for (int i = 0; i < positions.Length; i++)
            {
                VectorLF3 delta = positions[i] - point;
                double distance = delta.magnitude;
                if (distance <= 1.0) continue;
                total += delta / distance * (NativeGravity(masses[i]) /
                    Square(Math.Max(distance, physicsRadii[i])));
            }
            return total;
        }

        internal static double NativeGravity(float mass)
        {
            return NativeGravityScale * mass * NativeGravityConstant * 4.0;
        }

        internal bool IsClear(VectorLF3 point, double clearance)
        {
            for (int i = 0; i < Count; i++)
            {
                double radius = PhysicsRadii[i] + clearance;
                // A point is blocked only when it lies strictly inside a sphere whose radius is
                // the physics radius plus the clearance. A member is skipped when a negative
                // clearance shrinks that radius to zero or below.
                if (radius > 0.0 && (point - Positions[i]).sqrMagnitude < radius * radius) return false;
            }
            return true;
        }

        internal bool IsArrivalClear(VectorLF3 point, double clearance)
        {
            for (int i = 0; i < Count; i++)
            {
                // This applies the same test as IsClear, using the larger of each member's physics
                // radius and occupied radius.
                double radius = _arrivalRadii[i] + clearance;
                if (radius > 0.0 && (point - Positions[i]).sqrMagnitude < radius * radius) return false;
            }
            return true;
        }

        private static double Square(double value) { return value * value; }
    }
}
