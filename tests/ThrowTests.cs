/*
 * Plays matches in which player 2 throws a stone out of the ground with the game's Rock ability.
 * The tests check that what player 1 attached to the ground moves onto the stone: possession
 * ownership and tint, a trip mine and a glue blob. Lift and Throw drive player 2's button, and
 * Throw returns the only boulder in the scene. A final case shows that a snatched throw puts a
 * carried mine back where it was. One and Two come from Match through using static.
 */
using System.Linq;
using BoplFixedMath;
using UnityEngine;
using Xunit;
using static BoplArsenal.Tests.Match;

namespace BoplArsenal.Tests
{
    /// <summary>Player 2 throws a stone out of the ground with the game's "Rock": a possession, a mine and a glue blob ride it.</summary>
    [Collection("host")]
    public class ThrowTests
    {
        public ThrowTests(Host host) { }

        /// <summary>
        /// The ground is found by name prefix, and First throws if no such platform exists.
        /// </summary>
        static StickyRoundedRectangle Ground => Object.FindObjectsOfType<StickyRoundedRectangle>().First(x => x.name.StartsWith("Ground"));
        static StickyRoundedRectangle Stone() => Object.FindObjectOfType<Boulder>().GetComponent<StickyRoundedRectangle>();
        /// <summary>
        /// Carried items show as named sprite renderers under player 2's first ability.
        /// </summary>
        static SpriteRenderer[] Previews(string name) => Two.slime.abilities[0].GetComponentsInChildren<SpriteRenderer>().Where(x => x.name == name).ToArray();

        /// <summary>Player 2 lifts a stone, holding it for a sixth of a second.</summary>
        static void Lift() { Two.AbilityButtons[0] = true; ExampleHost.Run(10); }

        /// <summary>Player 2 lets go: the stone flies right.</summary>
        static StickyRoundedRectangle Throw() { Two.AbilityButtons[0] = false; ExampleHost.Run(1); return Stone(); }

        [Fact]
        public void ThePossessorOfTheGroundRidesTheStoneThrownOutOfIt()
        {
            int log = Host.Log.Count;
            ExampleHost.StartMatch("Possession", "Rock");
            ExampleHost.Run(60);
            One.AbilityButtons[0] = true;
            ExampleHost.Run(30);
            // The indexer throws unless player 1's 30-frame hold has possessed the ground.
            PossessionAbility possession = PossessionAbility.Owners[Ground];
            Lift();
            StickyRoundedRectangle stone = Throw();
            // The same possession object moves to the stone rather than a new one being created.
            Assert.Same(possession, PossessionAbility.Owners[stone]);
            Assert.Contains(Host.Log.Skip(log), x => x.StartsWith("Possession transferred to thrown stone: player 1"));
            Assert.False(PossessionAbility.Owners.ContainsKey(Ground));
            Assert.Equal(Color.white, Ground.GetSpriteRenderer().color);
            // The tint moves with ownership: the ground returns to white and the stone takes (0.9,
            // 0.2, 0.2).
            Assert.Equal(new Color(0.9f, 0.2f, 0.2f), stone.GetSpriteRenderer().color);
            ExampleHost.Run(10);
            Assert.True(stone.GetGroundBody().position.x > (Fix)4L, "the stone flies");
            // Ten frames after the throw, the stone is past x = 4 with player 1's body within one
            // unit of it, so the player rides the stone.
            Assert.True(Vec2.Distance(One.slime.GetComponent<PlayerBody>().position, stone.GetGroundBody().position) < Fix.One);
        }

        [Fact]
        public void AStoneThrownAsItsPossessorLeavesTakesThePlatformsOwnColour()
        {
            ExampleHost.StartMatch("Possession", "Rock");
            ExampleHost.Run(60);
            One.AbilityButtons[0] = true;
            ExampleHost.Run(30);
            Lift();
            One.AbilityButtons[0] = false;
            // Player 1 lets go one frame before the throw, so no possession is left to transfer.
            ExampleHost.Run(1);
            StickyRoundedRectangle stone = Throw();
            Assert.False(PossessionAbility.Owners.ContainsKey(stone));
            // The ground keeps the tint and the stone stays white.
            Assert.Equal(new Color(0.9f, 0.2f, 0.2f), Ground.GetSpriteRenderer().color);
            Assert.Equal(Color.white, stone.GetSpriteRenderer().color);
        }

