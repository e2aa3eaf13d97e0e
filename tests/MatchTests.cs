/*
 * Runs Linked Portals and Possession matches on the shared host. Portal tests place gates by
 * casting or directly, fire a free-flying test body at them, and check where it ends up.
 * Possession tests hold the ability on a platform and check the platform's look, its control and
 * how the player is ejected. Tests that change SceneBounds restore it in a finally block, because
 * the host and its statics are shared with every later test.
 */
using System.Linq;
using BoplFixedMath;
using UnityEngine;
using Xunit;
using static BoplArsenal.Tests.Match;

namespace BoplArsenal.Tests
{
    /// <summary>Matches played through the example host: Linked Portals and Possession.</summary>
    [Collection("host")]
    public class MatchTests
    {
        public MatchTests(Host host) { }

        static GameObject LooseBody(Vec2 at, Vec2 velocity)
        {
            var go = new GameObject("Loose item");
            // The object is built inactive so every component, its start velocity and its position
            // are set before it wakes. Activating it last lets its components see the final
            // values.
            go.SetActive(false);
            go.layer = LayerMask.NameToLayer("item");
            go.AddComponent<FixTransform>();
            go.AddComponent<DPhysicsCircle>().radius = (Fix)0.3m;
            BoplBody body = go.AddComponent<BoplBody>();
            // Zero gravity keeps the body on a straight line, so any change of height or velocity
            // is the portal's doing.
            body.HierarchyNumber = 1; body.gravityScale = Fix.Zero; body.airFriction01 = Fix.One; body.StartVelocity = velocity;
            go.AddComponent<Item>();
            go.GetComponent<FixTransform>().position = at;
            go.SetActive(true);
            return go;
        }

        /// <summary>Player 1 casts a gate where it lands, walks right, and casts the second once the cooldown is over.</summary>
        static (PortalGate older, PortalGate newer) TwoGates()
        {
            ExampleHost.StartMatch("Linked Portals");
            ExampleHost.Run(60);
            Player player = ExampleHost.Player(1);
            player.AbilityButtons[0] = true; ExampleHost.Run(2); player.AbilityButtons[0] = false;
            player.Input = Vec2.right; ExampleHost.Run(30); player.Input = Vec2.zero;
            // Subtracts the 2 + 30 ticks already run, so the second press comes 1.5 seconds after
            // the first, once the cooldown has passed.
            ExampleHost.Run(ExampleHost.Ticks((Fix)1.5m) - 32);
            player.AbilityButtons[0] = true; ExampleHost.Run(2); player.AbilityButtons[0] = false;
            // Relies on Active listing gates in the order they were placed, so index 0 is the
            // older gate.
            PortalGate[] gates = PortalGate.Active.ToArray();
            Assert.Equal(2, gates.Length);
            return (gates[0], gates[1]);
        }

        [Fact]
        public void LinkedPortalsCarryABodyFromOneGateOutOfTheOther()
        {
            var (older, newer) = TwoGates();
            Assert.Same(newer, older.Partner);
            Assert.Same(older, newer.Partner);
            Assert.True(newer.Center.x > older.Center.x + 4);
            Assert.Contains("Portal created for player 1, slot 1; linked=True", Host.Log);
            // A fresh gate is not ready at once; after 0.35 seconds both gates are.
            Assert.False(older.Ready);
            ExampleHost.Run(ExampleHost.Ticks((Fix)0.35m));
            Assert.True(older.Ready && newer.Ready);
            // The body starts 4 units left of the older gate at 12 units per second. It reaches
            // the gate in a third of a second and has half a second to come out of the newer one.
            GameObject item = LooseBody(older.Center + new Vec2((Fix)(-4L), Fix.Zero), new Vec2((Fix)12L, Fix.Zero));
            BoplBody body = item.GetComponent<BoplBody>();
            ExampleHost.Run(30);
            Assert.True(body.position.x > newer.Center.x, "the body left the far gate");
            Assert.True(Fix.Abs(body.position.y - newer.Center.y) < (Fix)0.01m);
            // The exit velocity must equal the entry velocity exactly, and one transit is counted
            // on the entry gate.
            Assert.Equal(new Vec2((Fix)12L, Fix.Zero), body.velocity);
            Assert.Equal(1, older.TransitCount);
        }

        [Fact]
        public void ABodyThatMissesTheGateKeepsItsPath()
        {
            var (older, newer) = TwoGates();
            ExampleHost.Run(ExampleHost.Ticks((Fix)0.35m));
            // Lifted by the gate's radius plus 2, the straight path passes above the gate. The
            // body must end between the two gates at its starting height, with no transit.
            Vec2 start = older.Center + new Vec2((Fix)(-4L), older.Radius + 2);
            BoplBody body = LooseBody(start, new Vec2((Fix)12L, Fix.Zero)).GetComponent<BoplBody>();
            ExampleHost.Run(30);
            Assert.Equal(start.y, body.position.y);
            Assert.True(body.position.x > older.Center.x && body.position.x < newer.Center.x);
            Assert.Equal(0, older.TransitCount);
        }

