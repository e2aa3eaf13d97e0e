/*
 * Tests the Glue Gun through the example host: shots that glue players, blobs that land on ground
 * or items, items held in place, and platforms welded into one composite body. Fire holds the
 * button for 20 ticks and releases it. Landed then polls tick by tick until exactly one blob has
 * landed. Weld builds two loose platforms above player 1 and glues them from below, and two tests
 * start from its result. Glue is removed by fire (FireArea, BurnAt) or by frosting
 * (CakeSurface.Coat), and each test checks what the removal releases.
 */
using System.Linq;
using BoplFixedMath;
using UnityEngine;
using Xunit;

namespace BoplArsenal.Tests
{
    /// <summary>Glue Gun matches played through the example host: blobs, glued players, held items, welded platforms.</summary>
    [Collection("host")]
    public class GlueTests
    {
        /// <summary>
        /// The Host argument only ties the class to the "host" collection fixture.
        /// </summary>
        public GlueTests(Host host) { }

        /// <summary>The player charges the shot for a third of a second along the aim and lets go.</summary>
        static void Fire(Player player, Vec2 aim)
        {
            player.Aim = aim;
            // Twenty ticks held make the third-of-a-second charge; two more ticks follow the
            // release.
            player.AbilityButtons[0] = true; ExampleHost.Run(20); player.AbilityButtons[0] = false;
            ExampleHost.Run(2);
        }

        static GlueBlob Landed()
        {
            // Runs one tick at a time, up to 180, stopping at the first landed blob; Single below
            // then throws unless exactly one blob has landed.
            for (int i = 0; i < 180 && !GlueBlob.Active.Any(b => b.Landed); i++) ExampleHost.Run(1);
            return GlueBlob.Active.Single(b => b.Landed);
        }

        static BoplBody Item(Vec2 at, Vec2 velocity, Fix gravity)
        {
            var go = new GameObject("Glued item");
            go.SetActive(false);
            go.layer = LayerMask.NameToLayer("item");
            go.AddComponent<FixTransform>().position = at;
            go.AddComponent<DPhysicsCircle>().radius = (Fix)0.3m;
            BoplBody body = go.AddComponent<BoplBody>();
            // The gravity scale is a parameter, so a test can slide an item with zero gravity.
            body.HierarchyNumber = 1; body.gravityScale = gravity; body.StartVelocity = velocity;
            go.AddComponent<Item>();
            go.SetActive(true);
            return body;
        }

        /// <summary>Two loose platforms of mass 1 side by side, 0.1 apart, over player 1, who glues them from below.</summary>
        static (StickyRoundedRectangle left, StickyRoundedRectangle right, GlueBlob bond) Weld()
        {
            ExampleHost.StartMatch("Glue Gun");
            StickyRoundedRectangle Platform(Vec2 at)
            {
                GameObject prefab = GameContent.PlatformPrefab("Loose platform", new Vec2(Fix.One, (Fix)0.25m), (Fix)0.25m, Fix.One);
                GameObject platform = FixTransform.InstantiateFixed(prefab, at);
                // The prefab is a template, destroyed as soon as the platform is instantiated.
                Object.DestroyImmediate(prefab);
                return platform.GetComponent<StickyRoundedRectangle>();
            }
            // The platforms are centered at x -3.15 and x -0.55, both at height 3.
            var parts = (Platform(new Vec2((Fix)(-3.15m), (Fix)3L)), Platform(new Vec2((Fix)(-0.55m), (Fix)3L)));
            ExampleHost.Run(60);
            Fire(ExampleHost.Player(1), Vec2.up);
            GlueBlob bond = Landed();
            // Six ticks after landing let the bond take hold before the parts are returned.
            ExampleHost.Run(6);
            return (parts.Item1, parts.Item2, bond);
        }

