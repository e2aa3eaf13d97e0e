/*
 * Checks how the Duplicator ability, held by player 2, copies objects made by other abilities.
 * Each test starts a match through ExampleHost with an ability for player 1 and "Duplicator" for
 * player 2, then advances the simulation tick by tick with ExampleHost.Run. The ray is fired in
 * one of two ways: by pressing player 2's button (Duplicate), or by calling ShootDuplicator.Shoot
 * directly from a point above the target (Shoot). ApplyDuplicationEffect is also called directly
 * to test forced and unforced copies. Results are read back by scanning Updater.updatables for the
 * copied types, so Single and the counts assume no other such objects exist in the match.
 */
using System.Collections.Generic;
using System.Linq;
using BoplFixedMath;
using UnityEngine;
using Xunit;

namespace BoplArsenal.Tests
{
    /// <summary>The game's duplicator on the plug-in's objects: player 2 holds it and its ray copies what it hits.</summary>
    [Collection("host")]
    public class DuplicatorTests
    {
        /// <summary>
        /// The Host argument is never used; taking it lets xUnit hand this class the "host"
        /// collection fixture.
        /// </summary>
        public DuplicatorTests(Host host) { }

        /// <summary>
        /// Calls the duplicator on the player's first ability slot directly instead of going
        /// through button input, so the ray can start at any point and head in any direction.
        /// </summary>
        internal static void Shoot(Player player, Vec2 from, Vec2 direction)
        {
            // Passed by reference to Shoot, which may set it; nothing reads it afterwards.
            bool fired = false;
            player.slime.abilities[0].GetComponent<ShootDuplicator>().Shoot(from, direction, ref fired, player.Id, false);
        }

        /// <summary>Player 2 aims its Duplicator, presses and lets go: the ray fires on release.</summary>
        internal static void Duplicate(Vec2 aim)
        {
            Player player = ExampleHost.Player(2);
            player.Aim = aim;
            // The button is held for two ticks and then released; the single tick on the next line
            // is the one in which the release fires the ray.
            player.AbilityButtons[0] = true; ExampleHost.Run(2); player.AbilityButtons[0] = false;
            ExampleHost.Run(1);
        }

        /// <summary>
        /// Five units straight up; a downward ray started here meets the target from above.
        /// </summary>
        static Vec2 Above(Vec2 at) => at + new Vec2(Fix.Zero, (Fix)5L);

        /// <summary>A loose item of mass one.</summary>
        static BoplBody LooseItem(Vec2 at)
        {
            var go = new GameObject("Loose item");
            // The object is kept inactive while its parts are added and set up, and is activated
            // only at the end, so the components wake with their position and radius already set.
            go.SetActive(false);
            go.layer = LayerMask.NameToLayer("item");
            go.AddComponent<FixTransform>().position = at;
            go.AddComponent<DPhysicsCircle>().radius = (Fix)0.3m;
            BoplBody body = go.AddComponent<BoplBody>();
            go.AddComponent<Item>();
            go.SetActive(true);
            return body;
        }

        /// <summary>
        /// Finds the copy by its name: the original's name with the "(Clone)" suffix that Unity's
        /// Instantiate appends; Single throws if there is not exactly one copy.
        /// </summary>
        static BoplBody CopyOf(BoplBody body) => Updater.updatables.OfType<BoplBody>().Single(x => x.name == body.name + "(Clone)");

        /// <summary>Player 1 presses its button once where it stands, then walks off to the left.</summary>
        static void CastAndStepAway(string ability, Vec2 aim = default)
        {
            // Sixty ticks let both players land before anything is pressed.
            ExampleHost.StartMatch(ability, "Duplicator");
            ExampleHost.Run(60);
            Player owner = ExampleHost.Player(1);
            // The default zero aim means the player keeps whatever aim it already has.
            if (aim != Vec2.zero) owner.Aim = aim;
            // The ability button is held for 15 ticks; after release player 1 walks left for 60
            // ticks.
            owner.AbilityButtons[0] = true; ExampleHost.Run(15); owner.AbilityButtons[0] = false;
            owner.Input = Vec2.left; ExampleHost.Run(60); owner.Input = Vec2.zero;
        }

