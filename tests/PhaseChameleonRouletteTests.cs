/*
 * Drives Phase Step, Chameleon and Ability Roulette matches on the shared host. Phase Step tests
 * tap the button on the ground and follow the cast through the ground to its exit, or back to
 * where it stood. Chameleon tests check the borrowed ability, colour and look, and that the
 * originals return after the disguise or at death. Roulette tests follow the drawn sprites while
 * the button is held and the ability handed over on release. Sounds are checked by counting
 * AudioManager's played list before the cast and reading only what was added afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using BoplFixedMath;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static BoplArsenal.Tests.Match;

namespace BoplArsenal.Tests
{
    /// <summary>Matches played through the example host: Phase Step, Chameleon and Ability Roulette.</summary>
    [Collection("host")]
    public class PhaseChameleonRouletteTests
    {
        public PhaseChameleonRouletteTests(Host host) { }

        /// <summary>Player 1 stands on the ground (its top at -2, its underside at -8; water at -11) and taps its button.</summary>
        static Player Cast(string ability)
        {
            ExampleHost.StartMatch(ability);
            ExampleHost.Run(60);
            Player player = ExampleHost.Player(1);
            // A two-tick tap, after which Cast leaves the button released.
            player.AbilityButtons[0] = true; ExampleHost.Run(2); player.AbilityButtons[0] = false;
            return player;
        }

        /// <summary>
        /// Searches inactive children too, so parts are found whether or not they are shown; it
        /// fails if no name matches.
        /// </summary>
        static SpriteRenderer Part(Component owner, string name) => owner.GetComponentsInChildren<SpriteRenderer>(true).First(x => x.name.StartsWith(name));

        [Fact]
        public void PhaseStepCrossesTheGroundAndStepsOutBelowItAboveTheWater()
        {
            // Counted before the match starts, so only this test's sounds are compared at the end.
            int heard = AudioManager.Get().Played.Count;
            Player player = Cast("Phase Step");
            ExpansionAbility cast = ExpansionAbility.Active.Single();
            ExampleHost.Run(8);
            Assert.True(cast.Traversing);
            // While traversing, the collider and player physics are off so the body can pass
            // through the ground. After 8 ticks it is already below y = -3, with all three trail
            // parts shown.
            Assert.False(cast.GetComponent<IPhysicsCollider>().enabled || cast.GetComponent<PlayerPhysics>().enabled);
            Assert.True(cast.GetComponent<PlayerBody>().position.y < (Fix)(-3L));
            Assert.All(Enumerable.Range(0, 3), i => Assert.True(Part(cast, "Native drill trail " + i).enabled));
            for (int i = 0; i < 60 && cast.Traversing; i++) ExampleHost.Run(1);
            Vec2 exit = cast.GetComponent<PlayerBody>().position;
            // Traced: the underside at -8, minus the radius 0.9 and a gap of 0.3, gives y = -9.2,
            // still more than 0.9 above the water.
            Assert.True(Vec2.Distance(exit, new Vec2((Fix)(-2L), (Fix)(-9.2m))) < (Fix)0.01m, "radius 0.9 + 0.3 below the underside");
            Assert.True(exit.y > SceneBounds.WaterHeight + (Fix)0.9m);
            // Waits up to 60 ticks for the player's own slime to come back.
            for (int i = 0; i < 60 && !player.slime.gameObject.activeSelf; i++) ExampleHost.Run(1);
            Assert.True(player.IsAlive);
            Assert.Equal(new[] { "drill_underground_enter", "drill_underground_exit" },
                AudioManager.Get().Played.Skip(heard).Where(x => x.StartsWith("drill")));
        }

        [Fact]
        public void PhaseStepWithNoWayThroughRecoversWhereItStood()
        {
            // Saved so the finally block can restore it, because the bound is static and shared
            // with later tests.
            Fix bottom = SceneBounds.Camera_YMin;
            SceneBounds.Camera_YMin = (Fix)(-8.5m); // every exit below the ground is out of bounds
            try
            {
                Player player = Cast("Phase Step");
                Vec2 start = ExpansionAbility.Active.Single().GetComponent<PlayerBody>().position;
                // With every exit out of bounds the cast never starts traversing. Fifteen ticks
                // later the player stands again within 0.01 of where it cast.
                Assert.False(ExpansionAbility.Active.Single().Traversing);
                ExampleHost.Run(15);
                Assert.True(player.IsAlive && player.slime.gameObject.activeSelf);
                Assert.True(player.slime.GetComponent<PlayerPhysics>().IsGrounded());
                Assert.True(Vec2.Distance(start, At(player)) < (Fix)0.01m);
            }
            finally { SceneBounds.Camera_YMin = bottom; }
        }

        [Fact]
        public void ChameleonWearsTheOpponentsLookAndAbilityForSevenSeconds()
        {
            // Player 1 holds Chameleon and the Bow; player 2 only the Magnet gun.
            NamedSprite bow = GameContent.AbilityIcons.sprites[GameContent.AbilityIcons.IndexOf("Bow")];
            ExampleHost.StartMatch("Chameleon");
            // Gives player 1 the Bow in its second slot and reloads the level so the match starts
            // with that loadout. The changed seat is written back to the lobby before loading.
            GameSessionHandler.Seat seat = GameSessionHandler.lobby[0];
            seat.abilities = new[] { seat.abilities[0], bow };
            GameSessionHandler.lobby[0] = seat;
            GameSessionHandler.LoadLevel();
            ExampleHost.Run(60);
            Player player = ExampleHost.Player(1), target = ExampleHost.Player(2);
            SlimeController slime = player.slime;
            AbilityMonoBehaviour own = slime.abilities[0], second = slime.abilities[1];
            // The original ability objects, colour and material are kept so their return can be
            // checked by identity.
            Material colour = player.Color, look = slime.GetPlayerSprite().sharedMaterial;
            player.AbilityButtons[0] = true; ExampleHost.Run(2); player.AbilityButtons[0] = false;
            // The disguise is in place 0.45 seconds after the tap.
            ExampleHost.Run(ExampleHost.Ticks((Fix)0.45m));
            AbilityMonoBehaviour copy = slime.abilities[0];
            Assert.Equal(target.slime.abilities[0].name, copy.name);
            // The copy carries the target's ability name but is its own instance and starts ready.
            // Slot 1 becomes empty because the target has only one ability, and the player wears
            // the target's colour material and shadow colour.
            Assert.NotSame(target.slime.abilities[0], copy);
            Assert.True(AbilityTheft.Timer(slime, 0) >= copy.GetCooldown(), "the copy is ready");
            Assert.IsType<EmptyAbility>(slime.abilities[1]);
            Assert.Same(target.Color, player.Color);
            Assert.Equal(target.Color.GetColor("_ShadowColor"), slime.GetPlayerSprite().sharedMaterial.GetColor("_ShadowColor"));
            // A pickup while disguised changes no slot the player keeps.
            List<GameObject> kept = player.CurrentAbilities.ToList();
            // An inactive Bow instance is offered through AddAbility, and the kept slots must stay
            // unchanged.
            GameObject pickup = FixTransform.InstantiateFixed(bow.associatedGameObject, Vec2.zero);
            pickup.SetActive(false);
            AbilityMonoBehaviour picked = pickup.GetComponent<AbilityMonoBehaviour>();
            slime.AddAbility(picked, bow.sprite, bow.associatedGameObject);
            Assert.Equal(kept, player.CurrentAbilities);
            // After seven seconds the original abilities, colour and material are back, and the
            // cast slot restarts its cooldown from near zero. The copy and the offered pickup are
            // destroyed.
            ExampleHost.Run(ExampleHost.Ticks((Fix)7L));
            Assert.Same(own, slime.abilities[0]);
            Assert.Same(second, slime.abilities[1]);
            Assert.True(AbilityTheft.Timer(slime, 0) < (Fix)0.1m, "the cast slot starts its full cooldown");
            Assert.True(AbilityTheft.Timer(slime, 1) > (Fix)100007L, "the other slot kept its time");
            Assert.Same(colour, player.Color);
            Assert.Same(look, slime.GetPlayerSprite().sharedMaterial);
            Assert.True(copy.IsDestroyed && picked.IsDestroyed);
        }

        [Fact]
        public void ADisguiseEndsWhenThePlayerDies()
        {
            Player player = Cast("Chameleon");
            AbilityMonoBehaviour own = player.slime.abilities[0];
            Material colour = player.Color;
            ExampleHost.Run(ExampleHost.Ticks((Fix)0.45m));
            Assert.True(ChameleonState.IsDisguised(player.slime));
            AbilityMonoBehaviour copy = player.slime.abilities[0];
            // Dropping the player to y = -20, below the water, kills it within two ticks and ends
            // the disguise just as running out of time would.
            player.SetPosition(new Vec2((Fix)(-2L), (Fix)(-20L)), null); // into the water
            ExampleHost.Run(2);
            Assert.False(player.IsAlive);
            Assert.False(ChameleonState.IsDisguised(player.slime));
            Assert.Same(own, player.slime.abilities[0]);
            Assert.Same(colour, player.Color);
            Assert.True(copy.IsDestroyed);
        }

        [Fact]
        public void AbilityRouletteGivesTheSlotTheLastDrawnAbilityReady()
        {
            ExampleHost.StartMatch("Ability Roulette");
            ExampleHost.Run(60);
            Player player = ExampleHost.Player(1);
            AbilityMonoBehaviour own = player.slime.abilities[0];
            player.AbilityButtons[0] = true; ExampleHost.Run(1);
            ExpansionAbility cast = ExpansionAbility.Active.Single();
            // These are the parts shown during the spin: the drawn ability's icon and the raised
            // hand.
            SpriteRenderer shown = Part(cast, "Shift carried independent item"), hand = Part(cast, "Edited idle raised palm");
            var drawn = new List<Sprite>();
            for (int i = 0; i < 30; i++)
            {
                ExampleHost.Run(1);
                // A sprite is recorded only when it differs from the last one recorded, so drawn
                // holds each draw once, in order. Over 30 ticks three draws are expected.
                if (drawn.Count == 0 || drawn[^1] != shown.sprite) drawn.Add(shown.sprite);
            }
            Assert.True(shown.enabled && hand.enabled);
            Assert.Equal(3, drawn.Count); // the first draw, then one every 0.2 s
            int heard = AudioManager.Get().Played.Count;
            // On release the slot holds an instance of the catalog entry for the last drawn
            // sprite, named with Unity's "(Clone)" suffix and shown on the ready indicator. It is
            // ready to use, the old ability is destroyed and a swap sound is played.
            player.AbilityButtons[0] = false; ExampleHost.Run(1);
            AbilityMonoBehaviour now = player.slime.abilities[0];
            NamedSprite entry = ExpansionCatalog.Catalog.sprites.First(x => x.sprite == drawn[^1]);
            Assert.Equal(entry.associatedGameObject.name + "(Clone)", now.name);
            Assert.Same(drawn[^1], player.slime.AbilityReadyIndicators[0].GetPrimarySprite());
            Assert.True(AbilityTheft.Timer(player.slime, 0) >= now.GetCooldown(), "the drawn ability is ready");
            Assert.True(own.IsDestroyed);
            Assert.Contains("swap", AudioManager.Get().Played.Skip(heard));
        }

        [Fact]
        public void TheRouletteNeverDrawsTheSameAbilityTwiceInARow()
        {
            ExampleHost.StartMatch("Ability Roulette");
            // Uses the roulette directly, without a cast, so each 0.2 step is one draw.
            var roulette = new AbilityRoulette(ExpansionCatalog.Catalog);
            NamedSprite last = roulette.Current;
            for (int i = 0; i < 300; i++)
            {
                roulette.Advance((Fix)0.2m);
                Assert.NotEqual(last.sprite, roulette.Current.sprite);
                // A draw never repeats the previous sprite and never lands on the excluded
                // entries.
                Assert.DoesNotContain(roulette.Current.name, new[] { "Random", "NullAbility", "Ability Roulette" });
                last = roulette.Current;
            }
        }
    }
}
