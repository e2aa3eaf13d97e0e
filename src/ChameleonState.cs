/*
 * Gives a slime a timed disguise as another player. Begin swaps in copies of the target's
 * abilities, color and sprite material, and a hidden holder object running this component counts
 * the time. Each disguise joins a shared static list on Awake: SelectTarget and Begin check it to
 * allow one disguise per player number, and IsDisguised checks it for pickups. UpdateSim ends the
 * disguise after seven units of game time, or when the slime or player is gone. Restore then puts
 * back the original abilities, icons, cooldown timers, color and material, and ResetForLevel ends
 * every listed disguise at once.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

namespace BoplArsenal
{
    public sealed class ChameleonState : MonoUpdatable
    {
        /// <summary>
        /// Shared by all disguises; an entry stays from Awake until Restore or OnDestroy removes
        /// it.
        /// </summary>
        private readonly static List<ChameleonState> active = new List<ChameleonState>();
        private SlimeController slime;
        private Player player;
        private Material originalColor;
        private Material originalSpriteMaterial;
        /// <summary>
        /// Parallel arrays indexed by ability slot, all sized from the slime's ability count at
        /// Begin: the originals, the copies taken from the target, the original icons and the
        /// original cooldown timers.
        /// </summary>
        private AbilityMonoBehaviour[] originals;
        private AbilityMonoBehaviour[] copies;
        private Sprite[] icons;
        private Fix[] timers;
        /// <summary>
        /// Slot whose cooldown is set to zero on restore instead of resuming.
        /// </summary>
        private int castSlot;
        private Fix elapsed;
        private bool finished;

        public Fix Remaining
        {
            // Seven minus elapsed, clamped at zero: elapsed 5.5 gives 1.5, and elapsed 8 gives 0
            // rather than -1.
            get { return Fix.Max(Fix.Zero, (Fix)7L - elapsed); }
        }

        public int TargetId { get; private set; }

        internal static bool IsDisguised(SlimeController source)
        {
            foreach (var state in active)
            {
                // Only unfinished states count, so a slime stops being reported as disguised as
                // soon as Restore sets finished.
                if (!state.finished && state.slime == source)
                {
                    return true;
                }
            }

            return false;
        }

        private void Awake()
        {
            // Gives each instance its own hierarchy number from a fixed base plus the running
            // count of added updatables.
            HierarchyNumber = 610000000 + Updater.AddedUpdatables;
            Updater.RegisterUpdatable(this);
            // This runs during AddComponent in Begin, before any field is set, so list scans must
            // handle a null slime, which they check.
            active.Add(this);
        }

        public override void Init()
        {
        }

        internal static SlimeController SelectTarget(SlimeController source)
        {
            if (source == null || source.IsDestroyed)
            {
                return null;
            }

            // A player who already has an entry in the list gets no target.
            foreach (var state in active)
            {
                if (state.slime != null && state.slime.playerNumber == source.playerNumber)
                {
                    return null;
                }
            }

            // Keyed and ordered by player number, keeping only the first living slime found per
            // player, so the random pick indexes a list whose order does not depend on the order
            // of the updater's list.
            SortedDictionary<int, SlimeController> choices = new SortedDictionary<int, SlimeController>();
            foreach (MonoUpdatable updatable in Updater.updatables)
            {
                SlimeController slime = updatable as SlimeController;
                if (slime == null || slime.IsDestroyed || slime.playerNumber == source.playerNumber)
                {
                    continue;
                }

                Player player = PlayerHandler.Get().GetPlayer(slime.playerNumber);
                if (player != null && player.IsAlive && !choices.ContainsKey(slime.playerNumber))
                {
                    choices.Add(slime.playerNumber, slime);
                }
            }

            if (choices.Count == 0)
            {
                return null;
            }

            List<SlimeController> values = new List<SlimeController>(choices.Values);
            // Picks through the updater's random source, with the count of choices as the upper
            // bound.
            return values[Updater.RandomInt(0, values.Count)];
        }

        internal static void Begin(SlimeController source, int slot, SlimeController target)
        {
            // Returns with no effect when either slime is missing or destroyed, or the source is
            // inactive; the next checks also reject a dead target player or a source player who
            // already has a disguise.
            if (source == null || source.IsDestroyed || !source.gameObject.activeInHierarchy ||
                target == null || target.IsDestroyed)
            {
                return;
            }

            Player targetPlayer = PlayerHandler.Get().GetPlayer(target.playerNumber);
            if (targetPlayer == null || !targetPlayer.IsAlive)
            {
                return;
            }

            foreach (var state in active)
            {
                if (state.slime != null && state.slime.playerNumber == source.playerNumber)
                {
                    return;
                }
            }

            // AddComponent runs the new state's Awake at once, registering and listing it before
            // its fields are filled.
            GameObject holder = new GameObject("Bopl Shift temporary disguise");
            ChameleonState disguise = holder.AddComponent<ChameleonState>();
            disguise.slime = source;
            disguise.castSlot = slot;
            disguise.TargetId = target.playerNumber;
            disguise.player = PlayerHandler.Get().GetPlayer(source.playerNumber);
            disguise.originalColor = disguise.player.Color;
            disguise.originalSpriteMaterial = source.GetPlayerSprite().sharedMaterial;
            int count = source.abilities.Count;
            disguise.originals = source.abilities.ToArray();
            disguise.copies = new AbilityMonoBehaviour[count];
            disguise.icons = new Sprite[count];
            disguise.timers = new Fix[count];
            // First pass snapshots every original icon and timer and creates an inactive copy of
            // each target skill at the origin, before any slot of the source is replaced.
            for (int i = 0; i < count; i++)
            {
                disguise.icons[i] = source.AbilityReadyIndicators[i].GetPrimarySprite();
                disguise.timers[i] = AbilityTheft.Timer(source, i);
                NamedSprite skill = AbilityTheft.FindSkill(target, i);
                // A target slot with no associated object falls back to the empty prefab; the
                // second pass pairs it with the empty icon.
                GameObject prefab = skill.associatedGameObject == null
                    ? AbilityTheft.EmptyPrefab
                    : skill.associatedGameObject;
                GameObject copy = FixTransform.InstantiateFixed(prefab, Vec2.zero);
                copy.SetActive(false);
                disguise.copies[i] = copy.GetComponent<AbilityMonoBehaviour>();
            }

            for (int j = 0; j < count; j++)
            {
                NamedSprite skill = AbilityTheft.FindSkill(target, j);
                // Second pass installs each copy with the target's icon and a timer of 100000.
                AbilityTheft.Replace(source, j, disguise.copies[j],
                    skill.associatedGameObject == null ? AbilityTheft.EmptyIcon : skill.sprite,
                    (Fix)100000L);
            }

            // The color and material captured above are what Restore puts back.
            disguise.player.Color = PlayerHandler.Get().GetPlayer(target.playerNumber).Color;
            source.GetPlayerSprite().material = target.GetPlayerMaterial();
        }

        public override void UpdateSim(Fix delta)
        {
            if (finished)
            {
                return;
            }

            // Ends the disguise at once; Restore itself skips the return effects when the slime or
            // player is gone.
            if (slime == null || slime.IsDestroyed || player == null || !player.IsAlive)
            {
                Restore(true);
                return;
            }

            // Advances by the delta as scaled for this player through GameTime.
            elapsed += GameTime.FixedDeltaTime(player.Id, delta);
            if (elapsed >= (Fix)7L)
            {
                Restore(true);
            }
        }

        private void Restore(bool leaveAbility)
        {
            if (finished)
            {
                return;
            }

            // Set first so that OnDestroy, triggered by the Destroy below, and any repeated call
            // return early.
            finished = true;
            // Keeps the disguise color before resetting it, for the spiral effect shown from it to
            // the original color.
            Material previousColor = player == null ? originalColor : player.Color;
            if (player != null)
            {
                player.Color = originalColor;
            }

            if (slime != null && !slime.IsDestroyed && originals != null)
            {
                if (leaveAbility && player != null && player.IsAlive)
                {
                    ExpansionActors.ReturnToBody(slime.gameObject);
                }

                // Bounded by both lengths in case the slime's ability list changed size. The cast
                // slot's cooldown restarts at zero, and the others resume at the captured timer
                // plus elapsed: a timer of 2 and elapsed 3 give 5.
                for (int i = 0; i < originals.Length && i < slime.abilities.Count; i++)
                {
                    // Whatever occupies the slot now, normally the copy, is read before Replace
                    // and destroyed afterwards unless it is the original.
                    AbilityMonoBehaviour copy = slime.abilities[i];
                    if (originals[i] != null && !originals[i].IsDestroyed)
                    {
                        AbilityTheft.Replace(slime, i, originals[i], icons[i],
                            i == castSlot ? Fix.Zero : timers[i] + elapsed);
                    }

                    if (copy != null && copy != originals[i] && !copy.IsDestroyed)
                    {
                        Updater.DestroyFix(copy.gameObject);
                    }
                }

                slime.GetPlayerSprite().sharedMaterial = originalSpriteMaterial;
                if (leaveAbility && player != null && player.IsAlive)
                {
                    ChameleonSpiral.Show(slime.transform, player, previousColor,
                        originalColor, true);
                    AbilityAudio.Play("chameleon-twist", 0.45f, 0.78f);
                }
            }

            // Destroys any copies still alive, covering those no longer in a slot and the case
            // where the slime is gone.
            if (copies != null)
            {
                foreach (AbilityMonoBehaviour copy in copies)
                {
                    if (copy != null && !copy.IsDestroyed)
                    {
                        Updater.DestroyFix(copy.gameObject);
                    }
                }
            }

            // Deactivating stops the holder before Unity's deferred Destroy; removing the entry
            // lets this player be disguised again.
            gameObject.SetActive(false);
            UnityEngine.Object.Destroy(gameObject);
            active.Remove(this);
        }

        private void OnDestroy()
        {
            // Destruction by anything other than Restore still puts the slime back, without the
            // return effects.
            if (!finished)
            {
                Restore(false);
            }

            active.Remove(this);
        }

        internal static void ResetForLevel()
        {
            // Iterates a snapshot because Restore removes each entry from the list.
            ChameleonState[] copy = active.ToArray();
            foreach (ChameleonState state in copy)
            {
                if (state != null)
                {
                    state.Restore(false);
                }
            }

            active.Clear();
        }
    }
}
