/*
 * Plays the expansion abilities in full matches on the shared host. Each test starts a match with
 * player 1 holding the ability beside player 2. It drives their buttons, aim and input through One
 * and Two, runs ticks, and checks bodies, velocities and components. Cast relies on exactly one
 * entry in the static ExpansionAbility.Active. Loose builds bare physics bodies for shots and
 * props. One test swaps the static raft prefab and Application.dataPath, then restores both so
 * later tests see the game's own prefab.
 */
using System.Linq;
using BoplFixedMath;
using UnityEngine;
using Xunit;
using static BoplArsenal.Tests.Match;

namespace BoplArsenal.Tests
{
    /// <summary>The expansion casting shell, Grand Slam, Perfect Parry, Swap Shot, Ice Shot and Awakening Shot in a match.</summary>
    [Collection("host")]
    public class ShellAndShotTests
    {
        /// <summary>
        /// The host fixture comes from the collection; no reset is needed because each test starts
        /// a fresh match.
        /// </summary>
        public ShellAndShotTests(Host host) { }

        /// <summary>
        /// Fixed-point results are compared within 0.01, as a step can leave small rounding.
        /// </summary>
        static bool Near(Fix a, Fix b) => Fix.Abs(a - b) < (Fix)0.01m;
        static bool Near(Vec2 a, Vec2 b) => Vec2.Distance(a, b) < (Fix)0.01m;

        /// <summary>Player 1 holding the ability lands beside player 2.</summary>
        static void Match(string ability, string opponent = "Magnet gun")
        {
            ExampleHost.StartMatch(ability, opponent);
            ExampleHost.Run(60);
        }

        /// <summary>Player 1 holds the button for the ticks, releases it and the ability acts on the next tick.</summary>
        static ExpansionAbility Cast(int held = 15)
        {
            One.AbilityButtons[0] = true;
            ExampleHost.Run(held);
            // The shell is taken while the button is still held, because after release it leaves
            // Active; Single throws if there is no shell or more than one.
            ExpansionAbility cast = ExpansionAbility.Active.Single();
            One.AbilityButtons[0] = false;
            // Two ticks let the release register and the ability act on the tick after it.
            ExampleHost.Run(2);
            return cast;
        }

        static BoplBody Loose(Vec2 at, Vec2 velocity, System.Type part)
        {
            var go = new GameObject("Loose body");
            // The object stays inactive until its layer, collider, body values and part are all
            // set, so the components start with everything in place.
            go.SetActive(false);
            go.layer = LayerMask.NameToLayer("Projectile");
            go.AddComponent<FixTransform>();
            go.AddComponent<DPhysicsCircle>().radius = (Fix)0.3m;
            BoplBody body = go.AddComponent<BoplBody>();
            body.gravityScale = Fix.Zero; body.airFriction01 = Fix.One; body.StartVelocity = velocity;
            // The part type is added last, after the body, so it can be an Ability, a Projectile
            // or a Grenade as each test needs.
            go.AddComponent(part);
            go.GetComponent<FixTransform>().position = at;
            go.SetActive(true);
            return body;
        }

        [Fact]
        public void TheShellFloatsAimsWithTheStickAndExitsOnce()
        {
            Match("Perfect Parry");
            One.SetPosition(new Vec2((Fix)(-2L), (Fix)6L), null);
            // A small diagonal stick gives a rightward aim here; aiming straight up later turns
            // the shell up on the next tick.
            One.Aim = new Vec2((Fix)0.1m, (Fix)0.1m);
            One.AbilityButtons[0] = true;
            ExampleHost.Run(40);
            ExpansionAbility cast = ExpansionAbility.Active.Single();
            PlayerBody body = cast.GetComponent<PlayerBody>();
            Assert.False(One.slime.gameObject.activeSelf);
            Assert.Equal(Vec2.right, cast.AimDirection);
            // While cast, the shell's gravity modifier is 0.3 and its fall speed is capped at
            // AirAimMaxSpeed; after exit, the modifier is back to one.
            Assert.Equal((Fix)0.3m, cast.GetComponent<PlayerPhysics>().gravity_modifier);
            Assert.True(body.position.y < (Fix)6L && body.position.y > (Fix)3L, "it sinks slowly");
            Assert.True(Near(Vec2.Magnitude(body.selfImposedVelocity), ExpansionCatalog.AirAimMaxSpeed), "the fall is capped at the bow's slow-motion speed");
            SpriteRenderer form = cast.GetComponentsInChildren<SpriteRenderer>().First(x => x.name == "Shift animated Golf body");
            Assert.Same(ExpansionCatalog.Art(ExpansionKind.Golf).ForPlayer(One.Color)[1], form.sprite);
            One.Aim = Vec2.up;
            ExampleHost.Run(1);
            Assert.Equal(Vec2.up, cast.AimDirection);
            One.AbilityButtons[0] = false;
            ExampleHost.Run(30);
            Assert.Empty(ExpansionAbility.Active);
            Assert.False(cast.gameObject.activeSelf);
            Assert.True(One.slime.gameObject.activeSelf);
            // On exit the player's body is placed where the shell was, and the shell is
            // deactivated and dropped from Active.
            Assert.Equal(body.position, Body(One).position);
            Assert.Equal(Fix.One, cast.GetComponent<PlayerPhysics>().gravity_modifier);
        }

