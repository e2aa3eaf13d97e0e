/*
 * Plays Cake Toss, Engine and Spike matches through ExampleHost and checks riding a thrown cake,
 * frosting where a cake breaks, sliding and spikes off frosting, the cake's carry limit, patch
 * merging and capping, and frosting removal. Each test starts its own match, advances the
 * simulation a tick at a time with Run, drives players through Aim, AbilityButtons, Input and
 * SetPosition, then asserts on positions, velocities and CakeSurface queries. The tests share one
 * Host in the "host" collection and run one after another, so any static value a test changes must
 * be put back.
 */
using System.Collections.Generic;
using System.Linq;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static BoplArsenal.Tests.Match;

namespace BoplArsenal.Tests
{
    /// <summary>Cake Toss, its frosting and spikes launched off frosting, played through the example host.</summary>
    [Collection("host")]
    public class CakeTests
    {
        /// <summary>
        /// Takes the shared Host fixture only so xunit creates it before these tests run; nothing
        /// is kept from it.
        /// </summary>
        public CakeTests(Host host) { }

        /// <summary>A loose weightless item.</summary>
        static BoplBody Item(Vec2 at)
        {
            var go = new GameObject("Loose item");
            go.SetActive(false);
            go.AddComponent<FixTransform>().position = at;
            go.AddComponent<DPhysicsCircle>().radius = (Fix)0.3m;
            BoplBody body = go.AddComponent<BoplBody>();
            body.gravityScale = Fix.Zero;
            go.AddComponent<Item>();
            go.SetActive(true);
            return body;
        }

        /// <summary>Player 1 holds the button for the given ticks and runs on until its cake flies.</summary>
        static BoplBody Throw(Vec2 aim, int hold)
        {
            Player player = ExampleHost.Player(1);
            player.Aim = aim;
            // Holds the button for exactly hold ticks, then polls one tick at a time for up to 30
            // ticks and returns the body of the first CakeProjectile found, failing the test if
            // none appears.
            player.AbilityButtons[0] = true; ExampleHost.Run(hold); player.AbilityButtons[0] = false;
            for (int i = 0; i < 30; i++)
            {
                ExampleHost.Run(1);
                CakeProjectile cake = Object.FindObjectOfType<CakeProjectile>();
                if (cake != null) return cake.GetComponent<BoplBody>();
            }
            throw new Xunit.Sdk.XunitException("no cake was thrown");
        }

        [Fact]
        public void CakeTossCarriesPlayer2ThenLetsGoAtItsSpeed()
        {
            ExampleHost.StartMatch("Cake Toss");
            ExampleHost.Run(60);
            Player target = ExampleHost.Player(2);
            BoplBody cake = Throw(Vec2.NormalizedSafe(new Vec2(1, 2)), 30);
            // Player 2 is put one unit ahead of the cake along player 1's normalized aim, then
            // holds its own ability button for 20 ticks.
            target.SetPosition(cake.position + ExampleHost.Player(1).Aim, null);
            target.AbilityButtons[0] = true;
            ExampleHost.Run(20);
            Assert.True(Vec2.Distance(At(target), cake.position) < (Fix)3L, "player 2 rides the cake");
            Assert.True(At(target).y > (Fix)8L);
            Assert.True(target.slime.gameObject.activeSelf, "a carried player's controls are off");
            target.AbilityButtons[0] = false;
            // Runs until 0.65 seconds' worth of ticks have passed since player 2 was placed,
            // counting the 20 already run, before comparing vertical speeds.
            ExampleHost.Run(ExampleHost.Ticks((Fix)0.65m) - 20);
            PlayerBody body = target.slime.GetComponent<PlayerBody>();
            Assert.True(Fix.Abs(body.Velocity.y - cake.velocity.y) < (Fix)2L, "let go at the cake's speed");
            Fix x = At(target).x;
            ExampleHost.Run(10);
            Assert.True(At(target).x - x > Fix.One, "player 2 moves on sideways");
            ExampleHost.Run(10);
            Assert.True(Vec2.Distance(At(target), cake.position) > (Fix)4L, "player 2 is free");
        }

