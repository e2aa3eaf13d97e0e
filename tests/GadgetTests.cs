/*
 * Tests the gadget abilities Trip Mine, Turbo Fan, Molotov Cocktail with its ground fire, and
 * Balloons in the example's match, driving ticks through ExampleHost. One, Two, Platform, Body and
 * Grounded come in through the static import of Match and are used as the two players and as
 * lookups on them and the level. Gadgets are built either by player input (Tap), which goes
 * through the real ability, or directly with PlacedGadget.Place and PlacedGadget.FireArea for
 * exact positions and owners. Test objects such as shots, smoke, crates and balls are built with
 * the same pattern each time: create the GameObject inactive, add its parts, then activate it.
 * Each test checks what happens afterwards: whether players are alive, where bodies are, and the
 * gadgets' own state.
 */
using System.Linq;
using BoplFixedMath;
using UnityEngine;
using Xunit;
using static BoplArsenal.Tests.Match;

namespace BoplArsenal.Tests
{
    /// <summary>Trip Mine, Turbo Fan, Molotov Cocktail with its ground fire, and Balloons in the example's match.</summary>
    [Collection("host")]
    public class GadgetTests
    {
        /// <summary>
        /// The Host argument only ties the class to the "host" collection fixture.
        /// </summary>
        public GadgetTests(Host host) { }

        /// <summary>
        /// Lists the scene's PlacedGadgets of one kind, in whatever order FindObjectsOfType returns
        /// them.
        /// </summary>
        static PlacedGadget[] Gadgets(ExpansionKind kind) => Object.FindObjectsOfType<PlacedGadget>().Where(x => x.Kind == kind).ToArray();

        /// <summary>The match with both players landed; player 1 holds the ability.</summary>
        static void Match(string ability, string opponentAbility = "Magnet gun")
        {
            // Player 2 defaults to the Magnet gun unless a test picks another ability; 60 ticks
            // let both players land.
            ExampleHost.StartMatch(ability, opponentAbility);
            ExampleHost.Run(60);
        }

        /// <summary>Player 1 taps the ability button.</summary>
        static void Tap()
        {
            // Holds player 1's button for two ticks.
            One.AbilityButtons[0] = true; ExampleHost.Run(2); One.AbilityButtons[0] = false;
        }

        /// <summary>
        /// Moves the player onto the platform named "Ground" at the given point by attaching it
        /// there directly.
        /// </summary>
        static void Stand(Player player, Vec2 at) => player.slime.GetComponent<PlayerPhysics>().AttachToGround(Platform("Ground"), at);

        /// <summary>A loose simulated body with the given part (a thrown item, a smoke cloud).</summary>
        static GameObject Loose<T>(Vec2 at, Vec2 velocity, string layer = "item") where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            go.SetActive(false);
            go.layer = LayerMask.NameToLayer(layer);
            go.AddComponent<FixTransform>();
            go.AddComponent<DPhysicsCircle>().radius = (Fix)0.3m;
            BoplBody body = go.AddComponent<BoplBody>();
            // With zero gravity and the air friction value set to one, the body keeps the start
            // velocity until something else changes it.
            body.gravityScale = Fix.Zero; body.airFriction01 = Fix.One; body.StartVelocity = velocity;
            go.AddComponent<T>();
            // The position is set after the parts are added and before activation.
            go.GetComponent<FixTransform>().position = at;
            go.SetActive(true);
            return go;
        }

        [Fact]
        public void TripMineArmsThenBlowsUpThePlayerWhoStepsOnIt()
        {
            Match("Trip Mine");
            // Only sounds played after this count are checked later.
            int sounds = AudioManager.Get().Played.Count;
            Tap();
            PlacedGadget mine = Gadgets(ExpansionKind.Mine).Single();
            // The mine sits 0.35 above the point on the ground closest to player 1.
            Assert.True(Vec2.Distance(Platform("Ground").GetClosestPoint(Body(One).position) + Vec2.up * (Fix)0.35m, mine.Center) < (Fix)0.001m);
            ExampleHost.Run(45);
            One.Input = Vec2.left; ExampleHost.Run(30); One.Input = Vec2.zero;
            Stand(Two, mine.Center);
            // Tap already ran 2 ticks, then 45 more ticks and 30 ticks of walking passed: 2 + 45 +
            // 30 = 77. Subtracting 77 lands this check 1.45 s after the mine was placed.
            ExampleHost.Run(ExampleHost.Ticks((Fix)1.45m) - 77);
            Assert.False(mine.Detonating, "not armed before 1.5 s");
            // A further 0.1 s brings it to 1.55 s, past the 1.5 s arming time.
            ExampleHost.Run(ExampleHost.Ticks((Fix)0.1m));
            Assert.True(mine.Detonating);
            // Among the sounds starting with "mine" played since the tap, there are exactly these
            // two, in this order.
            Assert.Equal(new[] { "mineArmed", "mineAnticipation" }, AudioManager.Get().Played.Skip(sounds).Where(x => x.StartsWith("mine")));
            ExampleHost.Run(ExampleHost.Ticks((Fix)0.16m));
            Assert.True(mine.IsDestroyed);
            // The blast is credited to player 1, the mine's owner.
            Assert.Equal(1, Object.FindObjectsOfType<Explosion>().Single().PlayerOwnerId);
            Assert.False(Two.IsAlive);
            Assert.True(One.IsAlive);
        }

