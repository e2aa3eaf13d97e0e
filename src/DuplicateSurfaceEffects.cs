/*
 * Carries gravity and cake surface state from a duplicated sticky rectangle to the boulders
 * created while the duplication runs. A Harmony prefix on the duplication method captures the
 * state into a static slot. A Boulder.Awake postfix queues that state on each boulder made inside
 * the call, and a finalizer restores the slot afterwards.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace BoplArsenal
{
    internal static class DuplicateSurfaceEffects
    {
        private sealed class State
        {
            internal GravityStatus.Snapshot Gravity;
            internal List<CakeSurface.CopyPatch> Cake;
        }

        private static State creating;

        [HarmonyPatch(typeof(ShootDuplicator), "ApplyDuplicationEffect")]
        private static class Scope
        {
            private static void Prefix(UnityEngine.GameObject obj, out State __state)
            {
                // Saves the outer value so that nested calls restore it correctly; objects without
                // a sticky rectangle set the slot to null.
                __state = creating;
                creating = obj.GetComponent<StickyRoundedRectangle>() == null ? null : new State {
                    Gravity = GravityStatus.Capture(obj),
                    Cake = CakeSurface.Capture(obj)
                };
            }

            private static System.Exception Finalizer(State __state, System.Exception __exception)
            {
                // Runs even when an exception occurs; returning the exception lets it propagate
                // unchanged.
                creating = __state;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Boulder), "Awake")]
        private static class Created
        {
            private static void Postfix(Boulder __instance)
            {
                if (creating != null)
                {
                    GravityStatus.Queue(__instance.gameObject, creating.Gravity);
                    CakeSurface.Queue(__instance.gameObject, creating.Cake);
                }
            }
        }
    }
}