        [Fact]
        public void GrandSlamSendsTheNearestEnemyFlyingAlongTheAim()
        {
            Match("Grand Slam");
            // Player 2 holds its own button so that it is in ability form when struck; the strike
            // puts it back in its body.
            Two.AbilityButtons[0] = true;
            Cast();
            PlayerBody struck = Body(Two);
            Assert.True(Two.slime.gameObject.activeSelf, "put back in its body");
            Assert.True(Near((Fix)2L, struck.position.x));
            Assert.False(Two.slime.GetComponent<PlayerPhysics>().IsGrounded());
            // It is left airborne with an external velocity above 70 and is past x = 20 after 60
            // more ticks.
            Assert.True(struck.externalVelocity.x > (Fix)70L, "struck at 85 along the aim");
            ExampleHost.Run(60);
            Assert.True(struck.position.x > (Fix)20L);
        }

        [Fact]
        public void GrandSlamWithNobodyInReachBatsThePlatform()
        {
            Match("Grand Slam");
            // With player 2 moved to (9, 8), out of reach, the strike falls on the platform under
            // player 1, whose home moves along x only.
            Two.SetPosition(new Vec2((Fix)9L, (Fix)8L), null);
            AnimateVelocity ground = One.slime.GetComponent<PlayerPhysics>().getAttachedGround().GetComponent<AnimateVelocity>();
            Vec2 home = ground.HomePosition;
            Cast();
            Assert.True(ground.HomePosition.x > home.x && ground.HomePosition.y == home.y, "the platform is pushed along the aim");
        }

        [Fact]
        public void GrandSlamStrikesABallOffItsRope()
        {
            Match("Grand Slam");
            // The ball belongs to player 2 and hangs from a rope; being nearer than that player,
            // it is struck instead, and its rope is cut.
            BoplBody ball = Loose(new Vec2(Fix.Zero, (Fix)(-1L)), Vec2.zero, typeof(Ability));
            ball.GetComponent<Ability>().SetPlayerId(2);
            BounceBall bounce = ball.gameObject.AddComponent<BounceBall>();
            bounce.topAttachment = new GameObject("Rope end").AddComponent<RopeAttachment>();
            bounce.topAttachment.ropeBody = new GameObject("Rope").AddComponent<RopeBody>();
            Cast();
            Assert.Null(bounce.topAttachment.ropeBody);
            Assert.True(ball.velocity.x > (Fix)80L && ball.velocity.y > Fix.Zero, "it flies along the aim at 85");
            Assert.True(Two.slime.GetComponent<PlayerPhysics>().IsGrounded(), "the ball was nearer than its player");
        }

        [Fact]
        public void PerfectParrySendsTheArrowBackAsTheGolfers()
        {
            Match("Perfect Parry", "Bow");
            // Player 2's bow fires left at player 1 on the same tick that player 1's parry acts.
            Two.Aim = Vec2.left;
            One.AbilityButtons[0] = Two.AbilityButtons[0] = true;
            ExampleHost.Run(15);
            One.AbilityButtons[0] = Two.AbilityButtons[0] = false;
            ExampleHost.Run(2);
            Projectile arrow = Object.FindObjectsOfType<Arrow>().Single().GetComponent<Projectile>();
            BoplBody body = arrow.GetComponent<BoplBody>();
            // The reversed arrow moves faster than 100 to the right, now belongs to player 1 and
            // cannot hurt it.
            Assert.True(body.velocity.x > (Fix)100L, "reversed at 2.6 times its speed");
            Assert.Equal(1, arrow.PlayerOwnerId);
            Assert.False(arrow.canHurtOwner);
        }