        [Fact]
        public void AMineNearTheThrowerRidesTheStone()
        {
            ExampleHost.StartMatch("Trip Mine", "Rock");
            ExampleHost.Run(60);
            // Player 1 walks right for 15 frames before placing the mine.
            One.Input = Vec2.right; ExampleHost.Run(15); One.Input = Vec2.zero;
            One.AbilityButtons[0] = true; ExampleHost.Run(2); One.AbilityButtons[0] = false;
            PlacedGadget mine = Object.FindObjectOfType<PlacedGadget>();
            Lift();
            Assert.False(mine.gameObject.activeSelf);
            // While the stone is held, the real mine is hidden and exactly one preview stands in
            // for it.
            Assert.True(Previews("Carried Mine").Single().gameObject.activeInHierarchy);
            StickyRoundedRectangle stone = Throw();
            Assert.True(mine.gameObject.activeSelf);
            // The preview is removed once the throw releases the real mine.
            Assert.Empty(Previews("Carried Mine"));
            ExampleHost.Run(10);
            Vec2 top = stone.GetGroundBody().position + Vec2.up * (Fix)1.35m;
            // The expected spot is 1.35 above the stone's centre, with a tolerance of 0.5.
            Assert.True(Vec2.Distance(mine.Center, top) < (Fix)0.5m, "the mine stands on the flying stone's top");
        }

        [Fact]
        public void AGlueBlobNearTheThrowerRidesTheStone()
        {
            ExampleHost.StartMatch("Glue Gun", "Rock");
            ExampleHost.Run(60);
            // The aim points down and to the right so the blob lands on the ground.
            One.Aim = new Vec2(Fix.One, -Fix.One);
            One.AbilityButtons[0] = true; ExampleHost.Run(20); One.AbilityButtons[0] = false;
            // The loop waits at most 180 frames for any blob to land.
            for (int i = 0; i < 180 && !GlueBlob.Active.Any(b => b.Landed); i++) ExampleHost.Run(1);
            GlueBlob blob = GlueBlob.Active.Single(b => b.Landed);
            Assert.Same(Ground, blob.Ground);
            Lift();
            Assert.False(blob.gameObject.activeSelf);
            Assert.Single(Previews("Carried glue"));
            StickyRoundedRectangle stone = Throw();
            Assert.True(blob.gameObject.activeSelf);
            // The blob's Ground changes from the platform to the stone.
            Assert.Same(stone, blob.Ground);
            ExampleHost.Run(10);
            // The blob's centre lies within 0.5 of the nearest point on the stone.
            Assert.True(Vec2.Distance(stone.GetClosestPoint(blob.Center), blob.Center) < (Fix)0.5m, "the blob sticks to the flying stone");
        }

        [Fact]
        public void AThrowSnatchedFromTheThrowerPutsTheMineBack()
        {
            ExampleHost.StartMatch(Plugin.HandName, "Rock");
            ExampleHost.Run(60);
            PlacedGadget mine = PlacedGadget.Place(ExpansionKind.Mine, 1, Ground, new Vec2((Fix)1L, (Fix)(-2L)), Vec2.right, Fix.One, One.Color);
            Vec2 at = mine.Center;
            Lift();
            Assert.False(mine.gameObject.activeSelf);
            // Player 1 uses the hand while player 2 still holds the stone.
            One.AbilityButtons[0] = true; ExampleHost.Run(30); One.AbilityButtons[0] = false; ExampleHost.Run(40);
            Assert.True(Two.slime.gameObject.activeSelf, "the thief ended the throw");
            Assert.True(mine.gameObject.activeSelf);
            // The mine returns to exactly its centre from before the lift, and no boulder remains.
            Assert.Equal(at, mine.Center);
            Assert.Null(Object.FindObjectOfType<Boulder>());
        }
    }
}
