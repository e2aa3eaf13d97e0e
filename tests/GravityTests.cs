/*
 * Plays Gravity Flip and Zero Gravity matches on the shared example host. It checks what happens
 * to players, platforms and duplicator copies while the gravity status lasts and after it ends. A
 * separate class checks the ray geometry against the water and colliders without a match. Each
 * match test starts a fresh match and lets 60 ticks pass before acting. It drives everything
 * through player input and tick counts, so later waits are the gravity duration minus the ticks
 * already spent.
 */
using System.Linq;
using BoplFixedMath;
using UnityEngine;
using Xunit;
using static BoplArsenal.Tests.Match;

namespace BoplArsenal.Tests
{
    /// <summary>Gravity Flip and Zero Gravity in the match, and the game's duplicator on the plug-in's objects.</summary>
    [Collection("host")]
    public class GravityTests
    {
        /// <summary>
        /// The Host argument comes from the "host" collection fixture, which boots the example host
        /// before any test here runs.
        /// </summary>
        public GravityTests(Host host) { }

        /// <summary>Player 1 holds its ability button for a quarter second and lets go; the ray fires as it is released.</summary>
        static void Cast()
        {
            Player player = ExampleHost.Player(1);
            // Fifteen ticks is the quarter-second hold, and the button must go back to false for
            // the release to fire. The two extra ticks let the ray land before callers inspect the
            // result.
            player.AbilityButtons[0] = true; ExampleHost.Run(15); player.AbilityButtons[0] = false;
            ExampleHost.Run(2);
        }

        [Fact]
        public void GravityFlipLiftsPlayerTwoOntoThePlatformAboveForThreeSeconds()
        {
            ExampleHost.StartMatch("Gravity Flip");
            ExampleHost.Run(60);
            Player target = ExampleHost.Player(2);
            // Walks player 2 right, one tick at a time, until it passes x = 9. Clearing the input
            // then gives it 20 ticks to stop before player 1 casts.
            target.Input = Vec2.right;
            while (At(target).x < (Fix)9L) ExampleHost.Run(1);
            target.Input = Vec2.zero;
            ExampleHost.Run(20);
            Cast();
            GravityStatus status = GravityStatus.Player(2);
            Assert.True(status != null && status.Inverted);
            // Sixty ticks after the flip, player 2 must be standing yet above y = 2, so it has
            // fallen upward against the platform above.
            ExampleHost.Run(60);
            Assert.True(Grounded(target) && At(target).y > (Fix)2L, "player 2 fell up onto the underside of the right platform");
            Assert.NotNull(Object.FindObjectOfType<GravityAura>());
            // Together with the earlier 60 ticks, this waits out exactly the gravity duration
            // counted from the status check. After that, the status and the aura must both be
            // gone.
            ExampleHost.Run(ExampleHost.Ticks(ExpansionMath.GravityDuration) - 60);
            Assert.Null(GravityStatus.Player(2));
            Assert.Null(Object.FindObjectOfType<GravityAura>());
            Assert.True(target.IsAlive);
        }

        [Fact]
        public void ZeroGravityFloatsPlayerTwoOnItsMomentumThenLetsItFall()
        {
            ExampleHost.StartMatch("Zero Gravity", "Duplicator");
            ExampleHost.Run(60);
            Player target = ExampleHost.Player(2), caster = ExampleHost.Player(1);
            // A slow push of 0.3 gives player 2 sideways momentum that it keeps once its input is
            // cleared at the cast.
            target.Input = new Vec2((Fix)0.3m, Fix.Zero);
            // This is the same hold-and-release as Cast, inlined so the target's input can be
            // cleared between the release and the two settling ticks.
            caster.AbilityButtons[0] = true; ExampleHost.Run(15); caster.AbilityButtons[0] = false;
            target.Input = Vec2.zero;
            ExampleHost.Run(2);
            Assert.False(GravityStatus.Player(2).Inverted);
            Vec2 start = At(target);
            ExampleHost.Run(60);
            Vec2 middle = At(target);
            ExampleHost.Run(60);
            Assert.False(Grounded(target));
            // The same height after 120 ticks means no vertical acceleration at all. The equal
            // 60-tick displacements checked next mean a constant horizontal speed.
            Assert.Equal(start.y, At(target).y);
            Assert.True(middle.x - start.x > (Fix)1L, "the slide carries on in the air");
            Assert.True(Fix.Abs(At(target).x - middle.x - (middle.x - start.x)) < (Fix)0.01m, "without drag");
            // The duplicator's clone of player 2 floats as long as player 2 does.
            DuplicatorTests.Shoot(target, At(target) + new Vec2(Fix.Zero, (Fix)2L), Vec2.down);
            ExampleHost.Run(1);
            // The clone is the one SlimeController for player number 2 that is not the player's
            // own slime. Single fails if the shot made none or several.
            SlimeController clone = Updater.updatables.OfType<SlimeController>().Single(x => x.playerNumber == 2 && x != target.slime);
            Assert.Equal(GravityStatus.Player(2).Progress, clone.GetComponent<GravityStatus>().Progress);
            // 121 ticks have passed since the status check (60 + 60 + 1), so this lands exactly at
            // the end of the duration.
            ExampleHost.Run(ExampleHost.Ticks(ExpansionMath.GravityDuration) - 121);
            Assert.Null(GravityStatus.Player(2));
            ExampleHost.Run(30);
            Assert.True(Grounded(target) && target.IsAlive, "gravity is back and player 2 lands");
        }

