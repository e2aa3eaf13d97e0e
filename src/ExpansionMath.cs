/*
 * Pure fixed-point helpers that turn durations, masses, scales and positions into the speeds,
 * factors and hit tests used by the expansion abilities; none of them keep any state.
 */
using BoplFixedMath;

namespace BoplArsenal
{
    public static class ExpansionMath
    {
        public static Fix GravityDuration => (Fix)3;
        public static Fix BlackHoleEffectFactor(bool invert) =>
            invert ? (Fix)1.5m : Fix.Zero;
        public static Fix BlackHoleEdibleInverseMass(Fix inverseMass) =>
            inverseMass == Fix.Zero ? Fix.One : inverseMass;
        /// <summary>
        /// Remaining time over the 3-second duration, clamped: 1.5 gives 0.5 and a negative value
        /// gives 0.
        /// </summary>
        public static Fix GravityProgress(Fix remaining) => Fix.Clamp01(remaining / GravityDuration);
        /// <summary>
        /// Flip negates gravity. Otherwise the value toggles for zero gravity: zero becomes 1 and
        /// any nonzero value becomes 0.
        /// </summary>
        public static Fix GravityValue(Fix original, bool flip) =>
            flip ? -original : original == Fix.Zero ? Fix.One : Fix.Zero;
        /// <summary>
        /// With a walking speed of 10, a speed of ±5 is allowed and 6 is not.
        /// </summary>
        public static bool CakeJumpAllowed(Fix speed, Fix walkingSpeed) => Fix.Abs(speed) <= walkingSpeed / (Fix)2;
        /// <summary>
        /// Gives 18 at no hold and 62 from 1.2 seconds on; 0.6 seconds gives 40.
        /// </summary>
        public static Fix GlueSpeed(Fix heldTime) => Fix.Lerp((Fix)18, (Fix)62, Fix.Clamp01(heldTime / (Fix)1.2m));
        public static Fix SurfaceDistance(Fix a, Fix b, Fix circumference)
        {
            // a and b are fractions around a loop, and the distance takes the shorter way round:
            // 0.9 and 0.1 differ by 0.8, so 0.2 × circumference is returned.
            Fix difference = Fix.Abs(a - b) % Fix.One;
            return Fix.Min(difference, Fix.One - difference) * circumference;
        }
        public static Vec2 GlueMomentum(Vec2 a, Fix inverseMassA, Vec2 b, Fix inverseMassB)
        {
            // A zero or negative inverse mass counts as immovable, and that body's velocity wins.
            // Otherwise the weighting by the other body's inverse mass equals a mass-weighted
            // average of the two velocities.
            if (inverseMassA <= Fix.Zero && inverseMassB <= Fix.Zero) return Vec2.zero;
            if (inverseMassA <= Fix.Zero) return a;
            if (inverseMassB <= Fix.Zero) return b;
            return (a * inverseMassB + b * inverseMassA) / (inverseMassA + inverseMassB);
        }
        public static Fix ThrowSpeed(Fix heldTime, Fix gain, Fix minimumForce, Fix maximumForce, Fix mass)
        {
            // The force is lerped from minimum to maximum by heldTime × gain clamped to 0–1, then
            // divided by mass; a mass of zero or less returns 0.
            if (mass <= Fix.Zero) return Fix.Zero;
            return Fix.Lerp(minimumForce, maximumForce, Fix.Clamp01(heldTime * gain)) / mass;
        }
        public static Fix FanStrength(Fix scale) => Fix.Clamp(scale, (Fix)0.25m, (Fix)3);
        /// <summary>
        /// Only the left, right and bottom bounds are tested.
        /// </summary>
        public static bool ProjectileOutside(Vec2 at, Fix left, Fix right, Fix bottom) =>
            at.x < left || at.x > right || at.y < bottom;
        public static bool SpikeColliderNeedsInit(bool flying, bool initialized) => !flying || !initialized;
        public static Vec2 SpikeLaunchCenter(Vec2 surface, Vec2 normal, Vec2 right, Vec2 extents, Fix clearance)
        {
            Vec2 up = Vec2.MulByI(right);
            // length is the half-extent of the box projected onto the normal. The center is moved
            // along outward until its distance along the normal is length + clearance. When
            // outward barely faces the normal (0.0001 or less), it moves straight along the normal
            // instead.
            Fix length = Fix.Abs(Vec2.Dot(right, normal)) * extents.x + Fix.Abs(Vec2.Dot(up, normal)) * extents.y;
            Vec2 outward = -up;
            Fix facing = Vec2.Dot(outward, normal);
            return surface + (facing > (Fix)0.0001m ? outward * ((length + clearance) / facing) : normal * (length + clearance));
        }
        /// <summary>
        /// 60 × scale / radius, with radius floored at 1 and the result clamped to 2–45: radius 3
        /// at scale 1 gives 20, and radius 1 gives 60, which is clamped to 45.
        /// </summary>
        public static Fix TerrainBatSpeed(Fix radius, Fix playerScale) =>
            Fix.Clamp((Fix)60 * playerScale / Fix.Max(Fix.One, radius), (Fix)2, (Fix)45);
        /// <summary>
        /// 0.8 × scale, but never below 0.15; a scale of 0.1 gives 0.15.
        /// </summary>
        public static Fix MineTriggerRadius(Fix scale) => Fix.Max((Fix)0.15m, (Fix)0.8m * scale);
        public static float EyeLocalScale(float worldSize, float parentScale, float spriteWidth) =>
            worldSize / (System.Math.Max(0.001f, System.Math.Abs(parentScale)) * System.Math.Max(0.001f, spriteWidth));
        /// <summary>
        /// The inverse mass scales by old over new scale, so doubling the scale halves it; the new
        /// scale is floored at 0.001.
        /// </summary>
        public static Fix RescaleMass(Fix inverseMass, Fix oldScale, Fix newScale) =>
            inverseMass * oldScale / Fix.Max((Fix)0.001m, newScale);
        public static bool ClearsWater(Fix height, Fix radius, Fix water, bool space) => space || height - radius > water;
        /// <summary>
        /// 6 / radius clamped to 0.25–2.5; radius 4 gives 1.5.
        /// </summary>
        public static Fix PossessionSpeed(Fix radius) =>
            Fix.Clamp((Fix)6 / Fix.Max((Fix)0.1m, radius), (Fix)0.25m, (Fix)2.5m);
        public static Vec2 ParryVelocity(Vec2 incoming, Vec2 fallback)
        {
            Fix speed = Vec2.Magnitude(incoming);
            // Reverses the incoming direction and scales the speed by 2.6, clamped to 65–140, so
            // 30 becomes 78. Below 0.01 the fallback vector is used as the direction.
            Vec2 direction = speed > (Fix)0.01m ? -incoming / speed : fallback;
            return direction * Fix.Min((Fix)140, Fix.Max((Fix)65, speed * (Fix)2.6m));
        }
        public static bool InFan(Vec2 relative, Vec2 direction, Fix scale)
        {
            Fix along = Vec2.Dot(relative, direction);
            Fix across = Fix.Abs(Vec2.Dot(relative, new Vec2(-direction.y, direction.x)));
            // A rectangle in the fan's frame, reaching from 0.5 behind to 9 ahead and 2.2 to each
            // side, all multiplied by scale.
            return along >= -(Fix)0.5m * scale && along <= (Fix)9 * scale && across <= (Fix)2.2m * scale;
        }
        public static Vec2 LifeDirection(int hierarchy, int turn)
        {
            // Hierarchy 5 and turn 2 give (5 + 6 + 8) % 8 = 3, so the angle passed to Vec2 is
            // 3π/4.
            int octant = (hierarchy % 8 + turn % 8 * 3 + 8) % 8;
            return new Vec2(Fix.Pi / (Fix)4 * (Fix)octant);
        }
    }
}
