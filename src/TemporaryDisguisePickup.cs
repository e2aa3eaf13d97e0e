/*
 * Harmony prefix that replaces the ability prefab passed to SlimeController.AddAbility with null
 * while the slime is disguised.
 */
using BoplFixedMath;
using HarmonyLib;

namespace BoplArsenal
{
    [HarmonyPatch(typeof(SlimeController), "AddAbility")]
    internal static class TemporaryDisguisePickup
    {
        private static void Prefix(SlimeController __instance,
            ref UnityEngine.GameObject abilityPrefab)
        {
            if (ChameleonState.IsDisguised(__instance))
            {
                abilityPrefab = null;
            }
        }
    }
}
