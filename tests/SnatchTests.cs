/*
 * Plays the Snatch ability through the example host and checks the results in game state and in
 * Host.Log. Player 1 starts each match with Plugin.HandName, and player 2's first slot holds
 * Magnet gun. The "host" collection makes these tests run one after another on a single shared
 * host, so each test records Host.Log.Count first and searches only the lines written after that
 * point. Reach drives the hand, Stole reads the log, and Warning finds the marker on the victim's
 * first ready indicator. SnatchRulesTests checks HandReach.StolenCooldown on its own, without a
 * host.
 */
using System.Linq;
using BoplFixedMath;
using UnityEngine;
using Xunit;

namespace BoplArsenal.Tests
{
    /// <summary>Snatch played through the example host: the steal, the refill from a pickup and the target warning.</summary>
    [Collection("host")]
    public class SnatchTests
    {
        public SnatchTests(Host host) { }

        /// <summary>
        /// Tests look up icons by name and then compare with Assert.Same, so they check the exact
        /// sprite object the game assigned and not merely an equal-looking one.
        /// </summary>
        static NamedSprite Icon(string name) => GameContent.AbilityIcons.sprites[GameContent.AbilityIcons.IndexOf(name)];
        static Player Thief => ExampleHost.Player(1);
        static Player Victim => ExampleHost.Player(2);

        /// <summary>Player 1 holds the hand for half a second, releases it and waits until it is back.</summary>
        static void Reach()
        {
            // The button is held for 30 frames so the hand is fully out. The 40 frames after
            // release give it time to come back before any assertion runs.
            Thief.AbilityButtons[0] = true; ExampleHost.Run(30);
            Thief.AbilityButtons[0] = false; ExampleHost.Run(40);
        }

        /// <summary>
        /// Skip(logFrom) limits the search to the current test, because a steal logged by an
        /// earlier test on the shared host would otherwise count. The log numbers the slot from 1,
        /// while abilities[0] indexes it from 0.
        /// </summary>
        static bool Stole(int logFrom) => Host.Log.Skip(logFrom).Contains("Hand stole slot 1 (Magnet gun) from player 2 to 1");

        /// <summary>
        /// FirstOrDefault returns null when the marker is gone, and the pulse test relies on that
        /// null after the hand is released.
        /// </summary>
        static SpriteRenderer Warning() => Victim.slime.AbilityReadyIndicators[0].GetComponentsInChildren<SpriteRenderer>().FirstOrDefault(x => x.name == "Steal target slot");

        [Fact]
        public void TheHandMovesTheSlotFromVictimToThief()
        {
            int log = Host.Log.Count;
            ExampleHost.StartMatch(Plugin.HandName);
            // This gives the match 60 frames to settle before the hand is used.
            ExampleHost.Run(60);
            Reach();
            Assert.True(Stole(log));
            // After the steal, the magnet object has moved to the thief's slot 0, and the victim's
            // slot 0 holds an EmptyAbility that cannot be cast.
            AbilityMonoBehaviour stolen = Thief.slime.abilities[0], empty = Victim.slime.abilities[0];
            Assert.NotNull(stolen.GetComponent<MagnetGun>());
            Assert.IsType<EmptyAbility>(empty);
            Assert.False(empty.IsCastable(Victim));
            Assert.Same(Icon("Magnet gun").sprite, Thief.AbilityIcons[0]);
            Assert.Same(Icon("NullAbility").sprite, Victim.AbilityIcons[0]);
            // The icon list and the world ready indicator are checked separately, because both
            // must show the empty slot.
            Assert.Same(Icon("NullAbility").sprite, Victim.slime.AbilityReadyIndicators[0].GetPrimarySprite());
            Assert.Same(stolen.gameObject, Thief.CurrentAbilities[0]);
            Assert.Same(empty.gameObject, Victim.CurrentAbilities[0]);
            // The victim's magnet was ready, so the thief waits its full cooldown from the grab.
            Assert.True(AbilityTheft.Timer(Thief.slime, 0) < stolen.GetCooldown());
        }