        [Fact]
        public void GlueGunShotGluesAPlayerAndCoatsThePlatformItLandsOnUntilFireBurnsIt()
        {
            ExampleHost.StartMatch("Glue Gun", "Glue Gun");
            ExampleHost.Run(60);
            Player shooter = ExampleHost.Player(1), target = ExampleHost.Player(2);
            Fire(shooter, Vec2.right);
            ExampleHost.Run(3);
            Assert.Empty(GlueBlob.Active);
            // The shot hit player 2 and was used up, so no blob remains and player 2's speed
            // factor is below 0.1.
            Assert.True(GluePlayer.Factor(2) < (Fix)0.1m, "the blob was used up gluing player 2");
            StickyRoundedRectangle ground = target.slime.GetComponent<PlayerPhysics>().getAttachedGround();
            Fire(target, Vec2.up);
            GlueBlob blob = Landed();
            Assert.Same(ground, blob.Ground);
            ExampleHost.Run(1);
            Assert.True(blob.GetComponentInChildren<MeshRenderer>().enabled, "the ribbon coats the surface");
            // Fire owned by player 1, set at the blob's center on the same ground, removes the
            // blob within one tick.
            PlacedGadget.FireArea(1, blob.Center, ground, Fix.One);
            ExampleHost.Run(1);
            Assert.Empty(GlueBlob.Active);
        }

        [Fact]
        public void GlueUnderfootSlowsWalkingAndJumpingAndADrillInItComesOut()
        {
            ExampleHost.StartMatch("Drill", "Glue Gun");
            ExampleHost.Run(60);
            Player driller = ExampleHost.Player(1), gluer = ExampleHost.Player(2);
            Fire(gluer, Vec2.up);
            GlueBlob blob = Landed();
            PlayerPhysics physics = gluer.slime.GetComponent<PlayerPhysics>();
            gluer.Input = Vec2.right; ExampleHost.Run(6); gluer.Input = Vec2.zero;
            // On glue, the speed after six ticks of walking stays positive but under 0.4 of the
            // normal speed.
            Assert.True(physics.groundedSpeed > Fix.Zero && physics.groundedSpeed < (Fix)0.4m * physics.Speed);
            physics.Jump();
            // The glued jump gives an upward velocity of 10.5, while jumpStrength reads 30.
            Assert.True(Vec2.Distance(new Vec2(Fix.Zero, (Fix)10.5m), gluer.slime.GetComponent<PlayerBody>().externalVelocity) < (Fix)0.001m);
            Assert.Equal((Fix)30L, physics.jumpStrength);

            // Places the driller right on the blob.
            driller.slime.GetComponent<PlayerPhysics>().AttachToGround(blob.Ground, blob.Center);
            driller.AbilityButtons[0] = true;
            ExampleHost.Run(3);
            Assert.True(driller.slime.gameObject.activeSelf, "the drill left the glue while its button is held");
            Assert.Same(blob.Ground, driller.slime.GetComponent<PlayerPhysics>().getAttachedGround());
        }

        [Fact]
        public void AGluedPlayersSpeedComesBackOverTwoSeconds()
        {
            ExampleHost.StartMatch("Glue Gun");
            ExampleHost.Run(60);
            Player player = ExampleHost.Player(2);
            PlayerPhysics physics = player.slime.GetComponent<PlayerPhysics>();
            GluePlayer.Apply(player.slime);
            player.Input = Vec2.right; ExampleHost.Run(1); player.Input = Vec2.zero;
            Assert.Equal(Fix.Zero, physics.groundedSpeed);
            ExampleHost.Run(59);
            Assert.True(Fix.Abs(GluePlayer.Factor(2) - (Fix)0.5m) < (Fix)0.01m);
            ExampleHost.Run(61);
            Assert.Equal(Fix.One, GluePlayer.Factor(2));
        }

        [Fact]
        public void ALandedBlobCatchesATouchingItemPinsItAndLetsGoWithItsMassOnceFrostingBurnsIt()
        {
            ExampleHost.StartMatch("Glue Gun");
            ExampleHost.Run(60);
            Fire(ExampleHost.Player(1), Vec2.up);
            GlueBlob blob = Landed();
            // The item is placed 0.2 right of and 0.1 above the blob center, close enough to
            // touch.
            BoplBody item = Item(blob.Center + new Vec2((Fix)0.2m, (Fix)0.1m), Vec2.zero, Fix.One);
            ExampleHost.Run(7);
            Assert.True(GlueHold.Held(item));
            Assert.Equal(Fix.Zero, item.InverseMass);
            Vec2 at = item.position;
            item.velocity = new Vec2((Fix)10L, (Fix)5L);
            ExampleHost.Run(3);
            // A pinned item ignores a velocity set on it: three ticks later it has not moved.
            Assert.Equal(at, item.position);
            // Frosting the blob's spot removes the blob and frees the item with inverse mass one,
            // the mass it had before.
            CakeSurface.Coat(blob.Center, Fix.One);
            ExampleHost.Run(1);
            Assert.Empty(GlueBlob.Active);
            Assert.False(GlueHold.Held(item));
            Assert.Equal(Fix.One, item.InverseMass);
        }