        [Fact]
        public void TripMineAlsoGoesOffForANearDrillAndATouchingSpike()
        {
            Match("Trip Mine", "Drill");
            StickyRoundedRectangle ground = Platform("Ground");
            // Both mines belong to player 1 and are placed on the ground directly: one at x 4 for
            // the drill and one at x -8 for the spike.
            PlacedGadget byDrill = PlacedGadget.Place(ExpansionKind.Mine, 1, ground, new Vec2(4, 0), Vec2.right, Fix.One, One.Color);
            PlacedGadget bySpike = PlacedGadget.Place(ExpansionKind.Mine, 1, ground, new Vec2(-8, 0), Vec2.right, Fix.One, One.Color);
            var spike = new GameObject("Spike attack");
            spike.SetActive(false);
            spike.AddComponent<FixTransform>();
            spike.AddComponent<SpriteRenderer>(); spike.AddComponent<DPhysicsBox>(); spike.AddComponent<SpikeAttack>();
            spike.SetActive(true);
            // The spike is started at (-8, -2), right under the mine at x -8.
            spike.GetComponent<SpikeAttack>().Initialize(new Vec2(-8, -2), ground);
            ExampleHost.Run(ExampleHost.Ticks((Fix)1.5m));
            Assert.True(bySpike.Detonating);
            // After 1.5 s only the mine touching the spike is going off; the one at x 4 waits
            // until player 2 starts drilling.
            Assert.False(byDrill.Detonating);
            Two.AbilityButtons[0] = true;
            ExampleHost.Run(2);
            Assert.True(byDrill.Detonating, "a drill 2 units away");
            ExampleHost.Run(ExampleHost.Ticks((Fix)0.2m));
            Assert.False(Two.IsAlive, "the blast kills the driller");
        }

        [Fact]
        public void TripMineRidesHidesAndGoesWithItsPlatform()
        {
            Match("Trip Mine");
            StickyRoundedRectangle platform = Platform("Left platform");
            PlacedGadget mine = PlacedGadget.Place(ExpansionKind.Mine, 1, platform, platform.GetGroundBody().position + new Vec2(1, 2), Vec2.right, Fix.One, One.Color);
            // Records the mine's position along the platform, so it can be compared after the
            // platform moves.
            Fix along = platform.LocalPlayerPosFromPos(mine.Center, Fix.Zero);
            // With isBeingControlled set, the test moves the platform's ground body itself: up 2
            // and a quarter turn.
            platform.GetComponent<AnimateVelocity>().isBeingControlled = true;
            platform.GetGroundBody().position += new Vec2(0, 2);
            platform.GetGroundBody().rotation = Fix.PiOver2;
            ExampleHost.Run(1);
            Assert.True(Vec2.Distance(platform.PositionFromLocalPlayerPos(along, (Fix)0.35m), mine.Center) < (Fix)0.001m);
            // A quarter turn (PiOver2) of the upward normal turns it to point left.
            Assert.True(Vec2.Distance(Vec2.left, mine.Normal) < (Fix)0.001m, "the top face now looks left");
            platform.gameObject.SetActive(false);
            ExampleHost.Run(1);
            Assert.False(mine.SurfaceVisible);
            // While the platform is inactive, the mine is hidden and its collider is disabled;
            // reactivating the platform shows the mine again.
            Assert.False(mine.GetComponent<DPhysicsCircle>().enabled);
            platform.gameObject.SetActive(true);
            ExampleHost.Run(1);
            Assert.True(mine.SurfaceVisible);
            Updater.DestroyFix(platform.gameObject);
            ExampleHost.Run(1);
            Assert.True(mine.IsDestroyed);
        }