        [Fact]
        public void ZeroGravityFreesAPlatformThatGlidesHomeAndTheDuplicatorCopiesItsStatus()
        {
            ExampleHost.StartMatch("Zero Gravity", "Duplicator");
            ExampleHost.Run(60);
            StickyRoundedRectangle platform = Updater.updatables.OfType<StickyRoundedRectangle>().First(x => x.name.StartsWith("Left platform"));
            BoplBody body = platform.GetGroundBody();
            Vec2 home = body.position;
            // A flip of a body that has no gravity of its own is ignored.
            GravityStatus.Apply(platform.gameObject, true, ExpansionMath.GravityDuration);
            Assert.Null(platform.GetComponent<GravityStatus>());

            // The aim points up and to the left, and the next assertions expect the ray to give
            // the left platform a gravity status.
            ExampleHost.Player(1).Aim = new Vec2((Fix)(-7L), (Fix)5.5m);
            Cast();
            Assert.NotNull(platform.GetComponent<GravityStatus>());
            // While floating, the platform is expected to have a gravity scale of one on both its
            // ground body and its collider's body, with its AnimateVelocity disabled, so only
            // physics moves it. At the end the scale is zero again and the animation is enabled
            // again.
            Assert.Equal(Fix.One, body.gravityScale);
            Assert.Equal(Fix.One, body.GetComponent<IPhysicsCollider>().GetBody().gravityScale);
            Assert.False(platform.GetComponent<AnimateVelocity>().enabled);
            // An upward kick of 2 units per second must carry the platform more than 0.5 above
            // home within 30 ticks.
            body.velocity = new Vec2(Fix.Zero, (Fix)2L);
            ExampleHost.Run(30);
            Assert.True(body.position.y > home.y + (Fix)0.5m);

            // The offset from player 2 to the platform is passed to Duplicate as the shot
            // direction.
            DuplicatorTests.Duplicate(body.position - At(ExampleHost.Player(2)));
            ExampleHost.Run(2);
            // The copy of a platform shows up as a Boulder that still carries a
            // StickyRoundedRectangle and gravity scale one.
            Boulder copy = Updater.updatables.OfType<Boulder>().Single();
            Assert.NotNull(copy.GetComponent<StickyRoundedRectangle>());
            Assert.Equal(Fix.One, copy.GetComponent<BoplBody>().gravityScale);
            Assert.True(Fix.Abs(platform.GetComponent<GravityStatus>().Progress - copy.GetComponent<GravityStatus>().Progress) < (Fix)0.01m, "the copy has the time left");

            // Just short of the duration the platform is still away from home. Within one more
            // second it must be exactly back on home, with its status removed.
            ExampleHost.Run(ExampleHost.Ticks(ExpansionMath.GravityDuration) - 30);
            Assert.NotEqual(home, body.position);
            ExampleHost.Run(ExampleHost.Ticks(Fix.One));
            Assert.Equal(home, body.position);
            Assert.Null(platform.GetComponent<GravityStatus>());
            Assert.Equal(Fix.Zero, body.gravityScale);
            Assert.True(platform.GetComponent<AnimateVelocity>().enabled);
        }
    }

    /// <summary>How the gravity ray meets the water and what lies behind it.</summary>
    public class GravityRayRules
    {
        [Fact]
        public void TheRayBouncesOffTheWaterOnlyOnItsWayDownInReachAndNotInSpace()
        {
            Vec2 from = new Vec2(Fix.Zero, (Fix)3L), down = new Vec2((Fix)0.5m, -(Fix)0.5m);
            // From (0, 3) along (0.5, -0.5) with reach 10, the water counts as hit at distance 4.
            // The same ray misses with reach 3, never hits with the space flag set, and misses
            // once WaterDirection has turned it upward.
            Assert.True(GravityRayMath.WaterHit(from, down, Fix.One, (Fix)10L, false, out Fix distance));
            Assert.Equal((Fix)4L, distance);
            Assert.Equal(new Vec2((Fix)0.5m, (Fix)0.5m), GravityRayMath.WaterDirection(down));
            Assert.False(GravityRayMath.WaterHit(from, down, Fix.One, (Fix)3L, false, out _));
            Assert.False(GravityRayMath.WaterHit(from, down, Fix.One, (Fix)10L, true, out _));
            Assert.False(GravityRayMath.WaterHit(from, GravityRayMath.WaterDirection(down), Fix.One, (Fix)10L, false, out _));
            // A collider wholly behind the origin is no hit; one around it is hit at once.
            Assert.False(GravityRayMath.ForwardHit(-(Fix)3L, -Fix.One, (Fix)10L, out _));
            Assert.True(GravityRayMath.ForwardHit(-Fix.One, Fix.One, (Fix)10L, out distance) && distance == Fix.Zero);
        }
    }
}
