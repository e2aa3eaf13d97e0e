/*
 * Moves abilities between players' slots by writing private SlimeController fields through
 * reflection. FindSkill identifies the ability in a target slot by matching its indicator sprite
 * against the AbilityIcons list. Steal gives the hand's owner a new instance of that ability and
 * leaves an EmptyAbility in the target's slot. FillEmptySlot puts a pickup into the first such
 * empty slot. Replace performs the swap for both, keeping the controller's slot, timer and the
 * player's ability list in step.
 */
using System.Linq;
using System.Reflection;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplArsenal
{
    internal static class AbilityTheft
    {
        private static readonly FieldInfo Timers = AccessTools.Field(typeof(SlimeController), "abilityCooldownTimers");
        private static readonly FieldInfo PickupIndex = AccessTools.Field(typeof(SlimeController), "nextAbiltityToChangeOnPickup");
        internal static GameObject EmptyPrefab;
        internal static Sprite EmptyIcon;

        internal static NamedSprite FindSkill(SlimeController target, int slot)
        {
            // A default result, with a null associatedGameObject, means there is nothing to take;
            // callers test that field.
            if (target == null || target.IsDestroyed || slot < 0 || slot >= target.abilities.Count ||
                target.abilities[slot] == null || target.abilities[slot].IsDestroyed || target.abilities[slot] is EmptyAbility)
                return default(NamedSprite);
            var player = PlayerHandler.Get().GetPlayer(target.playerNumber);
            if (player == null || !player.IsAlive || slot >= player.AbilityIcons.Count) return default(NamedSprite);
            var currentIcon = target.AbilityReadyIndicators[slot].GetPrimarySprite();
            var icons = Resources.FindObjectsOfTypeAll<NamedSpriteList>().First(x => x.name == "AbilityIcons");
            // NullAbility and Random entries are skipped even if their sprite matches.
            return icons.sprites.FirstOrDefault(x => x.sprite == currentIcon && x.associatedGameObject != null && x.name != "NullAbility" && x.name != "Random");
        }

        internal static bool Steal(HandAbility hand, SlimeController target, int slot)
        {
            var skill = FindSkill(target, slot);
            var handOwner = hand.Owner;
            if (skill.associatedGameObject == null || handOwner == null || handOwner.IsDestroyed ||
                handOwner.abilities[slot] != hand.GetComponent<Ability>()) return false;
            var targetAbility = target.abilities[slot];
            // The timer and cooldown are read before Replace overwrites the timer and the old
            // ability is destroyed, because HandReach.StolenCooldown derives the thief's timer
            // from them.
            var original = ((Fix[])Timers.GetValue(target))[slot];
            var originalCooldown = targetAbility.GetCooldown();
            var stolenGo = FixTransform.InstantiateFixed(skill.associatedGameObject, Vec2.zero);
            stolenGo.SetActive(false);
            var emptyGo = FixTransform.InstantiateFixed(EmptyPrefab, Vec2.zero);
            emptyGo.SetActive(false);
            var stolenAbility = stolenGo.GetComponent<AbilityMonoBehaviour>();
            // When the target's own object is inactive but this ability's object is active, the
            // ability is exited first, through its IAbilityComponent when it has one.
            if (!target.gameObject.activeSelf && targetAbility.gameObject.activeSelf)
            {
                var component = targetAbility.GetComponent<IAbilityComponent>();
                if (component != null) component.ExitAbility(default(AbilityExitInfo));
                else targetAbility.ExitAbility(default(AbilityExitInfo));
            }
            Replace(target, slot, emptyGo.GetComponent<EmptyAbility>(), EmptyIcon, Fix.One);
            Replace(handOwner, slot, stolenAbility, skill.sprite, HandReach.StolenCooldown(original, originalCooldown, stolenAbility.GetCooldown()));
            // The old ability is destroyed only after both Replace calls, which read its
            // gameObject to update the player's list.
            Updater.DestroyFix(targetAbility.gameObject);
            Plugin.Log.LogInfo("Hand stole slot " + (slot + 1) + " (" + skill.name + ") from player " + target.playerNumber + " to " + handOwner.playerNumber);
            return true;
        }

        internal static bool FillEmptySlot(SlimeController slime, AbilityMonoBehaviour ability, Sprite icon)
        {
            // Only the first live EmptyAbility is filled; false means the slime has no empty slot.
            for (int slot = 0; slot < slime.abilities.Count; slot++)
            {
                var empty = slime.abilities[slot] as EmptyAbility;
                if (empty == null || empty.IsDestroyed) continue;
                Replace(slime, slot, ability, icon, (Fix)100000L);
                Updater.DestroyFix(empty.gameObject);
                Plugin.Log.LogInfo("Pickup filled stolen slot " + (slot + 1) + " for player " + slime.playerNumber);
                return true;
            }
            return false;
        }

        internal static Fix Timer(SlimeController slime, int slot)
        {
            return ((Fix[])Timers.GetValue(slime))[slot];
        }

        internal static void Replace(SlimeController slime, int slot, AbilityMonoBehaviour ability, Sprite icon, Fix timer)
        {
            var player = PlayerHandler.Get().GetPlayer(slime.playerNumber);
            var previous = slime.abilities[slot].gameObject;
            // AddAbility fills the slot named by the pickup-index field. The field is pointed at
            // the target slot and restored in finally even if AddAbility throws.
            int index = (int)PickupIndex.GetValue(slime);
            PickupIndex.SetValue(slime, slot);
            try { slime.AddAbility(ability, icon, null); }
            finally { PickupIndex.SetValue(slime, index); }
            ((Fix[])Timers.GetValue(slime))[slot] = timer;
            // If the replaced object is not in CurrentAbilities, the player's list is left as it
            // was.
            int playerIndex = player.CurrentAbilities.IndexOf(previous);
            if (playerIndex >= 0) player.CurrentAbilities[playerIndex] = ability.gameObject;
        }
    }
}
