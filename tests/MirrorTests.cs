/*
 * Drives Mirror matches on the shared host. It checks the mirror form, how the mirror redirects an
 * opponent's beam and gun rays along its own aim, where redirection stops, and how the
 * whole-then-broken cycle advances. CastMirror starts the match, lets it settle and leaves player
 * 1's button held, so the mirror stays up until a test releases it. Tests then steer the mirror
 * through player 1's Aim and read the outcome from the beams or the gun's recorded rays. The last
 * test checks the cycle timing on its own, without a match.
 */
using System.Linq;
using BoplFixedMath;
using UnityEngine;
using Xunit;
using static BoplArsenal.Tests.Match;

namespace BoplArsenal.Tests
{
    /// <summary>Mirror through the example host: the form, beams and gun rays it redirects, and their limits.</summary>
    [Collection("host")]
    public class MirrorTests
    {
        public MirrorTests(Host host) { }

        static BeamObject[] Beams() => Object.FindObjectsOfType<BeamObject>();

        /// <summary>Player 1 turns into a mirror aimed along aim, in the air after a jump where asked, next to player 2 holding the opponent's ability.</summary>
        static MirrorAbility CastMirror(string opponent, Vec2 aim, bool jump = false)
        {
            ExampleHost.StartMatch("Mirror", opponent);
            ExampleHost.Run(60);
            Player player = ExampleHost.Player(1);
            // With jump set, the 15 ticks after the jump put the player in the air before the
            // cast.
            if (jump) { player.slime.GetComponent<PlayerPhysics>().Jump(); ExampleHost.Run(15); }
            player.Aim = aim;
            player.AbilityButtons[0] = true;
            // The button stays down, and after 0.3 seconds Active must hold exactly one mirror.
            ExampleHost.Run(ExampleHost.Ticks((Fix)0.3m));
            return MirrorAbility.Active.Single();
        }

        [Fact]
        public void MirrorFormTurnsWithTheStickBreaksInCyclesAndHandsThePlayerBack()
        {
            MirrorAbility mirror = CastMirror("Magnet gun", Vec2.right);
            Player player = ExampleHost.Player(1);
            Assert.Equal(1, mirror.PlayerId);
            Assert.False(player.slime.gameObject.activeSelf);
            Assert.True(mirror.Reflecting);
            // In mirror form the body falls at 0.3 of normal gravity.
            Assert.Equal((Fix)0.3m, mirror.GetComponent<PlayerPhysics>().gravity_modifier);
            SpriteRenderer frame = mirror.GetComponentsInChildren<SpriteRenderer>().Single(x => x.name == "Mirror transformed body");
            Color pixel = frame.sprite.texture.GetPixel(0, 0);
            // The frame texture's first pixel is expected to be red 0.9 and green 0.2, each scaled
            // by 0.8, to two decimals.
            Assert.Equal(0.9f * 0.8f, pixel.r, 2);
            Assert.Equal(0.2f * 0.8f, pixel.g, 2);
            Assert.True(mirror.GetComponentsInChildren<SpriteRenderer>().Single(x => x.name == "Mirror animated face").enabled);
            player.Aim = Vec2.up;
            ExampleHost.Run(1);
            Assert.Equal(Vec2.up, mirror.AimDirection);
            // After three whole seconds the mirror breaks.
            ExampleHost.Run(ExampleHost.Ticks((Fix)3L));
            Assert.True(mirror.Broken);
            player.AbilityButtons[0] = false;
            // Releasing does not end the form at once. It is still active 0.2 seconds later and
            // must be gone within the next 0.05 seconds; the loop stops early as soon as it is.
            ExampleHost.Run(ExampleHost.Ticks((Fix)0.2m));
            Assert.Contains(mirror, MirrorAbility.Active);
            for (int tick = 0; tick < ExampleHost.Ticks((Fix)0.05m) && MirrorAbility.Active.Count > 0; tick++) ExampleHost.Run(1);
            Assert.Empty(MirrorAbility.Active);
            Assert.True(player.IsAlive && player.slime.gameObject.activeSelf);
            Assert.True(player.slime.GetComponent<PlayerPhysics>().IsGrounded(), "the player comes back on the ground it stood on");
        }