        [Fact]
        public void TurboFanBlowsPlayersProjectilesSmokeAndPlatformsAlongItsWind()
        {
            Match("Turbo Fan");
            Tap();
            PlacedGadget fan = Gadgets(ExpansionKind.Fan).Single();
            // The fan placed by the tap faces right.
            Assert.True(Vec2.Distance(Vec2.right, fan.Direction) < (Fix)0.001m);
            Assert.Equal((Color32)new Color(0.9f, 0.2f, 0.2f), fan.GetComponent<FanVisual>().BladeColor);
            // Player 2 is placed in the air at (2, 1), close to the fan.
            Two.SetPosition(new Vec2(2, 1), null);
            // A shot moving straight up at 5, eight units downwind of the fan.
            BoplBody shot = Loose<Projectile>(fan.Center + new Vec2(8, 0), Vec2.up * 5, "Projectile").GetComponent<BoplBody>();
            FixTransform smoke = Loose<FlammableSmoke>(fan.Center + new Vec2(3, 0), Vec2.zero).GetComponent<FixTransform>();
            GameObject prefab = GameContent.PlatformPrefab("Crate", new Vec2(1, (Fix)0.5m), (Fix)0.25m, Fix.One);
            BoplBody crate = FixTransform.InstantiateFixed(prefab, fan.Center + new Vec2(7, 2)).GetComponent<BoplBody>();
            // The crate prefab is only a template; once the crate is instantiated, it is
            // destroyed.
            Object.DestroyImmediate(prefab);
            ExampleHost.Run(2);
            // After two ticks the shot's upward velocity is gone and it moves at 120 along the
            // wind.
            Assert.True(Vec2.Distance(new Vec2(120, 0), shot.velocity) < (Fix)0.01m, "a shot in the wind flies along it");
            ExampleHost.Run(20);
            Assert.True(Body(Two).position.x > (Fix)2.5m, "the airborne player drifts along the wind");
            // The smoke started 3 units right of the fan and the crate 7 units right; both have
            // moved further downwind.
            Assert.True(smoke.position.x > fan.Center.x + 6);
            Assert.True(crate.position.x > fan.Center.x + 7);
        }

        [Fact]
        public void LandingOnAFanTurnsItAndBouncesThePlayer()
        {
            Match("Turbo Fan");
            Tap();
            PlacedGadget fan = Gadgets(ExpansionKind.Fan).Single();
            ExampleHost.Run(45);
            Two.SetPosition(fan.Center + new Vec2(0, 3), null);
            int ticks = 0;
            while (fan.Turns == 0 && ticks++ < 60) ExampleHost.Run(1);
            Assert.Equal(1, fan.Turns);
            Assert.NotEqual(Vec2.right, fan.Direction);
            // Dividing the wind angle by π/4 gives its octant; for example, a direction pointing
            // straight up gives (π/2)/(π/4) = 2. The result must be within 0.001 of a whole
            // number.
            Fix octant = Fix.Atan2(fan.Direction.y, fan.Direction.x) / (Fix.Pi / 4);
            Assert.True(Fix.Abs(octant - Fix.Round(octant)) < (Fix)0.001m, "one of eight directions");
            Assert.True(Body(Two).Velocity.y > Fix.Zero, "bounced");
        }

        [Fact]
        public void EachPlayerKeepsTwoFansAndFourFiresButEveryMine()
        {
            Match("Turbo Fan");
            StickyRoundedRectangle ground = Platform("Ground");
            // Every gadget here uses player 1's colour, even those owned by player 2.
            PlacedGadget Place(ExpansionKind kind, int owner, int x) => PlacedGadget.Place(kind, owner, ground, new Vec2(x, 0), Vec2.right, Fix.One, One.Color);
            PlacedGadget firstFan = Place(ExpansionKind.Fan, 1, -8);
            Place(ExpansionKind.Fan, 2, -6);
            // Player 1 now owns three fans (at x -8, -4 and -2) and player 2 owns one.
            Place(ExpansionKind.Fan, 1, -4); Place(ExpansionKind.Fan, 1, -2);
            PlacedGadget firstFire = Place(ExpansionKind.Molotov, 1, 0);
            for (int x = 2; x <= 8; x += 2) Place(ExpansionKind.Molotov, 1, x);
            // Five fires for player 1 at x 0 to 8, and five mines at x -10 to 10.
            for (int x = -10; x <= 10; x += 5) Place(ExpansionKind.Mine, 1, x);
            ExampleHost.Run(1);
            // After one tick the oldest fan and oldest fire are gone: 3 fans (two of player 1 plus
            // player 2's), 4 fires, and all 5 mines.
            Assert.True(firstFan.IsDestroyed && firstFire.IsDestroyed);
            Assert.Equal(3, Gadgets(ExpansionKind.Fan).Length);
            Assert.Equal(4, Gadgets(ExpansionKind.Molotov).Length);
            Assert.Equal(5, Gadgets(ExpansionKind.Mine).Length);
        }

