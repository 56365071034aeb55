/*
 * Tracks up to 16 smoke areas, each a time-bucketed history of deposited smoke that decays into a
 * Density and a lagging Spread. Deposit joins the nearest compatible active area, or starts an
 * inactive one, then adds the amount to the current time cell. Advance recomputes each active area
 * and deactivates it once both values fall below MinimumDensity.
 */
using System;
using UnityEngine;

namespace LethalSmoking.Smoking
{
    internal sealed class AmbientSmokeField
    {
        internal sealed class Area
        {
            internal bool Active, Sheltered;
            internal Vector3 Origin;
            internal float Density, Spread;
            internal uint Revision;
            /// <summary>
            /// Ring buffer of 45 cells of 2 s each, about 90 s of history; a stamp records which
            /// absolute cell a slot currently holds.
            /// </summary>
            private readonly int[] stamps = new int[AmbientSmokeField.History];
            private readonly float[] amounts = new float[AmbientSmokeField.History];

            internal void Start(Vector3 origin, bool sheltered)
            {
                Array.Clear(amounts, 0, amounts.Length);
                Origin = origin;
                Sheltered = sheltered;
                Active = true;
                Density = Spread = 0f;
                Revision++;
            }

            internal void Deposit(float burnedFraction, bool test, double now)
            {
                // For example, now = 100 gives cell 50 and slot 5; a deposit of 0.5 adds 0.05
                // there, or 0.1 when test is set.
                var cell = (int)(Math.Max(0d, now) / AmbientSmokeField.CellSeconds);
                var slot = cell % AmbientSmokeField.History;
                // A differing stamp means the slot still holds a cell from an earlier lap, so its
                // amount is discarded first.
                if (stamps[slot] != cell)
                {
                    stamps[slot] = cell;
                    amounts[slot] = 0f;
                }
                amounts[slot] += burnedFraction * AmbientSmokeField.UnitPerCigarette *
                                 (test ? 2f : 1f);
            }

            internal void Advance(double now)
            {
                var total = 0f;
                // Sheltered smoke starts clearing later, over 64–88 s of age instead of 38–62 s.
                var clearStart = Sheltered ? 64f : 38f;
                var clearEnd = Sheltered ? 88f : 62f;
                for (var i = 0; i < AmbientSmokeField.History; i++)
                {
                    if (amounts[i] <= 0f) continue;
                    // Age is measured from the middle of the cell: stamp 50 at now = 110 gives age
                    // 9, erosion 0.99505, clearance 0, so 0.05 contributes about 0.0498.
                    var age = Mathf.Max(0f, (float)(now -
                        (stamps[i] + 0.5) * AmbientSmokeField.CellSeconds));
                    if (age >= clearEnd) { amounts[i] = 0f; continue; }
                    var erosion = 1f - age * 0.00055f;
                    var clearance = Mathf.InverseLerp(clearStart, clearEnd, age);
                    total += amounts[i] * erosion * (1f - Mathf.SmoothStep(0f, 1f, clearance));
                }
                Density = Mathf.Clamp01(total);
                // Spread trails Density by at most 0.035 per call, so an area grows and fades
                // gradually.
                Spread = Mathf.MoveTowards(Spread, Density, 0.035f);
                if (total < AmbientSmokeField.MinimumDensity &&
                    Spread < AmbientSmokeField.MinimumDensity) Active = false;
            }
        }

        internal const int MaxAreas = 16;
        private const float CellSeconds = 2f;
        private const int History = 45;
        private const float JoinDistanceSquared = 25f;
        private const float UnitPerCigarette = 0.1f;
        internal const float MinimumDensity = 0.001f;

        internal readonly Area[] Areas = new Area[MaxAreas];

        internal AmbientSmokeField()
        {
            for (var i = 0; i < Areas.Length; i++) Areas[i] = new Area();
        }

        internal int Deposit(
            Vector3 point,
            bool sheltered,
            float amount,
            bool test,
            double now,
            int mask
        )
        {
            if (amount <= 0f) return -1;
            Area nearest = null, free = null;
            // The limit tightens to each accepted area's distance, so the closest area within 5 m
            // wins.
            var distance = JoinDistanceSquared;
            foreach (var area in Areas)
            {
                if (!area.Active) { if (free == null) free = area; continue; }
                var delta = point - area.Origin;
                var squared = delta.sqrMagnitude;
                // An area is joinable only with the same shelter flag, within 1.2 m vertically,
                // and with no collider on the mask between the point and the area's origin.
                if (area.Sheltered != sheltered || squared >= distance ||
                    Mathf.Abs(delta.y) > 1.2f ||
                    Physics.Linecast(point, area.Origin, mask, QueryTriggerInteraction.Ignore))
                    continue;
                distance = squared;
                nearest = area;
            }

            if (nearest == null)
            {
                // If every area is active and none qualifies, the smoke is dropped and -1 is
                // returned.
                if (free == null) return -1;
                nearest = free;
                nearest.Start(point, sheltered);
            }
            nearest.Deposit(amount, test, now);
            return Array.IndexOf(Areas, nearest);
        }

        internal void Advance(double now)
        {
            foreach (var area in Areas)
                if (area.Active) area.Advance(now);
        }

        internal void Clear()
        {
            // Only the flag is cleared; Start wipes the amounts when an area is reused.
            foreach (var area in Areas) area.Active = false;
        }
    }
}