        [Fact]
        public void APlacedMineBecomesThreeArmedCopiesOrOneWhenForced()
        {
            CastAndStepAway("Trip Mine");
            PlacedGadget mine = Updater.updatables.OfType<PlacedGadget>().Single();
            // The mine is left to age 30 more ticks before it is copied.
            ExampleHost.Run(30);
            Duplicate(Vec2.left);
            PlacedGadget[] mines = Updater.updatables.OfType<PlacedGadget>().ToArray();
            Assert.Equal(4, mines.Length);
            Assert.All(mines, x => Assert.Equal(ExpansionKind.Mine, x.Kind));
            // Each copy's x offset from the original mine is sorted ascending so that it lines up
            // with the expected list -2.4, 2.4, 4.8; each value must match within 0.01.
            Fix[] offsets = mines.Where(x => x != mine).Select(x => x.Center.x - mine.Center.x).OrderBy(x => x).ToArray();
            Assert.All(new[] { -(Fix)2.4m, (Fix)2.4m, (Fix)4.8m }.Zip(offsets), x => Assert.True(Fix.Abs(x.First - x.Second) < (Fix)0.01m));
            // The copies are as old as the armed mine: the one beside player 2 goes off at once.
            ExampleHost.Run(20);
            Assert.False(ExampleHost.Player(2).IsAlive);
            int left = Updater.updatables.OfType<PlacedGadget>().Count();
            // Forcing the effect on the original adds exactly one mine, where the ray added three.
            ShootDuplicator.ApplyDuplicationEffect(mine.gameObject, true);
            Assert.Equal(left + 1, Updater.updatables.OfType<PlacedGadget>().Count());
        }

        [Fact]
        public void AFanIsCopiedOnlyOnceAndIntoOne()
        {
            CastAndStepAway("Turbo Fan");
            PlacedGadget fan = Updater.updatables.OfType<PlacedGadget>().Single();
            Duplicate(Vec2.left);
            Assert.Equal(2, Updater.updatables.OfType<PlacedGadget>().Count());
            // A second, unforced duplication of the same fan adds nothing, so the count stays at
            // two (the original and one copy).
            ShootDuplicator.ApplyDuplicationEffect(fan.gameObject, false);
            Assert.Equal(2, Updater.updatables.OfType<PlacedGadget>().Count());
        }

        [Fact]
        public void BalloonCopiesKeepTheirAge()
        {
            CastAndStepAway("Balloons");
            BalloonAttachment balloon = Updater.updatables.OfType<BalloonAttachment>().Single();
            // Player 2 wears it; its own cast would hide the balloon with its body, so the ray comes from above.
            Shoot(ExampleHost.Player(2), Above(balloon.GetComponent<BoplBody>().position), Vec2.down);
            BalloonAttachment[] balloons = Updater.updatables.OfType<BalloonAttachment>().ToArray();
            Assert.Equal(4, balloons.Length);
            // A remaining time below 10 shows the balloon has aged since it was made, so the
            // equality on the next line proves the copies take over that age rather than starting
            // fresh.
            Assert.True(balloon.Remaining < (Fix)10L);
            Assert.All(balloons, x => Assert.Equal(balloon.Remaining, x.Remaining));
        }

        [Fact]
        public void AGlueBlobBecomesThreeAndABodyItHoldsIsCopiedWithItsRealMass()
        {
            // Player 1 aims straight down, so the blob lands under the spot where it stood.
            CastAndStepAway("Glue Gun", Vec2.down);
            GlueBlob blob = GlueBlob.Active.Single();
            Assert.True(blob.Landed);
            Shoot(ExampleHost.Player(2), Above(blob.Center), Vec2.down);
            Fix[] offsets = GlueBlob.Active.Where(x => x != blob).Select(x => x.Center.x - blob.Center.x).OrderBy(x => x).ToArray();
            // Two copies share the -0.75 offset and one sits at +1.5, all measured along x from
            // the original blob.
            Assert.All(new[] { -(Fix)0.75m, -(Fix)0.75m, (Fix)1.5m }.Zip(offsets), x => Assert.True(Fix.Abs(x.First - x.Second) < (Fix)0.01m));

            BoplBody body = LooseItem(blob.Center + Vec2.up);
            // Thirty ticks let the blob catch the item placed one unit above it.
            ExampleHost.Run(30);
            Assert.True(GlueHold.Held(body));
            Shoot(ExampleHost.Player(2), Above(body.position), Vec2.down);
            // The held original has zero inverse mass, yet its copy starts with mass one, the mass
            // LooseItem gave it.
            Assert.Equal(Fix.One, CopyOf(body).StartingMass);
            Assert.Equal(Fix.Zero, body.InverseMass);
        }