        [Fact]
        public void AParryTurnsAShotOnceAndOnlyInsideItsWindow()
        {
            Match("Perfect Parry");
            ExpansionAbility golf = Cast(15);
            // Straight after Cast(15) the parry window is open, and a shot coming in at -10 is
            // turned to 65.
            Assert.True(golf.Parrying);
            BoplBody first = Loose(new Vec2((Fix)0.5m, (Fix)(-1L)), new Vec2((Fix)(-10L), Fix.Zero), typeof(Projectile));
            ExampleHost.Run(1);
            Assert.True(Near((Fix)65L, first.velocity.x), "turned back at the least parry speed");
            // Resetting the same shot to -10 shows that each shot is turned only once.
            first.velocity = new Vec2((Fix)(-10L), Fix.Zero);
            ExampleHost.Run(1);
            Assert.Equal((Fix)(-10L), first.velocity.x);
            // Nine more ticks close the window, after which a new shot passes unchanged.
            ExampleHost.Run(9);
            Assert.False(golf.Parrying);
            BoplBody late = Loose(new Vec2((Fix)0.5m, (Fix)(-1L)), new Vec2((Fix)(-10L), Fix.Zero), typeof(Projectile));
            ExampleHost.Run(1);
            Assert.Equal((Fix)(-10L), late.velocity.x);
        }

        [Fact]
        public void SwapShotExchangesThePlayersHalfASecondAfterTheHit()
        {
            Match("Swap Shot");
            Vec2 a = Body(One).position, b = Body(Two).position;
            Cast();
            ExampleHost.Run(3);
            // Three ticks after the cast a SwapPending with a visible echo sprite exists, while
            // player 1 has not moved yet.
            SpriteRenderer echo = Object.FindObjectsOfType<SwapPending>().Single().GetComponent<SpriteRenderer>();
            Assert.True(echo.enabled);
            Assert.Equal(a, Body(One).position);
            // After 30 ticks the pending swap is gone, and 30 ticks later the two players stand in
            // each other's places within 0.01.
            ExampleHost.Run(30);
            Assert.Empty(Object.FindObjectsOfType<SwapPending>());
            ExampleHost.Run(30);
            Assert.True(Near(b, Body(One).position) && Near(a, Body(Two).position), "the places are exchanged");
        }

        [Fact]
        public void ASwapIsCancelledWhenTheTargetIsGone()
        {
            Match("Swap Shot");
            Vec2 a = Body(One).position;
            Cast();
            ExampleHost.Run(3);
            Assert.NotEmpty(Object.FindObjectsOfType<SwapPending>());
            // Killing the target removes the pending swap and leaves player 1 where it was.
            Two.slime.GetComponent<PlayerCollision>().killPlayer(1);
            ExampleHost.Run(40);
            Assert.Empty(Object.FindObjectsOfType<SwapPending>());
            Assert.Equal(a, Body(One).position);
        }

        [Fact]
        public void IceShotFreezesAPlayerForASecondAndAHalf()
        {
            Match("Ice Shot");
            // Player 2 is in ability form when hit and is put back in its body frozen.
            Two.AbilityButtons[0] = true;
            Cast();
            ExampleHost.Run(1);
            Two.AbilityButtons[0] = false;
            LivingStatus ice = Two.slime.GetComponent<LivingStatus>();
            Assert.True(Two.slime.gameObject.activeSelf, "put back in its body");
            Assert.True(ice.PlayerFrozen);
            // PlatformSlipperyness01 is private and is read through HarmonyLib reflection. Frozen,
            // it is 0.999; after the thaw, it is back to 0.8.
            var slip = HarmonyLib.AccessTools.Field(typeof(PlayerPhysics), "PlatformSlipperyness01");
            Assert.Equal((Fix)0.999m, slip.GetValue(Two.slime.GetComponent<PlayerPhysics>()));
            Assert.Contains(Two.slime.GetComponentsInChildren<FrozenAppearance>(), x => x.name == "Shift ice casing");
            Vec2 at = Body(Two).position;
            // Pushing left for 60 ticks while frozen leaves x no smaller; after 35 more ticks the
            // ice is gone, and 10 ticks later the same input moves the player left.
            Two.Input = Vec2.left;
            ExampleHost.Run(60);
            Assert.True(ice.PlayerFrozen);
            Assert.True(Body(Two).position.x >= at.x, "its controls are off");
            ExampleHost.Run(35);
            Assert.False(ice.PlayerFrozen);
            Assert.Equal((Fix)0.8m, slip.GetValue(Two.slime.GetComponent<PlayerPhysics>()));
            Assert.Empty(Two.slime.GetComponentsInChildren<FrozenAppearance>());
            ExampleHost.Run(10);
            Assert.True(Body(Two).position.x < at.x, "its controls are back");
        }

