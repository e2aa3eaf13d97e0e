/*
 * Fixed-point geometry for portals: finding where a moving point first reaches a gate circle,
 * pushing a gate clear of a rotated, beveled box, and placing a body just past the partner gate.
 * Clearance is the shared extra gap that keeps these results off the exact boundary.
 */
using BoplFixedMath;
using UnityEngine;

namespace BoplArsenal
{
    public static class PortalMath
    {
        public static readonly Fix Clearance = (Fix)0.08m;

        /// <summary>
        /// Solves the ray-circle quadratic on the assumption that direction is unit length. An
        /// origin on or inside the circle is a hit at distance zero. Example: origin (0,0),
        /// direction (1,0), center (5,0), radius 1 gives value 24, projection -5, discriminant 1
        /// and distance 4.
        /// </summary>
        public static bool Hit(Vec2 origin, Vec2 direction, Vec2 center, Fix radius, Fix maxDistance,
            out Fix distance)
        {
            Vec2 difference = origin - center;
            Fix value = Vec2.Dot(difference, difference) - radius * radius;
            distance = Fix.Zero;
            if (direction == Vec2.zero || maxDistance < Fix.Zero || radius < Fix.Zero) return false;
            if (value <= Fix.Zero) return true;
            Fix projection = Vec2.Dot(difference, direction);
            if (projection >= Fix.Zero) return false;
            Fix discriminant = projection * projection - value;
            if (discriminant < Fix.Zero) return false;
            distance = -projection - Fix.Sqrt(discriminant);
            return distance <= maxDistance;
        }

        /// <summary>
        /// Computes the signed distance from center to the box, less bevel. Below portalRadius, it
        /// pushes center along the nearest face or corner normal until it sits Clearance beyond.
        /// Example: right (1,0), extents (1,1), bevel 0, local (1.5,0), radius 1 gives signed 0.5
        /// and a push of 0.58.
        /// </summary>
        public static bool SeparateTerrain(Vec2 center, Fix portalRadius, Vec2 terrainCenter, Vec2 right,
            Vec2 extents, Fix bevel, out Vec2 corrected)
        {
            Vec2 up = Vec2.MulByI(right);
            Vec2 offset = center - terrainCenter;
            Vec2 local = new Vec2(Vec2.Dot(offset, right), Vec2.Dot(offset, up));
            Vec2 distance = new Vec2(Fix.Abs(local.x) - extents.x, Fix.Abs(local.y) - extents.y);
            Vec2 edge = new Vec2(Fix.Max(distance.x, Fix.Zero), Fix.Max(distance.y, Fix.Zero));
            Fix outside = Vec2.Magnitude(edge);
            Fix signed = outside + Fix.Min(Fix.Max(distance.x, distance.y), Fix.Zero) - bevel;
            corrected = center;
            if (signed >= portalRadius) return false;

            Vec2 normal;
            if (outside > Fix.Zero)
            {
                normal = new Vec2(edge.x * (local.x < Fix.Zero ? -Fix.One : Fix.One),
                    edge.y * (local.y < Fix.Zero ? -Fix.One : Fix.One)) / outside;
            }
            else if (distance.x > distance.y)
            {
                normal = local.x < Fix.Zero ? -Vec2.right : Vec2.right;
            }
            else
            {
                normal = local.y < Fix.Zero ? -Vec2.up : Vec2.up;
            }

            corrected += (right * normal.x + up * normal.y) * (portalRadius - signed + Clearance);
            return true;
        }

        public static Vec2 Exit(Vec2 contact, Vec2 direction, Vec2 entry, Vec2 exit, Fix radius, Fix padding)
        {
            Vec2 tangent = new Vec2(-direction.y, direction.x);
            Fix side = Vec2.Dot(contact - entry, tangent);
            // Clamping to ±0.8 radius keeps the square root's argument at least 0.36 radius², so
            // the exit lands past the partner circle at the contact's lateral offset.
            side = Fix.Max(-radius * (Fix)0.8m, Fix.Min(radius * (Fix)0.8m, side));
            Fix advance = Fix.Sqrt(radius * radius - side * side) + padding + Clearance;
            return exit + tangent * side + direction * advance;
        }
    }
}
