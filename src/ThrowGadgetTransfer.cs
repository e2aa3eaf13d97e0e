using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BoplArsenal;

static class ThrowGadgetTransfer
{
    sealed class Carried
    {
        internal PlacedGadget Gadget;
        internal Vec2 Normal, Direction;
        internal GameObject Preview;
    }

    /// <summary>
    /// Keyed by ability instance. An entry exists only between a pickup that found gadgets and the
    /// attach or cancel that ends it.
    /// </summary>
    static readonly Dictionary<MachoThrow2, List<Carried>> pending = new();

    static void Cancel(MachoThrow2 ability, bool restore)
    {
        if (!pending.TryGetValue(ability, out var items))
        {
            return;
        }
        // The entry is removed before cleanup, so a second call for the same ability does nothing.
        _ = pending.Remove(ability);
        foreach (var carried in items)
        {
            if (carried.Preview != null)
            {
                carried.Preview.SetActive(false);
                Object.Destroy(carried.Preview);
            }
            if (restore && carried.Gadget != null && !carried.Gadget.IsDestroyed)
            {
                // Restoring returns an unthrown gadget to play after an aborted throw. After a
                // successful attach, restore is false, so the gadgets stay on the stone.
                carried.Gadget.ResumeAfterThrow();
            }
        }
    }

    internal static void Clear()
    {
        // The keys are copied because Cancel removes entries, and changing a dictionary while
        // enumerating it throws.
        foreach (var ability in new List<MachoThrow2>(pending.Keys))
        {
            Cancel(ability, false);
        }
    }

    [HarmonyPatch(typeof(MachoThrow2), "OnEnterAbility")]
    static class Begin
    {
        static void Prefix(MachoThrow2 __instance) => Cancel(__instance, true);
    }

    [HarmonyPatch(typeof(MachoThrow2), "pickUpNearbyAttachables")]
    static class PickUp
    {
        static void Postfix(MachoThrow2 __instance, StickyRoundedRectangle srr,
                            SpriteRenderer ___boulderDummy)
        {
            // Any leftover from an earlier pickup is restored before picking up again.
            Cancel(__instance, true);
            var items = PlacedGadget.PickUpForThrow(
                srr,
                __instance.GetComponent<PlayerPhysics>().LocalPlatformPos,
                __instance.maxDistToPickupAttachable);
            if (items.Count == 0)
            {
                return;
            }
            var carried = new List<Carried>();
            // The list is registered before it is filled. The dictionary holds this same list, so
            // later additions show up there.
            pending.Add(__instance, carried);
            foreach (var held in items)
            {
                var state = new Carried { Gadget = held, Normal = held.Normal, Direction = held.Direction };
                carried.Add(state);
                state.Preview = new GameObject("Carried " + held.Kind);
                var preview = state.Preview.transform;
                preview.SetParent(___boulderDummy.transform, false);
                // Floored at 0.01 so a zero or tiny scale cannot blow up the division below.
                float abilityScale = Mathf.Max(0.01f, Mathf.Abs(__instance.transform.localScale.y));
                preview.localPosition = new Vector3((carried.Count - 1) * 0.3f, 2.5f, -0.01f);
                preview.localScale = Vector3.one * ((float)held.ThrowScale / abilityScale);
                var image = state.Preview.AddComponent<SpriteRenderer>();
                image.sprite = held.ThrowImage.sprite;
                image.sharedMaterial = held.ThrowImage.sharedMaterial;
                image.color = held.ThrowImage.color;
                image.sortingLayerID = held.ThrowImage.sortingLayerID;
                image.sortingOrder = held.ThrowImage.sortingOrder;
                if (held.Kind == ExpansionKind.Fan)
                {
                    FanVisual.Attach(preview, image, held.GetComponent<FanVisual>().BladeColor)
                        .Render(state.Direction, state.Normal, 0f, true);
                }
            }
        }
    }

    [HarmonyPatch(typeof(MachoThrow2), "attachPickupedAttachableToBoulder")]
    static class Attach
    {
        static void Postfix(MachoThrow2 __instance, StickyRoundedRectangle boulderSrr)
        {
            // With no boulder the entry stays, so a later Cancel from exit or re-entry restores
            // the gadgets.
            if (boulderSrr == null ||
                !pending.TryGetValue(__instance, out var carried))
            {
                return;
            }
            foreach (var held in carried)
            {
                if (held.Gadget != null && !held.Gadget.IsDestroyed)
                {
                    held.Gadget.AttachToThrownStone(boulderSrr, held.Normal, held.Direction);
                }
            }
            Cancel(__instance, false);
        }
    }

    [HarmonyPatch(typeof(Ability), "ExitAbility")]
    static class Exit
    {
        static void Prefix(Ability __instance)
        {
            // The patch is on the base Ability class, so it runs for every ability and acts only
            // when the object also has a throw ability.
            var ability = __instance.GetComponent<MachoThrow2>();
            if (ability != null)
            {
                Cancel(ability, true);
            }
        }
    }
}