        [Fact]
        public void AWholeMirrorRedirectsTheBeamAlongItsAimAndSparesItsPlayer()
        {
            MirrorAbility mirror = CastMirror("Beam", Vec2.up);
            Player caster = ExampleHost.Player(2);
            Vec2 toMirror = Vec2.NormalizedSafe(mirror.Center - At(caster));
            // Player 2 aims its beam straight at the mirror's centre, and 30 ticks later player 1
            // turns the mirror to (-1, 1).
            caster.Aim = toMirror;
            caster.AbilityButtons[0] = true;
            ExampleHost.Run(30);
            ExampleHost.Player(1).Aim = new Vec2(-Fix.One, Fix.One);
            ExampleHost.Run(10);
            Assert.True(ExampleHost.Player(1).IsAlive);
            // The incoming beam is found by its direction and the outgoing one by matching the
            // mirror's aim. The incoming beam must stop short of the centre, and the outgoing one
            // must start at OutgoingOrigin.
            BeamObject incoming = Beams().Single(x => Vec2.Distance(x.direction, toMirror) < (Fix)0.01m);
            Assert.Equal(2, incoming.PlayerOwnerId);
            Assert.True(incoming.length < Vec2.Distance(incoming.basePosition, mirror.Center), "the beam ends at the mirror");
            BeamObject outgoing = Beams().Single(x => x.direction == mirror.AimDirection);
            Assert.Equal(mirror.OutgoingOrigin, outgoing.basePosition);
            caster.AbilityButtons[0] = false;
            // Two ticks after the release no beam is left.
            ExampleHost.Run(2);
            Assert.Empty(Beams());
            Assert.True(caster.slime.gameObject.activeSelf);
        }

        [Fact]
        public void ABrokenMirrorLetsTheBeamThroughToItsPlayer()
        {
            MirrorAbility mirror = CastMirror("Beam", Vec2.up);
            // Three seconds after casting the mirror is broken. The beam then passes through and
            // kills player 1 within three ticks, and no beam leaves upward.
            ExampleHost.Run(ExampleHost.Ticks((Fix)3L));
            Assert.True(mirror.Broken);
            Player caster = ExampleHost.Player(2);
            caster.Aim = Vec2.NormalizedSafe(mirror.Center - At(caster));
            caster.AbilityButtons[0] = true;
            ExampleHost.Run(3);
            Assert.False(ExampleHost.Player(1).IsAlive);
            Assert.DoesNotContain(Beams(), x => x.direction == Vec2.up);
        }

        [Fact]
        public void AGunRayIsDrawnToTheMirrorAndFiredAgainFromIt()
        {
            // The mirror is cast with no aim, then aimed at the left platform one tick later.
            MirrorAbility mirror = CastMirror("Grow", Vec2.zero);
            StickyRoundedRectangle target = Object.FindObjectsOfType<StickyRoundedRectangle>().Single(x => x.name.StartsWith("Left platform"));
            ExampleHost.Player(1).Aim = Vec2.NormalizedSafe(target.GetGroundBody().position - mirror.Center);
            ExampleHost.Run(1);
            Player shooter = ExampleHost.Player(2);
            Vec2 from = At(shooter);
            shooter.Aim = Vec2.NormalizedSafe(mirror.Center - from);
            shooter.AbilityButtons[0] = true; ExampleHost.Run(5); shooter.AbilityButtons[0] = false; ExampleHost.Run(1);
            var gun = shooter.slime.abilities[0].GetComponent<ShootScaleChange>();
            // Two rays are recorded. The first is the shooter's own, cut before the mirror; the
            // second starts at OutgoingOrigin along the mirror's aim and grows the platform to
            // 1.5, while the shooter is left untouched.
            Assert.Equal(2, gun.Rays.Count);
            Assert.Equal((Vector2)from, gun.Rays[0].from);
            Assert.True(gun.Rays[0].distance < (float)Vec2.Distance(from, mirror.Center), "drawn up to the mirror");
            Assert.Equal((Vector2)mirror.OutgoingOrigin, gun.Rays[1].from);
            Assert.Equal((Vector2)mirror.AimDirection, gun.Rays[1].direction);
            Assert.Equal((Fix)1.5m, target.rr.Scale);
            Assert.True(shooter.slime.gameObject.activeSelf);
        }

