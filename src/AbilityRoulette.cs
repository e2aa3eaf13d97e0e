/*
 * Cycles a random pick among the game's real abilities and can swap a player's ability slot for
 * the current pick. The constructor gathers eligible choices and draws once, Advance redraws every
 * 0.2 of fixed time, and Replace installs a fresh copy of whatever Current shows.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BoplArsenal
{
    internal sealed class AbilityRoulette
    {
        private readonly List<NamedSprite> choices = new List<NamedSprite>();
        private NamedSprite current;
        private BoplFixedMath.Fix elapsed;
        private int cycle;

        internal NamedSprite Current { get { return current; } }

        internal AbilityRoulette(NamedSpriteList catalog)
        {
            // Only entries whose object carries an AbilityMonoBehaviour qualify; Random,
            // NullAbility and the roulette itself are excluded.
            foreach (NamedSprite choice in catalog.sprites)
                if (choice.associatedGameObject != null &&
                    choice.associatedGameObject.GetComponent<AbilityMonoBehaviour>() != null &&
                    choice.name != "Random" && choice.name != "NullAbility" && choice.name != "Ability Roulette")
                    choices.Add(choice);
            Draw();
        }

        private void Draw()
        {
            if (choices.Count == 0) return;
            int index = Updater.RandomInt(0, choices.Count);
            // With more than one choice, a draw matching the current sprite steps to the next
            // index, so consecutive draws differ unless two choices share a sprite.
            if (choices.Count > 1 && choices[index].sprite == current.sprite) index = (index + 1) % choices.Count;
            current = choices[index];
        }

        internal void Advance(BoplFixedMath.Fix delta)
        {
            elapsed += delta;
            // A large delta triggers several draws in one call; every third draw plays a quiet,
            // higher-pitched tick.
            while (elapsed >= (BoplFixedMath.Fix)0.2M)
            {
                elapsed -= (BoplFixedMath.Fix)0.2M;
                Draw();
                if (++cycle % 3 == 0) AbilityAudio.Play("hand-grab", 0.12f, 1.4f);
            }
        }

        internal void Replace(SlimeController slime, int slot, Ability original)
        {
            // Does nothing unless the slot still holds the original ability, so a stale call
            // cannot replace a different one.
            if (current.associatedGameObject == null || slime == null || slime.IsDestroyed ||
                slot < 0 || slot >= slime.abilities.Count || slime.abilities[slot] != original) return;
            GameObject copy = FixTransform.InstantiateFixed(current.associatedGameObject, Vec2.zero);
            copy.SetActive(false);
            AbilityTheft.Replace(slime, slot, copy.GetComponent<AbilityMonoBehaviour>(),
                current.sprite, (BoplFixedMath.Fix)100000L);
            Updater.DestroyFix(original.gameObject);
            AudioManager.Get().Play("swap");
        }
    }
}