        [Fact]
        public void MolotovThrownAtAPlayerSetsTheGroundAroundThemOnFire()
        {
            Match("Molotov Cocktail");
            // Aims up and to the right so the bottle arcs over to player 2.
            One.Aim = new Vec2(1, 2);
            Tap();
            ExampleHost.Run(70);
            PlacedGadget fire = Gadgets(ExpansionKind.Molotov).Single();
            // A fire center at y -1.65 lies on the ground.
            Assert.True(Fix.Abs(fire.Center.y + (Fix)1.65m) < (Fix)0.001m, "on the ground");
            Assert.True(Fix.Abs(fire.Center.x - Body(Two).position.x) < 2, "round the opponent");
            Assert.False(Two.IsAlive);
            Assert.True(One.IsAlive);
            ExampleHost.Run(ExampleHost.Ticks((Fix)4L));
            Assert.True(fire.IsDestroyed, "burnt out after 4 s");
        }

        [Fact]
        public void GroundFireKillsWithinItsFlamesOnly()
        {
            Match("Molotov Cocktail");
            Stand(One, new Vec2((Fix)(-4.4m), 0));
            Stand(Two, new Vec2((Fix)3.2m, 0));
            // A fire area started at height 2 makes no fire.
            PlacedGadget.FireArea(2, new Vec2(0, 2), null, Fix.One);
            Assert.Empty(Gadgets(ExpansionKind.Molotov));
            PlacedGadget.FireArea(2, new Vec2(0, (Fix)0.5m), null, Fix.One);
            PlacedGadget fire = Gadgets(ExpansionKind.Molotov).Single();
            // The area started at height 0.5 makes one fire, 5.3 wide.
            Assert.Equal((Fix)5.3m, fire.FireWidth);
            ExampleHost.Run(2);
            Assert.True(One.IsAlive);
            // The fire is owned by player 2, yet it kills player 2 standing at x 3.2, while player
            // 1 at x -4.4 lives.
            Assert.False(Two.IsAlive);
        }

        [Fact]
        public void FireMeltsTheFrozenAndSparesTheUndergroundDriller()
        {
            Match("Molotov Cocktail", "Drill");
            Two.AbilityButtons[0] = true;
            ExampleHost.Run(2);
            PlayerBody drill = Object.FindObjectsOfType<Drill>().Single().GetComponent<PlayerBody>();
            // The drill's body is placed at (2, -3).
            drill.position = new Vec2(2, -3);
            LivingStatus.ApplyIce(One.slime.gameObject, (Fix)1.5m);
            ExampleHost.Run(1);
            PlacedGadget.FireArea(2, new Vec2(-1, -2), null, Fix.One);
            ExampleHost.Run(2);
            Assert.True(One.IsAlive);
            // The ice player 1 was given is melted rather than killed, and the player is marked as
            // protected from fire.
            Assert.True(One.slime.GetComponent<LivingStatus>().FireProtected);
            Assert.True(Two.IsAlive);
            // At y -3 the drill survived the fire; moved up to y -1.5, it is dead within two
            // ticks.
            drill.position = new Vec2(1, (Fix)(-1.5m));
            ExampleHost.Run(2);
            Assert.False(Two.IsAlive);
        }