        [Fact]
        public void AFrozenPlayersCloneIsFrozenAsLong()
        {
            ExampleHost.StartMatch("Ice Shot", "Duplicator");
            ExampleHost.Run(60);
            Player target = ExampleHost.Player(2), caster = ExampleHost.Player(1);
            caster.AbilityButtons[0] = true; ExampleHost.Run(15); caster.AbilityButtons[0] = false;
            ExampleHost.Run(10);
            LivingStatus frozen = target.slime.GetComponent<LivingStatus>();
            Assert.True(frozen.PlayerFrozen);
            Shoot(target, Above(target.slime.GetComponent<PlayerBody>().position), Vec2.down);
            // One tick runs before the clone is looked up; it is told apart from the original as
            // the other SlimeController with player number 2.
            ExampleHost.Run(1);
            SlimeController clone = Updater.updatables.OfType<SlimeController>().Single(x => x.playerNumber == 2 && x != target.slime);
            // The clone carries no abilities but keeps the frozen state and the same time left on
            // the freeze.
            Assert.Empty(clone.abilities);
            Assert.True(clone.GetComponent<LivingStatus>().PlayerFrozen);
            Assert.Equal(frozen.FreezeRemaining, clone.GetComponent<LivingStatus>().FreezeRemaining);
        }

        /// <summary>Player 1 casts the ability at the left platform, next to player 2 holding the Duplicator.</summary>
        static StickyRoundedRectangle ShotAtTheLeftPlatform(string ability)
        {
            ExampleHost.StartMatch(ability, "Duplicator");
            ExampleHost.Run(60);
            Player caster = ExampleHost.Player(1);
            caster.Aim = new Vec2((Fix)(-7L), (Fix)5.5m);
            caster.AbilityButtons[0] = true; ExampleHost.Run(15); caster.AbilityButtons[0] = false;
            ExampleHost.Run(60);
            return Updater.updatables.OfType<StickyRoundedRectangle>().First(x => x.name.StartsWith("Left platform"));
        }

        [Fact]
        public void ALivingPlatformsBoulderLivesAsLong()
        {
            StickyRoundedRectangle platform = ShotAtTheLeftPlatform("Awakening Shot");
            LivingStatus living = platform.GetComponent<LivingStatus>();
            Assert.True(living.LifeRemaining > Fix.Zero);
            // The platform wanders; the ray comes down on it.
            Shoot(ExampleHost.Player(2), Above(platform.GetGroundBody().position), Vec2.down);
            ExampleHost.Run(1);
            // The copy of the living platform appears as a Boulder; Single requires exactly one.
            LivingStatus copy = Updater.updatables.OfType<Boulder>().Single().GetComponent<LivingStatus>();
            Assert.True(Fix.Abs(living.LifeRemaining - copy.LifeRemaining) < (Fix)0.05m, "the copy lives as long");
        }

        [Fact]
        public void AFrostedPlatformsBoulderKeepsTheFrostingAndACarriedItemIsCopiedWithItsRealMass()
        {
            StickyRoundedRectangle platform = ShotAtTheLeftPlatform("Cake Toss");
            int patches = CakeSurface.Capture(platform.gameObject).Count;
            Assert.True(patches > 0);
            // The aim is the vector from player 2's body to the platform's ground body, so the ray
            // points straight at the platform.
            Duplicate(platform.GetGroundBody().position - ExampleHost.Player(2).slime.GetComponent<PlayerBody>().position);
            ExampleHost.Run(2);
            Boulder copy = Updater.updatables.OfType<Boulder>().Single();
            Assert.Equal(patches, CakeSurface.Capture(copy.gameObject).Count);
            var exceptions = new List<string>();
            // Collects only log lines starting with "[Exception]" while 60 ticks run after the
            // copy was made.
            System.Action<string> logged = line => { if (line.StartsWith("[Exception]")) exceptions.Add(line); };
            Debug.Logged += logged;
            try { ExampleHost.Run(60); }
            finally { Debug.Logged -= logged; }
            Assert.Empty(exceptions);

            // An item a cake carries is pinned, and its copy gets the item's real mass.
            CakeProjectile.Fire(1, new Vec2(Fix.Zero, (Fix)20L), Vec2.zero, Fix.One);
            BoplBody item = LooseItem(new Vec2(Fix.Zero, (Fix)30L));
            ExampleHost.Run(1);
            // Calls Hit on the cake directly with the item, so the item is held without waiting
            // for a collision.
            Object.FindObjectOfType<CakeProjectile>().Hit(item.gameObject);
            Assert.True(CakeProjectile.Held(item));
            ShootDuplicator.ApplyDuplicationEffect(item.gameObject, false);
            Assert.Equal(Fix.One, CopyOf(item).StartingMass);
            Assert.Equal(Fix.Zero, item.InverseMass);
        }
    }
}
