/*
 * Two groups of Harmony patches on MachoThrow2, each keeping a dictionary keyed by the throw
 * instance. ThrowGadgetTransfer takes placed gadgets along when a throw picks up nearby
 * attachables and shows previews on the boulder dummy. When the stone is attached it moves the
 * gadgets onto it, and any other exit gives them back. ThrowPossessionTransfer notes at throw
 * start whether the player stands on possessed terrain. When the stone is created it either moves
 * the possession onto it or paints it in the terrain's natural colour.
 */
using System.Collections.Generic;

using HarmonyLib;

using UnityEngine;



namespace BoplArsenal;



/// <summary>

/// Moves grounded fan/spring gadgets picked up by a throw onto the thrown stone,

/// showing previews on the carried boulder and restoring them if the throw is cancelled.

/// </summary>

internal static class ThrowGadgetTransfer

{

    /// <summary>
    /// Normal and Direction are copied at pickup. They are reused for the fan preview and for the
    /// final attach to the stone.
    /// </summary>
    private sealed class Carried

    {

        internal PlacedGadget Gadget;

        internal Vec2 Normal;

        internal Vec2 Direction;

        internal GameObject Preview;

    }



    /// <summary>
    /// Holds one entry per throw, and only when that throw picked up at least one gadget.
    /// </summary>
    private static readonly Dictionary<MachoThrow2, List<Carried>> pending =

        new Dictionary<MachoThrow2, List<Carried>>();



    [HarmonyPatch(typeof(MachoThrow2), "OnEnterAbility")]

    private static class Begin

    {

        private static void Prefix(MachoThrow2 __instance)

        {

            // Starting a throw gives back any gadgets left over from this instance's earlier
            // throw.
            Cancel(__instance, true);

        }

    }



    [HarmonyPatch(typeof(MachoThrow2), "pickUpNearbyAttachables")]

    private static class PickUp

    {

        private static void Postfix(MachoThrow2 __instance, StickyRoundedRectangle srr,

            SpriteRenderer ___boulderDummy)

        {

            // Cancelling first removes any earlier entry, so the Add below cannot hit a duplicate
            // key.
            Cancel(__instance, true);

            List<PlacedGadget> grounded = PlacedGadget.PickUpForThrow(

                srr,

                __instance.GetComponent<PlayerPhysics>().LocalPlatformPos,

                __instance.maxDistToPickupAttachable);

            if (grounded.Count == 0)

            {

                return;

            }



            List<Carried> set = new List<Carried>();

            pending.Add(__instance, set);

            foreach (PlacedGadget gadget in grounded)

            {

                Carried carried = new Carried

                {

                    Gadget = gadget,

                    Normal = gadget.Normal,

                    Direction = gadget.Direction

                };

                set.Add(carried);

                carried.Preview = new GameObject("Carried " + gadget.Kind);

                Transform handle = carried.Preview.transform;

                handle.SetParent(___boulderDummy.transform, false);

                // Divide out the ability's own scale, so every preview renders

                // at its placed size.

                float abilityScale = Mathf.Max(0.01f, Mathf.Abs(

                    __instance.transform.localScale.y));

                // Previews sit in a row 0.3 apart, 2.5 above the dummy; the third one sits at x =
                // 0.6.
                handle.localPosition = new Vector3((set.Count - 1) * 0.3f, 2.5f, -0.01f);

                // For example, a ThrowScale of 0.5 on an ability scaled 2 gives a local scale of
                // 0.25.
                handle.localScale = Vector3.one * ((float)gadget.ThrowScale / abilityScale);

                SpriteRenderer renderer = carried.Preview.AddComponent<SpriteRenderer>();

                renderer.sprite = gadget.ThrowImage.sprite;

                // Copy the placed gadget's material, colour and sorting.

                renderer.sharedMaterial = gadget.ThrowImage.sharedMaterial;

                renderer.color = gadget.ThrowImage.color;

                renderer.sortingLayerID = gadget.ThrowImage.sortingLayerID;

                renderer.sortingOrder = gadget.ThrowImage.sortingOrder;

                if (gadget.Kind == ExpansionKind.Fan)

                {

                    // A fan preview also gets its blade visual, drawn with the captured direction
                    // and normal.
                    FanVisual.Attach(handle, renderer, gadget.GetComponent<FanVisual>().BladeColor)

                        .Render(carried.Direction, carried.Normal, 0f, true);

                }

            }

        }

    }



    [HarmonyPatch(typeof(MachoThrow2), "attachPickupedAttachableToBoulder")]

    private static class Attach

    {

        private static void Postfix(MachoThrow2 __instance, StickyRoundedRectangle boulderSrr)