        [Fact]
        public void FireDetonatesThrownGrenadesLightsSmokeAndBendsInTheWind()
        {
            Match("Molotov Cocktail");
            // Both players stand far out at x -12 and 12.
            Stand(One, new Vec2(-12, 0)); Stand(Two, new Vec2(12, 0));
            // A fan owned by player 2 at x -6, blowing right, so its wind reaches the fire at x 0.
            PlacedGadget fan = PlacedGadget.Place(ExpansionKind.Fan, 2, Platform("Ground"), new Vec2(-6, 0), Vec2.right, Fix.One, Two.Color);
            PlacedGadget.FireArea(1, new Vec2(0, -2), null, Fix.One);
            Grenade grenade = FixTransform.InstantiateFixed(ExpansionCatalog.ThrowSource.ItemPrefab, new Vec2(2, -1)).GetComponent<Grenade>();
            // The grenade is marked as thrown.
            grenade.hasBeenThrown = true;
            FlammableSmoke smoke = Loose<FlammableSmoke>(new Vec2(-2, -1), Vec2.zero).GetComponent<FlammableSmoke>();
            ExampleHost.Run(3);
            Assert.True(grenade.IsDestroyed);
            Assert.Single(Object.FindObjectsOfType<Explosion>());
            Assert.True(smoke.IsDestroyed);
            // The fire's wind matches the fan's direction.
            Assert.True(Vec2.Distance(fan.Direction, Gadgets(ExpansionKind.Molotov).Single().FireWind) < (Fix)0.001m);
        }

        [Fact]
        public void BalloonTiesToTheNearPlayerWhomTheReadyIconPointsAt()
        {
            Match("Balloons");
            AbilityReadyIndicator indicator = One.slime.AbilityReadyIndicators[0];
            // While player 2 is near, player 1's ready icon shows the balloon target sprite.
            Assert.Same(ExpansionCatalog.BalloonTargetIcon, indicator.GetSpriteRen().sprite);
            Tap();
            ExampleHost.Run(100);
            BalloonAttachment balloon = Object.FindObjectsOfType<BalloonAttachment>().Single();
            Assert.Same(Two.slime, balloon.Wearer);
            Vec2 lifted = balloon.GetComponent<BoplBody>().position - Body(Two).position;
            // The balloon floats between 4 and 6 above the wearer.
            Assert.True(lifted.y > 4 && lifted.y < 6, "floats over the wearer on its string");
            Stand(Two, new Vec2(10, 0));
            ExampleHost.Run(1);
            // With player 2 moved away to x 10, the icon goes back to its primary sprite.
            Assert.Same(indicator.GetPrimarySprite(), indicator.GetSpriteRen().sprite);
            ExampleHost.Run(ExampleHost.Ticks((Fix)9L));
            Assert.True(balloon.IsDestroyed, "gone after 10 s");
        }

        [Fact]
        public void FourBalloonsLiftAPlayerAndItsBallButThreeDoNot()
        {
            Match("Balloons");
            // Three balloons on player 2 leave it grounded after 30 ticks.
            for (int i = 0; i < 3; i++) BalloonAttachment.Create(Two.slime, 1, Fix.One);
            ExampleHost.Run(30);
            Assert.True(Grounded(Two));
            GameObject ball = new GameObject("Ball");
            ball.SetActive(false);
            ball.AddComponent<FixTransform>().position = new Vec2(6, 4);
            ball.AddComponent<DPhysicsCircle>(); ball.AddComponent<BoplBody>(); ball.AddComponent<BounceBall>();
            // The ball gets a BounceBall ability entered for player 2, so the fourth balloon also
            // lifts the ball.
            ball.AddComponent<Ability>().EnterAbility(new PlayerInfo { playerId = 2, slimeController = Two.slime }, null);
            BalloonAttachment.Create(Two.slime, 1, Fix.One);
            ExampleHost.Run(60);
            Assert.False(Grounded(Two));
            // With four balloons, player 2 leaves the ground, stays above y -1, and the ball moves
            // upward.
            Assert.True(Body(Two).position.y > (Fix)(-1L));
            Assert.True(ball.GetComponent<BoplBody>().velocity.y > Fix.Zero);
        }

        [Fact]
        public void ABalloonWithNoOneNearGoesToTheCasterAndAShotPopsIt()
        {
            Match("Balloons");
            // Player 2 stands far off at x 10, so no one is near and the balloon goes to the
            // caster.
            Stand(Two, new Vec2(10, 0));
            Tap();
            ExampleHost.Run(60);
            BalloonAttachment balloon = Object.FindObjectsOfType<BalloonAttachment>().Single();
            Assert.Same(One.slime, balloon.Wearer);
            // A shot starting 3 units left of the balloon and moving right at 60 pops it within 10
            // ticks.
            Loose<Projectile>(balloon.GetComponent<BoplBody>().position + new Vec2(-3, 0), new Vec2(60, 0), "Projectile");
            ExampleHost.Run(10);
            Assert.True(balloon.IsDestroyed);
        }
    }
}