        [Fact]
        public void ABlobThatHitsAnItemRidesItDownAndHoldsItWhereItLands()
        {
            ExampleHost.StartMatch("Glue Gun");
            ExampleHost.Run(60);
            // The item starts at (-2, 6), in the shot's path, so the blob lands on the item and
            // not on a platform.
            BoplBody item = Item(new Vec2((Fix)(-2L), (Fix)6L), Vec2.zero, Fix.One);
            Fire(ExampleHost.Player(1), Vec2.up);
            GlueBlob blob = Landed();
            // The blob has landed but has no ground yet; it then rides the item down for up to 120
            // ticks until it reaches player 1's ground.
            Assert.Null(blob.Ground);
            StickyRoundedRectangle ground = ExampleHost.Player(1).slime.GetComponent<PlayerPhysics>().getAttachedGround();
            for (int i = 0; i < 120 && blob.Ground == null; i++) ExampleHost.Run(1);
            Assert.Same(ground, blob.Ground);
            ExampleHost.Run(6);
            Assert.True(GlueHold.Held(item));
        }

        [Fact]
        public void GlueWeldsPlatformsThatMoveAsOneAndComeApartWhenTheBondBurns()
        {
            var (left, right, bond) = Weld();
            Assert.True(GlueRigid.Joined(left, right));
            // Joining turns off the right platform's own velocity animation.
            Assert.False(right.GetComponent<AnimateVelocity>().enabled);
            CompositeBody body = left.rr.GetBody().compositeParent;
            // Two parts of mass one give the composite body an inverse mass of 1/2.
            Assert.Equal(Fix.One / (Fix)2L, body.combinedBody.inverseMass);
            Vec2 leftAt = left.GetGroundBody().position, rightAt = right.GetGroundBody().position;
            // An item with no gravity starts 3 right of the right platform and moves left at 20.
            Item(rightAt + new Vec2((Fix)3L, Fix.Zero), new Vec2((Fix)(-20L), Fix.Zero), Fix.Zero);
            ExampleHost.Run(10);
            Vec2 moved = left.GetGroundBody().position - leftAt;
            Assert.True(moved.x < Fix.Zero, "the struck right part pushed the left one");
            // Both parts moved by the same vector, so they moved as one.
            Assert.Equal(moved, right.GetGroundBody().position - rightAt);
            Vec2 velocity = body.combinedBody.velocity;
            Assert.True(velocity.x < Fix.Zero, "the blow set the whole body moving");
            GlueBlob.BurnAt(null, bond.Center, Fix.One);
            Assert.False(GlueRigid.Joined(left, right));
            // When the bond burns, each part takes the composite's last velocity, and the right
            // platform gets its animation back, with its current position as its home.
            Assert.Equal(velocity, left.GetGroundBody().velocity);
            Assert.Equal(velocity, right.GetGroundBody().velocity);
            Assert.True(right.GetComponent<AnimateVelocity>().enabled);
            Assert.Equal(right.GetGroundBody().position, right.GetComponent<AnimateVelocity>().HomePosition);
        }

        [Fact]
        public void AWeldComesApartWhenAPartIsDestroyed()
        {
            var (left, right, bond) = Weld();
            Assert.True(GlueRigid.Joined(left, right));
            Updater.DestroyFix(right.gameObject);
            // Destroying one part breaks the weld at once: the left part stops being composite and
            // gets its animation back.
            Assert.False(left.rr.GetBody().IsComposite());
            Assert.True(left.GetComponent<AnimateVelocity>().enabled);
            ExampleHost.Run(1);
            // The bond blob itself stays active after the weld breaks.
            Assert.Contains(bond, GlueBlob.Active);
        }

        [Fact]
        public void AWeldStillStandingWhenTheNextLevelLoadsGoesWithTheLevel()
        {
            Weld();
            ExampleHost.StartMatch("Glue Gun");
            // Starting a new match leaves no glue blobs from the previous level.
            Assert.Empty(GlueBlob.Active);
            // Runs one tick in the new level; nothing is asserted, but an exception thrown here
            // fails the test.
            ExampleHost.Run(1);
        }
    }
}