        [Fact]
        public void CakeFrostsThePlatformItBreaksOn()
        {
            ExampleHost.StartMatch("Cake Toss");
            ExampleHost.Run(60);
            Player target = ExampleHost.Player(2);
            // A 2-tick hold along +x; ten ticks later no CakeProjectile may be left, so the cake
            // has already broken on the ground.
            Throw(Vec2.right, 2);
            ExampleHost.Run(10);
            Assert.Null(Object.FindObjectOfType<CakeProjectile>());
            StickyRoundedRectangle ground = Platform("Ground");
            // Coverage is tested at player 2's position widened by its physics radius, while (10,
            // -2) is a point the frosting must not reach.
            Assert.True(CakeSurface.Covers(ground, At(target), target.slime.GetComponent<PlayerPhysics>().radius), "the ground is frosted under player 2");
            Assert.False(CakeSurface.Covers(ground, new Vec2(10, -2), Fix.Zero));
            Vec2 before = At(target);
            target.Input = Vec2.left;
            ExampleHost.Run(20);
            Assert.True(Vec2.Distance(At(target), before) < (Fix)0.1m, "no grip on frosting");
            // Harmony's AccessTools reads the private slimeTrailBlobs list; it must hold blobs,
            // and none of them may be active while player 2 is on frosting.
            var blobs = (List<GameObject>)AccessTools.Field(typeof(SlimeTrailHandler), "slimeTrailBlobs").GetValue(target.slime.GetComponent<SlimeTrailHandler>());
            Assert.NotEmpty(blobs);
            Assert.DoesNotContain(blobs, x => x.activeSelf);
        }

        [Fact]
        public void AnEngineOnFrostingSlidesDownhill()
        {
            ExampleHost.StartMatch("Engine");
            Player player = ExampleHost.Player(1);
            // Player 1 gets 60 ticks to settle at (-5.7, 6); the coat at (-5.5, 4) then frosts the
            // platform before the 2-tick press that yields the RocketEngine.
            player.SetPosition(new Vec2((Fix)(-5.7m), (Fix)6L), null);
            ExampleHost.Run(60);
            CakeSurface.Coat(new Vec2((Fix)(-5.5m), (Fix)4L), Fix.One);
            player.AbilityButtons[0] = true; ExampleHost.Run(2); player.AbilityButtons[0] = false;
            RocketEngine engine = Object.FindObjectOfType<RocketEngine>();
            Vec2 start = engine.GetComponent<DPhysicsBox>().position;
            ExampleHost.Run(30);
            Vec2 end = engine.GetComponent<DPhysicsBox>().position;
            Assert.True(end.y < start.y - (Fix)1L, "down the platform's end");
            Assert.True(end.x > start.x);
        }

        [Fact]
        public void ASpikeCastThroughFrostingFliesOff()
        {
            ExampleHost.StartMatch("Spike");
            Player player = ExampleHost.Player(1);
            player.SetPosition(new Vec2(-9, 6), null);
            Player below = ExampleHost.Player(2);
            below.SetPosition(new Vec2(-9, 0), null);
            ExampleHost.Run(60);
            // Player 1 must be attached to the left platform before the coat at (-9, 2) frosts it;
            // the button then stays held through the cast.
            Assert.Same(Platform("Left platform"), player.slime.GetComponent<PlayerPhysics>().getAttachedGround());
            CakeSurface.Coat(new Vec2(-9, 2), Fix.One);
            player.AbilityButtons[0] = true;
            ExampleHost.Run(2);
            CakeSpike flying = Object.FindObjectOfType<CakeSpike>();
            Assert.NotNull(flying);
            DPhysicsBox box = flying.GetComponent<DPhysicsBox>();
            // Checked right after casting: the spike is below y = 2 and moves down faster than 85
            // with no x speed.
            Assert.True(box.position.y < (Fix)2L, "out of the platform's frosted underside");
            Assert.True(box.velocity.y < -(Fix)85L && box.velocity.x == Fix.Zero);
            Assert.Equal(LayerMask.NameToLayer("Projectile"), flying.gameObject.layer);
            Assert.Equal(1, flying.GetComponent<Projectile>().PlayerOwnerId);
            ExampleHost.Run(5);
            // Compared with == instead of Assert.Null because the reference stays set; Object's
            // equality, as in Unity, treats a destroyed object as null.
            Assert.True(flying == null, "it breaks on the ground below");
            Assert.False(below.IsAlive, "it hurts the player in its way");
            player.AbilityButtons[0] = false;
            ExampleHost.Run(10);
            Assert.True(player.IsAlive && player.slime.gameObject.activeSelf);
        }

