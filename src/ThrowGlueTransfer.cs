using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BoplArsenal;

static class ThrowGlueTransfer
{
    sealed class Carried
    {
        internal GlueBlob Blob;
        /// <summary>
        /// The original platform's surface normal at the blob's centre, reused to place the blob on
        /// the stone.
        /// </summary>
        internal Vec2 Normal;
        internal GameObject Preview;
    }

    static readonly Dictionary<MachoThrow2, List<Carried>> pending = new();

    static void Cancel(MachoThrow2 ability, bool restore)
    {
        if (!pending.TryGetValue(ability, out var items))
        {
            return;
        }
        // Removing the entry before cleanup makes repeated calls harmless.
        _ = pending.Remove(ability);
        foreach (var carried in items)
        {
            if (carried.Preview != null)
            {
                Object.Destroy(carried.Preview);
            }
            if (restore && carried.Blob != null && !carried.Blob.IsDestroyed)
            {
                // Restoring only reactivates the blob. Attach has already turned it back on before
                // it calls Cancel with restore false.
                carried.Blob.gameObject.SetActive(true);
            }
        }
    }

    internal static void Clear()
    {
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
    static class Pick
    {
        static void Postfix(MachoThrow2 __instance, StickyRoundedRectangle srr,
                            SpriteRenderer ___boulderDummy)
        {
            Cancel(__instance, true);
            // With an invalid platform nothing is picked up, but any earlier entry has already
            // been restored above.
            if (!GlueRigid.Valid(srr))
            {
                return;
            }
            // Converts the player's local platform position to a world point for the range test
            // against each blob centre.
            var playerPosition = srr.PositionFromLocalPlayerPos(
                __instance.GetComponent<PlayerPhysics>().LocalPlatformPos, BoplFixedMath.Fix.Zero);
            var carried = new List<Carried>();
            foreach (var glue in GlueBlob.Active)
            {
                // A blob is taken only if it is alive, active, stuck to this exact platform and no
                // farther away than the ability's pickup distance.
                if (glue == null || glue.IsDestroyed || !glue.gameObject.activeInHierarchy ||
                    glue.Ground != srr || Vec2.Distance(glue.Center, playerPosition) >
                    __instance.maxDistToPickupAttachable)
                {
                    continue;
                }
                GlueRigid.Release(glue);
                var state = new Carried { Blob = glue, Normal = srr.currentNormal(glue.Center) };
                carried.Add(state);
                state.Preview = new GameObject("Carried glue");
                state.Preview.transform.SetParent(___boulderDummy.transform, false);
                state.Preview.transform.localPosition = new Vector3(0f, 2.5f, 0f);
                state.Preview.transform.localScale = new Vector3(0.4f, 0.18f, 1f);
                var image = state.Preview.AddComponent<SpriteRenderer>();
                var source = glue.GetComponent<SpriteRenderer>();
                image.sprite = source.sprite;
                image.sharedMaterial = source.sharedMaterial;
                image.sortingLayerID = source.sortingLayerID;
                image.sortingOrder = source.sortingOrder;
                // The blob is hidden only after its sprite settings are copied.
                glue.gameObject.SetActive(false);
            }
            if (carried.Count > 0)
            {
                // An ability that picked up nothing gets no entry, so Attach returns early for it.
                pending.Add(__instance, carried);
            }
        }
    }

    [HarmonyPatch(typeof(MachoThrow2), "attachPickupedAttachableToBoulder")]
    static class Attach
    {
        static void Postfix(MachoThrow2 __instance, StickyRoundedRectangle boulderSrr)
        {
            if (!GlueRigid.Valid(boulderSrr) ||
                !pending.TryGetValue(__instance, out var carried))
            {
                return;
            }
            foreach (var state in carried)
            {
                if (state.Blob == null || state.Blob.IsDestroyed)
                {
                    continue;
                }
                state.Blob.gameObject.SetActive(true);
                state.Blob.AttachSurface(boulderSrr,
                    boulderSrr.GetGroundBody().position + state.Normal * (BoplFixedMath.Fix)3);
            }
            // With restore false, Cancel only destroys the previews, since the blobs are already
            // active.
            Cancel(__instance, false);
        }
    }

    [HarmonyPatch(typeof(Ability), "ExitAbility")]
    static class Exit
    {
        static void Prefix(Ability __instance)
        {
            var ability = __instance.GetComponent<MachoThrow2>();
            if (ability != null)
            {
                Cancel(ability, true);
            }
        }
    }
}
