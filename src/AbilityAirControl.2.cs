/*
 * Adjusts a player's physics for an airborne aiming state. Configure switches off the physics
 * object's own gravity step. Enter damps the velocity carried in, and Step runs each tick, adding
 * gravity itself at 0.3 strength while aiming and capping aiming speed.
 */
using BoplFixedMath;
using HarmonyLib;

namespace BoplArsenal
{
    internal static class AbilityAirControl
    {
        internal static void Configure(PlayerPhysics physics)
        {
            AccessTools.Field(typeof(PlayerPhysics), "ApplyGravity").SetValue(physics, false);
        }

        internal static void Enter(PlayerPhysics physics, PlayerBody body, PlayerInfo info)
        {
            physics.gravity_modifier = (Fix)0.3m;
            body.externalVelocity = Vec2.zero;
            if (info.isGrounded) return;
            // Only in the air is 10% of the incoming velocity kept, so a self-imposed speed of 20
            // becomes 2; on the ground the external velocity stays at zero.
            body.selfImposedVelocity = info.selfImposedVelocity * (Fix)0.1m;
            body.externalVelocity = info.externalVelocity * (Fix)0.1m;
        }

        internal static void Step(PlayerPhysics physics, PlayerBody body, Fix delta, bool aiming)
        {
            physics.gravity_modifier = aiming ? (Fix)0.3m : Fix.One;
            if (physics.IsGrounded())
            {
                physics.Move(Vec2.zero, delta, true);
                physics.DropPlatformTest();
            }
            else
            {
                physics.AddGravityFactor();
                physics.VelocityBasedRaycasts(true, delta);
            }
            // Scaling the normalized vector keeps the direction and caps the length exactly at
            // AirAimMaxSpeed.
            if (aiming && Vec2.Magnitude(body.selfImposedVelocity) > ExpansionCatalog.AirAimMaxSpeed)
            {
                body.selfImposedVelocity = Vec2.NormalizedSafe(body.selfImposedVelocity) * ExpansionCatalog.AirAimMaxSpeed;
            }
        }
    }
}