        [Fact]
        public void ACakeCarriesAtMost24Things()
        {
            ExampleHost.StartMatch("Cake Toss");
            CakeProjectile.Fire(1, new Vec2(0, 20), Vec2.zero, Fix.One);
            // Item i sits at x = -12 + i, y = 30, so the 25 items span x = -12 to 12, and the cake
            // is fired directly rather than thrown by a player.
            BoplBody[] items = Enumerable.Range(0, 25).Select(i => Item(new Vec2(-12 + i, 30))).ToArray();
            ExampleHost.Run(1);
            CakeProjectile cake = Object.FindObjectOfType<CakeProjectile>();
            // Each item goes to Hit in turn; the first 24 count as Held, while the 25th stays
            // loose and keeps a positive InverseMass.
            foreach (BoplBody item in items) cake.Hit(item.gameObject);
            Assert.Equal(24, items.Count(CakeProjectile.Held));
            Assert.False(CakeProjectile.Held(items[24]));
            Assert.True(items[24].InverseMass > Fix.Zero);
        }

        [Fact]
        public void CloseFrostingMergesAndAPlatformHoldsSixteenPatches()
        {
            ExampleHost.StartMatch("Cake Toss");
            ExampleHost.Run(1);
            StickyRoundedRectangle ground = Platform("Ground");
            Fix scale = (Fix)0.25m;
            // Two coats of scale 0.25 placed 0.3 apart in x must leave a single patch on the
            // ground.
            CakeSurface.Coat(new Vec2(-8, -1), scale);
            CakeSurface.Coat(new Vec2((Fix)(-7.7m), (Fix)(-1L)), scale);
            Assert.Single(CakeSurface.Capture(ground.gameObject));
            // Sixteen more coats at x = -7 through 8 must leave exactly 16 patches, with x = -8.6
            // no longer covered and x = -7 still covered.
            for (int i = 1; i <= 16; i++) CakeSurface.Coat(new Vec2(-8 + i, -1), scale);
            Assert.Equal(16, CakeSurface.Capture(ground.gameObject).Count);
            Assert.False(CakeSurface.Covers(ground, new Vec2((Fix)(-8.6m), (Fix)(-2L)), Fix.Zero), "the oldest patch went");
            Assert.True(CakeSurface.Covers(ground, new Vec2(-7, -2), Fix.Zero));
        }

        [Fact]
        public void DeathBeamsAndWaterRemoveFrosting()
        {
            ExampleHost.StartMatch("Cake Toss");
            ExampleHost.Run(60);
            StickyRoundedRectangle ground = Platform("Ground");
            Player target = ExampleHost.Player(2);
            // The scale-2 coat at (2, -1) is then hit by player 2's death, a beam and water in
            // turn, and after each a point outside that removal is checked to stay covered.
            CakeSurface.Coat(new Vec2(2, -1), (Fix)2L);
            target.slime.GetComponent<PlayerCollision>().killPlayer(1);
            Assert.False(CakeSurface.Covers(ground, new Vec2(2, -2), Fix.Zero), "cleaned within 4 of the death");
            Assert.True(CakeSurface.Covers(ground, new Vec2(-4, -2), Fix.Zero));
            // The beam is set up straight down from (-4, 5), and coverage is checked right after
            // without running a tick.
            new GameObject("Beam", typeof(FixTransform), typeof(DPhysicsBox)).AddComponent<BeamObject>().SetDimensions(0, new Vec2(-4, 5), Vec2.down, (Fix)10L, (Fix)0.5m);
            Assert.False(CakeSurface.Covers(ground, new Vec2(-4, -2), Fix.Zero), "a beam burns it off");
            Assert.True(CakeSurface.Covers(ground, new Vec2(8, -2), Fix.Zero));
            Fix water = SceneBounds.WaterHeight;
            // Water drops to height zero for 10 ticks; the finally block restores the old height
            // so later tests on the shared host see the usual water.
            SceneBounds.WaterHeight = Fix.Zero;
            try { ExampleHost.Run(10); }
            finally { SceneBounds.WaterHeight = water; }
            Assert.Empty(CakeSurface.Capture(ground.gameObject));
        }
    }
}