        [Fact]
        public void IceShotFallingIntoTheWaterLeavesARaftForFiveSeconds()
        {
            Match("Ice Shot");
            // Player 1 stands at (-20, 0) and shoots straight down, so the shot ends in the water.
            One.SetPosition(new Vec2((Fix)(-20L), Fix.Zero), null);
            One.Aim = Vec2.down;
            Cast(12);
            ExampleHost.Run(20);
            // The raft belongs to player 1 and floats within one unit of the water height; 120
            // ticks later, player 1 stands on it.
            WaterIcePlatform raft = Object.FindObjectsOfType<WaterIcePlatform>().Single();
            Assert.Equal(1, raft.Owner);
            Assert.True(Fix.Abs(raft.GetComponent<FixTransform>().position.y - SceneBounds.WaterHeight) < Fix.One);
            ExampleHost.Run(120);
            Assert.Same(raft.GetComponent<StickyRoundedRectangle>(), One.slime.GetComponent<PlayerPhysics>().getAttachedGround());
            // After 180 more ticks the raft has gone.
            ExampleHost.Run(180);
            Assert.Empty(Object.FindObjectsOfType<WaterIcePlatform>());
        }

        [Fact]
        public void OverlappingFreezesKeepTheLongestAndFireMeltsThem()
        {
            Match("Ice Shot");
            BoplBody grenade = Loose(new Vec2(Fix.Zero, (Fix)8L), new Vec2((Fix)3L, Fix.Zero), typeof(Grenade));
            ExampleHost.Run(1);
            // Freezing for 3 and then for 1.5 keeps the longer 3. While frozen, velocity and
            // inverse mass are zero and the Grenade part is disabled.
            LivingStatus.ApplyIce(grenade.gameObject, (Fix)3L);
            LivingStatus.ApplyIce(grenade.gameObject, (Fix)1.5m);
            LivingStatus ice = grenade.GetComponent<LivingStatus>();
            Assert.Equal((Fix)3L, ice.FreezeRemaining);
            Assert.Equal(Vec2.zero, grenade.velocity);
            Assert.Equal(Fix.Zero, grenade.InverseMass);
            Assert.False(grenade.GetComponent<Grenade>().enabled);
            // The first Melt thaws it, restores the velocity of 3, an inverse mass of one and the
            // Grenade part, and marks it fire-protected; a second Melt returns false.
            Assert.True(ice.Melt());
            Assert.Equal(Fix.Zero, ice.FreezeRemaining);
            Assert.Equal((Fix)3L, grenade.velocity.x);
            Assert.Equal(Fix.One, grenade.InverseMass);
            Assert.True(grenade.GetComponent<Grenade>().enabled);
            Assert.True(ice.FireProtected);
            Assert.False(ice.Melt());
        }