        {

            if (boulderSrr == null || !pending.TryGetValue(__instance, out List<Carried> set))

            {

                return;

            }

            foreach (Carried carried in set)

            {

                if (carried.Gadget != null && !carried.Gadget.IsDestroyed)

                {

                    carried.Gadget.AttachToThrownStone(boulderSrr,

                        carried.Normal, carried.Direction);

                }

            }

            // No restore here, because the gadgets now belong to the stone; only the previews are
            // removed.
            Cancel(__instance, false);

        }

    }



    /// <summary>
    /// Patches the base Ability, so any ability exiting on an object that has MachoThrow2 gives
    /// back its gadgets. After a successful attach the entry is already gone and this does nothing.
    /// </summary>
    [HarmonyPatch(typeof(Ability), "ExitAbility")]

    private static class Exit

    {

        private static void Prefix(Ability __instance)

        {

            MachoThrow2 throwAbility = __instance.GetComponent<MachoThrow2>();

            if (throwAbility != null)

            {

                Cancel(throwAbility, true);

            }

        }

    }



    /// <summary>
    /// The entry is removed before the loop, so each set is handled once.
    /// </summary>
    private static void Cancel(MachoThrow2 ability, bool restore)

    {

        if (!pending.TryGetValue(ability, out List<Carried> set))

        {

            return;

        }

        pending.Remove(ability);

        foreach (Carried carried in set)

        {

            if (carried.Preview != null)

            {

                // Hiding the preview first keeps it off screen until Unity's deferred Destroy
                // takes effect.
                carried.Preview.SetActive(false);

                Object.Destroy(carried.Preview);

            }

            if (restore && carried.Gadget != null && !carried.Gadget.IsDestroyed)

            {

                carried.Gadget.ResumeAfterThrow();

            }

        }

    }



    internal static void Clear()

    {

        // The keys are copied because Cancel removes entries while the loop runs.
        foreach (MachoThrow2 ability in new List<MachoThrow2>(pending.Keys))

        {

            Cancel(ability, false);

        }

    }

}



/// <summary>

/// When a throw starts from possessed terrain, the active possession continues on

/// the newly created stone; otherwise the stone gets the terrain's natural colour.

/// </summary>

static class ThrowPossessionTransfer

{

    private sealed class Source

    {

        public StickyRoundedRectangle Terrain;

        public PossessionAbility Owner;

        public Color NaturalColor;

    }



    /// <summary>
    /// Holds an entry only for a throw that started on terrain owned by a possession.
    /// </summary>
    private static readonly Dictionary<MachoThrow2, Source> sources =

        new Dictionary<MachoThrow2, Source>();



    internal static void Clear()

    {

        sources.Clear();

    }



    [HarmonyPatch(typeof(MachoThrow2), "OnEnterAbility")]

    private static class CaptureSource

    {

        private static void Prefix(MachoThrow2 __instance)

        {

            // Drops any capture left over from this instance's earlier throw.
            sources.Remove(__instance);

            StickyRoundedRectangle source = __instance

                .GetComponent<Ability>()

                .GetPlayerInfo()

                .currentlyAttachedGround;

            PossessionAbility owner;

            if (source != null && PossessionAbility.Owners.TryGetValue(source, out owner))

            {

                sources.Add(__instance, new Source

                {

                    Terrain = source,

                    Owner = owner,

                    NaturalColor = owner.NaturalTerrainColor

                });

            }

        }

    }



    [HarmonyPatch(typeof(MachoThrow2), "attachPickupedAttachableToBoulder")]

    private static class TransferCreatedStone

    {

        private static void Postfix(MachoThrow2 __instance, StickyRoundedRectangle boulderSrr)

        {

            Source captured;

            if (!sources.TryGetValue(__instance, out captured))

            {

                return;

            }

            // Each capture is used once.
            sources.Remove(__instance);



            // The transfer is refused unless the owner is still entering or holding on that same
            // terrain.
            bool transferred = captured.Owner != null &&

                captured.Owner.TryTransferToStone(

                    captured.Terrain, boulderSrr, captured.NaturalColor);

            if (!transferred && boulderSrr != null &&

                !PossessionAbility.Owners.ContainsKey(boulderSrr))

            {

                // Without a transfer the stone gets the terrain's natural colour, unless some
                // possession already owns it.
                boulderSrr.GetSpriteRenderer().color = captured.NaturalColor;

            }

        }

    }



    [HarmonyPatch(typeof(MachoThrow2), "ExitAbility")]

    private static class CancelPendingTransfer

    {

        private static void Postfix(MachoThrow2 __instance)

        {

            // A throw that ends without creating a stone discards its capture.
            sources.Remove(__instance);

        }

    }

}
