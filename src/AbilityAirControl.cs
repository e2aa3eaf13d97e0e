/*
 * Runs a player's physics while an airborne aiming state is active: Configure turns off the
 * physics component's own gravity, Enter damps carried momentum, Step is called each tick to move
 * the body, and PrepareExit restores normal gravity and grounding before leaving. All four write
 * to the same PlayerPhysics and PlayerBody, so the gravity_modifier set by Step stays in force
 * until PrepareExit resets it to one.
 */
using HarmonyLib;
using UnityEngine;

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
            physics.gravity_modifier = (BoplFixedMath.Fix)0.3M;
            body.externalVelocity = Vec2.zero;
            if (info.isGrounded) return;

            // Airborne entry keeps a tenth of the current momentum, e.g. a self-imposed velocity
            // of (10, 0) becomes (1, 0); grounded entry skips this and keeps only the zeroed
            // external velocity.
            body.selfImposedVelocity = info.selfImposedVelocity * (BoplFixedMath.Fix)0.1M;
            body.externalVelocity = info.externalVelocity * (BoplFixedMath.Fix)0.1M;
        }

        internal static void Step(
            PlayerPhysics physics,
            PlayerBody body,
            BoplFixedMath.Fix delta,
            bool aiming)
        {
            physics.gravity_modifier = aiming ?
                (BoplFixedMath.Fix)0.3M :
                BoplFixedMath.Fix.One;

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

            // While aiming, speeds above AirAimMaxSpeed are scaled back to exactly that length
            // with the direction unchanged.
            if (aiming && Vec2.Magnitude(body.selfImposedVelocity) > ExpansionCatalog.AirAimMaxSpeed)
            {
                body.selfImposedVelocity =
                    Vec2.NormalizedSafe(body.selfImposedVelocity) * ExpansionCatalog.AirAimMaxSpeed;
            }
        }

        internal static void PrepareExit(PlayerPhysics physics, PlayerBody body)
        {
            physics.gravity_modifier = BoplFixedMath.Fix.One;
            StickyRoundedRectangle ground = physics.getAttachedGround();
            if (physics.IsGrounded() && ground != null && !ground.IsDestroyed &&
                ground.gameObject.activeInHierarchy)
            {
                physics.AlignToGround();
                return;
            }
            // With the ground missing, destroyed or inactive, the body is detached and levelled
            // instead of aligned to it.
            if (physics.IsGrounded())
            {
                physics.UnGround(true, false);
            }
            body.rotation = BoplFixedMath.Fix.Zero;
        }
    }
}