        [Fact]
        public void ADuplicatorRayIsFiredOnFromAHoveringMirrorAndCopiesWhatItMeets()
        {
            // The jump makes the mirror hover in the air when the duplicator ray meets it.
            MirrorAbility mirror = CastMirror("Duplicator", Vec2.zero, true);
            ExampleHost.Player(1).Aim = Vec2.NormalizedSafe(Platform("Right platform").GetGroundBody().position - mirror.Center);
            ExampleHost.Run(1);
            Player shooter = ExampleHost.Player(2);
            DuplicatorTests.Duplicate(Vec2.NormalizedSafe(mirror.Center - At(shooter)));
            var gun = shooter.slime.abilities[0].GetComponent<ShootDuplicator>();
            Assert.Equal(2, gun.Rays.Count);
            Assert.Equal((Vector2)mirror.AimDirection, gun.Rays[1].direction);
            // The single Boulder is the copy, named after the right platform that the redirected
            // ray reached.
            Assert.StartsWith("Right platform", Updater.updatables.OfType<Boulder>().Single().name);
        }

        [Fact]
        public void RedirectionStopsAfterThreeBeamAndFourRayBounces()
        {
            ExampleHost.StartMatch("Mirror", "Mirror");
            ExampleHost.Run(60);
            Player left = ExampleHost.Player(1), right = ExampleHost.Player(2);
            // The two mirrors face each other, so anything redirected bounces between them.
            left.Aim = Vec2.right; right.Aim = Vec2.left;
            left.AbilityButtons[0] = right.AbilityButtons[0] = true;
            ExampleHost.Run(ExampleHost.Ticks((Fix)0.3m));
            MirrorAbility first = MirrorAbility.Active.Single(x => x.PlayerId == 1);
            Vec2 above = first.Center + Vec2.up * (Fix)3L;
            // A beam body is injected 3 units above the first mirror, pointing down.
            DetPhysics.Get().AddBeamBody(new BeamBody { id = 7, position = above, direction = Vec2.down, scale = Fix.One });
            ExampleHost.Run(1);
            // Ordered by beam id, the beams are the injected one, then three redirections
            // alternating right and left, and no fourth. Both players survive.
            Assert.Equal(new[] { Vec2.down, Vec2.right, Vec2.left, Vec2.right }, Beams().OrderBy(x => x.beamId).Select(x => x.direction));
            Assert.True(left.IsAlive && right.IsAlive);

            var gun = FixTransform.InstantiateFixed(GameContent.AbilityIcons.sprites[GameContent.AbilityIcons.IndexOf("Grow")].associatedGameObject, above).GetComponent<ShootScaleChange>();
            bool fired = false;
            ((IGun)gun).Shoot(above, Vec2.down, ref fired, 3, false);
            // The same kind of gun ray gives five rays, the shot plus four bounces, and the first
            // mirror's box keeps scale one.
            Assert.Equal(5, gun.Rays.Count);
            Assert.Equal(Fix.One, first.GetComponent<DPhysicsBox>().Scale);
        }

        [Fact]
        public void MirrorCycleIsWholeForThreeSecondsAndBrokenForTwo()
        {
            var cycle = new MirrorCycle();
            // Traced through: 2.8 of the 3 whole seconds returns false. Adding 0.5 reaches 3.3,
            // breaks the mirror and carries 0.3 over. Adding 1.6 reaches 1.9 of the 2 broken
            // seconds. Zero and negative steps change nothing. Adding 0.2 reaches 2.1, mends it
            // and carries 0.1. In this sequence Advance returns true just on the steps that change
            // state.
            Assert.False(cycle.Advance((Fix)2.8m));
            Assert.True(cycle.Advance((Fix)0.5m));
            Assert.True(cycle.Broken);
            Assert.Equal((Fix)0.3m, cycle.Elapsed);
            Assert.False(cycle.Advance((Fix)1.6m));
            Assert.False(cycle.Advance(Fix.Zero) || cycle.Advance(-Fix.One));
            Assert.True(cycle.Advance((Fix)0.2m));
            Assert.False(cycle.Broken);
            Assert.Equal((Fix)0.1m, cycle.Elapsed);
        }
    }
}