        [Fact]
        public void APickupRefillsTheStolenSlot()
        {
            int log = Host.Log.Count;
            ExampleHost.StartMatch(Plugin.HandName);
            ExampleHost.Run(60);
            Reach();
            // The pickup is built while inactive so every component is added and configured before
            // Unity runs their Awake and OnEnable on activation.
            var go = new GameObject("Ability pickup");
            go.SetActive(false);
            go.layer = LayerMask.NameToLayer("item");
            // The pickup is placed at the victim's body so the trigger circle overlaps the victim
            // as soon as it turns on.
            go.AddComponent<FixTransform>().position = Victim.slime.GetComponent<PlayerBody>().position;
            go.AddComponent<DPhysicsCircle>().isTrigger = true;
            go.AddComponent<DynamicAbilityPickup>().ability = Icon("Grenade");
            go.SetActive(true);
            ExampleHost.Run(2);
            // Unity's overloaded == compares a destroyed object equal to null, so this checks that
            // the pickup was consumed.
            Assert.True(go == null, "the pickup is used up");
            Assert.Contains("Pickup filled stolen slot 1 for player 2", Host.Log.Skip(log));
            // Single shows that the pickup filled the stolen slot rather than adding a second one.
            Assert.Single(Victim.slime.abilities);
            Assert.NotNull(Victim.slime.abilities[0].GetComponent<ThrowItem2>());
            Assert.Same(Icon("Grenade").sprite, Victim.AbilityIcons[0]);
            Assert.Same(Victim.slime.abilities[0].gameObject, Victim.CurrentAbilities[0]);
            Victim.AbilityButtons[0] = true; ExampleHost.Run(2); Victim.AbilityButtons[0] = false;
            // The test takes the victim's slime object going inactive as the sign that the grenade
            // was cast.
            Assert.False(Victim.slime.gameObject.activeSelf, "the refilled slot is ready to cast");
        }

        [Fact]
        public void TheTargetsSlotPulsesWhileAimedAt()
        {
            ExampleHost.StartMatch(Plugin.HandName);
            ExampleHost.Run(60);
            // Only 15 frames pass with the button held, so the hand is still reaching when the
            // marker is read.
            Thief.AbilityButtons[0] = true; ExampleHost.Run(15);
            SpriteRenderer warning = Warning();
            Assert.True(warning.enabled);
            Assert.Equal("AbilitySelector_Components_0", warning.sprite.name);
            Vector3 size = warning.transform.localScale;
            ExampleHost.Run(3);
            // The scale differs after three more frames, which shows the marker pulses.
            Assert.NotEqual(size, warning.transform.localScale);
            // If either player is invisible, the marker hides for that frame. One frame after
            // invisibility clears, it shows again.
            Victim.isInvisible = true; ExampleHost.Run(1); Victim.isInvisible = false;
            Assert.False(warning.enabled);
            Thief.isInvisible = true; ExampleHost.Run(1); Thief.isInvisible = false;
            Assert.False(warning.enabled);
            ExampleHost.Run(1);
            Assert.True(warning.enabled);
            Thief.AbilityButtons[0] = false; ExampleHost.Run(40);
            // After the hand is released and has returned, the marker is removed rather than just
            // disabled.
            Assert.Null(Warning());
        }

        [Fact]
        public void TheHandTakesNothingOutOfReachFromATeamMateOrThroughTerrain()
        {
            // Each case starts a fresh match so its setup begins from the same state. A miss means
            // there is no steal line in the log and the victim still holds its magnet.
            void Miss(string because, System.Action arrange)
            {
                int log = Host.Log.Count;
                ExampleHost.StartMatch(Plugin.HandName);
                ExampleHost.Run(60);
                arrange();
                Reach();
                Assert.False(Stole(log), because);
                Assert.NotNull(Victim.slime.abilities[0].GetComponent<MagnetGun>());
            }
            // Moves the victim 12 units along x, then lets 60 frames pass before the reach.
            Miss("out of reach", () => { Victim.SetPosition(new Vec2((Fix)12L, Fix.Zero), null); ExampleHost.Run(60); });
            Miss("team mate", () => Victim.Team = Thief.Team);
            Miss("terrain between", () =>
            {
                GameObject wall = GameContent.PlatformPrefab("Wall", new Vec2((Fix)0.2m, (Fix)2L), (Fix)0.1m, Fix.Zero);
                FixTransform.InstantiateFixed(wall, new Vec2(Fix.Zero, (Fix)(-1L)));
                // Only the placed copy of the wall should stay in the scene, so the template is
                // destroyed right away.
                Object.DestroyImmediate(wall);
            });
        }
    }

    /// <summary>Snatch's rules that need no host.</summary>
    public class SnatchRulesTests
    {
        [Fact]
        public void TheThiefWaitsTheVictimsRemainingCooldownButAtLeastItsOwn()
        {
            // Expected values: (0, 8, 4) gives -4, while (2, 5, 4) and (100, 5, 4) both give zero,
            // so a large first argument never pushes the result above zero.
            Assert.Equal((Fix)(-4L), HandReach.StolenCooldown(Fix.Zero, (Fix)8L, (Fix)4L));
            Assert.Equal(Fix.Zero, HandReach.StolenCooldown((Fix)2L, (Fix)5L, (Fix)4L));
            Assert.Equal(Fix.Zero, HandReach.StolenCooldown((Fix)100L, (Fix)5L, (Fix)4L));
        }
    }
}
