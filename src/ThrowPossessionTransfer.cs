/*
 * Carries a possession claim from torn-up ground to the stone thrown from it. Entering the throw
 * ability records the possessed ground, its owner and the ground's natural colour. Attaching the
 * boulder consumes that record once and asks the owner to transfer the claim. Leaving the ability
 * or calling Clear discards the record.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using HarmonyLib;
using UnityEngine;
namespace BoplArsenal;

static class ThrowPossessionTransfer
{
    sealed class Source
    {
        public StickyRoundedRectangle Terrain;
        public PossessionAbility Owner;
        public Color NaturalColor;
    }

    /// <summary>
    /// At most one record per ability. The removal before each add keeps Add from meeting a
    /// duplicate key.
    /// </summary>
    static readonly Dictionary<MachoThrow2, Source> sources = new();

    [HarmonyPatch(typeof(MachoThrow2), "OnEnterAbility")]
    static class CaptureSource
    {
        static void Prefix(MachoThrow2 __instance)
        {
            _ = sources.Remove(__instance);
            // Only the ground the player is attached to when the ability starts counts, and the
            // colour is captured at that moment.
            var ground = __instance.GetComponent<Ability>().GetPlayerInfo().currentlyAttachedGround;
            if (ground != null && PossessionAbility.Owners.TryGetValue(ground, out var owner))
            {
                sources.Add(__instance, new Source
                {
                    Terrain = ground,
                    Owner = owner,
                    NaturalColor = owner.NaturalTerrainColor
                });
            }
        }
    }

    [HarmonyPatch(typeof(MachoThrow2), "attachPickupedAttachableToBoulder")]
    static class TransferCreatedStone
    {
        static void Postfix(MachoThrow2 __instance, StickyRoundedRectangle boulderSrr)
        {
            if (!sources.TryGetValue(__instance, out var source))
            {
                return;
            }
            // Consumed even if the transfer fails, so a record is used at most once.
            _ = sources.Remove(__instance);
            bool transferred = source.Owner != null &&
                               source.Owner.TryTransferToStone(source.Terrain, boulderSrr,
                                                               source.NaturalColor);
            // A stone that already has a possessor is left alone, so its colouring stays.
            if (!transferred && boulderSrr != null &&
                !PossessionAbility.Owners.ContainsKey(boulderSrr))
            {
                // A merely seized stone is visibly returned to that stone's own material.
                boulderSrr.GetSpriteRenderer().color = source.NaturalColor;
            }
        }
    }

    [HarmonyPatch(typeof(MachoThrow2), "ExitAbility")]
    static class CancelPendingTransfer
    {
        /// <summary>
        /// Runs after the ability's own exit and drops any record that an attach did not consume.
        /// </summary>
        static void Postfix(MachoThrow2 __instance) => _ = sources.Remove(__instance);
    }

    internal static void Clear()
    {
        sources.Clear();
    }
}
