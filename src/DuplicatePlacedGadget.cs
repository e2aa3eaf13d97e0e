/*
 * Objects carrying a PlacedGadget run their own duplication and skip the duplicator's original
 * method; all other objects fall through to it unchanged.
 */
using HarmonyLib;
using UnityEngine;

namespace BoplArsenal;

[HarmonyPatch(typeof(ShootDuplicator), nameof(ShootDuplicator.ApplyDuplicationEffect))]
internal static class DuplicatePlacedGadget
{
    private static bool Prefix(GameObject obj, bool forceSingleClone)
    {
        var placed = obj.GetComponent<PlacedGadget>();
        if (placed == null) return true;

        placed.Duplicate(forceSingleClone);
        return false;
    }
}