        [Fact]
        public void IceRaftsTakeTheModArtWhenTheGamesIceAssetIsFromAnotherVersion()
        {
            Match("Ice Shot");
            System.Reflection.FieldInfo prefab = HarmonyLib.AccessTools.Field(typeof(WaterIcePlatform), "prefab");
            object kept = prefab.GetValue(null);
            string dataPath = Application.dataPath, folder = System.IO.Directory.CreateTempSubdirectory().FullName;
            Sprite native = Resources.FindObjectsOfTypeAll<Sprite>().Single(x => x.name == "IceBlock");
            // Application.dataPath points at a temporary folder holding a zero-filled resource
            // file. The game's IceBlock sprite is renamed, and the static prefab is cleared so
            // Create has to build the raft again.
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, "sharedassets27.assets.resS"), new byte[5000000]);
            try
            {
                native.name = "IceBlock of the menu";
                Application.dataPath = folder;
                prefab.SetValue(null, null);
                WaterIcePlatform.Create(new Vec2((Fix)(-20L), SceneBounds.WaterHeight), Fix.One, 1);
                // Under these conditions the rebuilt raft uses ExpansionCatalog.Elements[0] as its
                // sprite.
                Assert.Same(ExpansionCatalog.Elements[0], Object.FindObjectsOfType<WaterIcePlatform>().Single().GetComponent<SpriteRenderer>().sprite);
            }
            finally
            {
                // The rebuilt prefab is destroyed and every swapped value restored, so later tests
                // create rafts from the game's own prefab.
                if (prefab.GetValue(null) is GameObject made && made != (GameObject)kept) Object.DestroyImmediate(made);
                prefab.SetValue(null, kept);
                Application.dataPath = dataPath;
                native.name = "IceBlock";
                System.IO.Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void IceRaftsAreCappedAtFourPerPlayer()
        {
            Match("Ice Shot");
            // Player 1 gets five rafts at x = -40, -34, -28, -22 and -16, and player 2 gets one at
            // 40.
            for (int i = 0; i < 5; i++) WaterIcePlatform.Create(new Vec2((Fix)(long)(i * 6 - 40), SceneBounds.WaterHeight), Fix.One, 1);
            WaterIcePlatform.Create(new Vec2((Fix)40L, SceneBounds.WaterHeight), Fix.One, 2);
            ExampleHost.Run(1);
            WaterIcePlatform[] rafts = Object.FindObjectsOfType<WaterIcePlatform>();
            // After a tick player 1 keeps four, with the first-made one at -40 removed, while
            // player 2's raft is untouched.
            Assert.Equal(4, rafts.Count(x => x.Owner == 1));
            Assert.DoesNotContain(rafts, x => x.GetComponent<FixTransform>().position.x == (Fix)(-40L));
            Assert.Single(rafts, x => x.Owner == 2);
        }

        [Fact]
        public void AwakeningShotMakesAPlatformWanderWithEyesForEightSeconds()
        {
            Match("Awakening Shot");
            StickyRoundedRectangle platform = Object.FindObjectsOfType<StickyRoundedRectangle>().Single(x => x.name.StartsWith("Right platform"));
            BoplBody body = platform.GetGroundBody();
            Vec2 home = body.position;
            // The aim points from player 1 at the right platform's body, so the shot wakes that
            // platform.
            One.Aim = home - Body(One).position;
            Cast();
            ExampleHost.Run(20);
            LivingStatus life = platform.GetComponent<LivingStatus>();
            // Twenty ticks after the cast, more than 7 of its life remain. Eyes in player 1's
            // colour are showing a WidthLoop frame.
            Assert.True(life.LifeRemaining > (Fix)7L);
            SpriteRenderer eyes = platform.GetComponentsInChildren<SpriteRenderer>().Single(x => x.name == "Shift living eyes");
            Assert.Same(One.Color, eyes.sharedMaterial);
            Assert.Contains(eyes.sprite, ExpansionCatalog.Faces.GetAnimation("WidthLoop").Select(x => x.sprite));
            // It moves at 10 along ExpansionMath.LifeDirection of its hierarchy number, with its
            // AnimateVelocity switched off.
            Assert.True(Near(ExpansionMath.LifeDirection(life.HierarchyNumber, 0) * (Fix)10L, body.velocity), "it wanders its own way at 10");
            Assert.False(platform.GetComponent<AnimateVelocity>().enabled);
            ExampleHost.Run(60);
            Assert.True(Vec2.Distance(home, body.position) > (Fix)3L, "it wanders off");
            // Once the remaining life has run out, the eyes are removed and AnimateVelocity is
            // switched back on.
            ExampleHost.Run(ExampleHost.Ticks((Fix)7L));
            Assert.Equal(Fix.Zero, life.LifeRemaining);
            Assert.DoesNotContain(platform.GetComponentsInChildren<SpriteRenderer>(), x => x.name == "Shift living eyes");
            Assert.True(platform.GetComponent<AnimateVelocity>().enabled);
        }
    }
}