        [Fact]
        public void GatesPairPerButtonAndAThirdClosesTheOldest()
        {
            ExampleHost.StartMatch("Linked Portals");
            // Gates pair per slot: two slot-0 gates link, and a slot-1 gate stays alone. A third
            // slot-0 gate sets the oldest closing and links the second gate to the newest. After
            // 0.3 seconds the closed gate has left Active, and slot 3 is rejected.
            PortalGate first = PortalNetwork.Place(1, new Vec2(-6, 2), Fix.One, Color.red, 0);
            PortalGate second = PortalNetwork.Place(1, new Vec2(0, 2), Fix.One, Color.red, 0);
            PortalGate other = PortalNetwork.Place(1, new Vec2(6, 2), Fix.One, Color.red, 1);
            Assert.Same(second, first.Partner);
            Assert.Null(other.Partner);
            PortalGate third = PortalNetwork.Place(1, new Vec2(3, 2), Fix.One, Color.red, 0);
            Assert.True(first.Closing);
            Assert.Same(third, second.Partner);
            Assert.Same(second, third.Partner);
            ExampleHost.Run(ExampleHost.Ticks((Fix)0.3m));
            Assert.DoesNotContain(first, PortalGate.Active);
            Assert.Throws<System.ArgumentOutOfRangeException>(() => PortalNetwork.Place(1, Vec2.zero, Fix.One, Color.red, 3));
        }

        [Fact]
        public void PossessionTurnsThePlatformAndEjectsThePlayerAlive()
        {
            ExampleHost.StartMatch("Possession");
            ExampleHost.Run(60);
            Player player = ExampleHost.Player(1);
            // The player stood still through 60 ticks, so it must be attached to a ground it can
            // possess.
            StickyRoundedRectangle ground = player.slime.GetComponent<PlayerPhysics>().getAttachedGround();
            Assert.NotNull(ground);
            player.AbilityButtons[0] = true;
            ExampleHost.Run(30);
            PossessionAbility possession = PossessionAbility.Owners[ground];
            Assert.Equal(new Color(0.9f, 0.2f, 0.2f), ground.GetSpriteRenderer().color);
            Assert.True(possession.GetComponentsInChildren<SpriteRenderer>().First(x => x.name == "Possession eyes").enabled);
            Assert.False(player.slime.gameObject.activeSelf);
            Fix rotation = ground.GetGroundBody().rotation;
            player.Input = Vec2.right;
            ExampleHost.Run(20);
            player.Input = Vec2.zero;
            // A smaller rotation after 20 ticks of right input is the clockwise turn.
            Assert.True(ground.GetGroundBody().rotation < rotation, "right input turns the platform clockwise");
            player.AbilityButtons[0] = false;
            ExampleHost.Run(120);
            Assert.Empty(PossessionAbility.Owners);
            Assert.True(player.IsAlive);
            Assert.True(player.slime.gameObject.activeSelf);
            // After release and 120 ticks, the owners map is empty and the player is back, alive
            // and outside the platform.
            Assert.True(ground.ContainsPoint(At(player)) == false);
        }

        [Fact]
        public void PossessionIsRefusedOffTheGround()
        {
            // There are no settling ticks here, so the player has not landed and the press must do
            // nothing.
            ExampleHost.StartMatch("Possession");
            Player player = ExampleHost.Player(1);
            player.AbilityButtons[0] = true;
            ExampleHost.Run(10);
            Assert.Empty(PossessionAbility.Owners);
            Assert.True(player.slime.gameObject.activeSelf);
        }

        [Theory]
        [InlineData(30)]
        [InlineData(2)]
        public void PossessionWithNoFreeExitKills(int heldTicks)
        {
            ExampleHost.StartMatch("Possession");
            ExampleHost.Run(60);
            Player player = ExampleHost.Player(1);
            player.AbilityButtons[0] = true;
            // Both a long hold and a short one must leave possession in place before release.
            ExampleHost.Run(heldTicks);
            Assert.NotEmpty(PossessionAbility.Owners);
            Fix bottom = SceneBounds.Camera_YMin;
            // Raising the camera's lower bound to 50 puts every possible exit out of bounds, so
            // the release must kill the player.
            SceneBounds.Camera_YMin = (Fix)50L;
            try
            {
                player.AbilityButtons[0] = false;
                ExampleHost.Run(10);
            }
            finally { SceneBounds.Camera_YMin = bottom; }
            Assert.False(player.IsAlive);
            Assert.Empty(PossessionAbility.Owners);
        }

        [Fact]
        public void PossessingAnotherPlayersPlatformEjectsItsMaker()
        {
            ExampleHost.StartMatch("Possession", "Platform");
            ExampleHost.Run(60);
            Player maker = ExampleHost.Player(2), possessor = ExampleHost.Player(1);
            // Player 2's Platform ability turns it into a platform and hides its slime.
            maker.AbilityButtons[0] = true; ExampleHost.Run(5); maker.AbilityButtons[0] = false;
            Assert.False(maker.slime.gameObject.activeSelf);
            StickyRoundedRectangle made = Object.FindObjectsOfType<StickyRoundedRectangle>().First(x => x.name.StartsWith("Transformed platform"));
            // Attaches the possessor 5 units above the made platform so it stands on it before
            // pressing.
            possessor.slime.GetComponent<PlayerPhysics>().AttachToGround(made, made.GetGroundBody().position + Vec2.up * 5);
            possessor.AbilityButtons[0] = true;
            ExampleHost.Run(30);
            Assert.Same(made, PossessionAbility.Owners.Keys.Single());
            Assert.True(maker.slime.gameObject.activeSelf, "the maker was ejected");
            Assert.True(maker.IsAlive);
        }
    }
}
