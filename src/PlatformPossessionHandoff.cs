/*
 * Makes the live PlatformTransform stuck to a given rectangle leave it early by writing its
 * private state through reflection. It then plays that object's exit animation and calls its
 * private ejection method once the animation finishes.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BoplArsenal;

internal static class PlatformPossessionHandoff
{
    /// <summary>
    /// Private PlatformTransform members, looked up by name once for all calls.
    /// </summary>
    private static readonly FieldInfo terrain = AccessTools.Field(typeof(PlatformTransform), "StickyRect");
    private static readonly FieldInfo state = AccessTools.Field(typeof(PlatformTransform), "state");
    private static readonly FieldInfo time = AccessTools.Field(typeof(PlatformTransform), "timePassed");
    private static readonly FieldInfo exitTime = AccessTools.Field(typeof(PlatformTransform), "exitTime");
    private static readonly FieldInfo cursor = AccessTools.Field(typeof(PlatformTransform), "cursorRenderer");
    private static readonly MethodInfo eject = AccessTools.Method(typeof(PlatformTransform), "beginEjection");

    internal static void EjectCreator(StickyRoundedRectangle target)
    {
        foreach (var u in Updater.updatables)
        {
            if (u is not PlatformTransform creator || creator == null || creator.IsDestroyed) continue;
            if (!creator.gameObject.activeInHierarchy) continue;
            if ((StickyRoundedRectangle)terrain.GetValue(creator) != target) continue;
            // Skipping ones already leaving keeps their exit from restarting.
            if ((PlatformTransform.State)state.GetValue(creator) == PlatformTransform.State.Leaving) continue;

            state.SetValue(creator, PlatformTransform.State.Leaving);
            // Marks the exit as beginning at the current elapsed time.
            exitTime.SetValue(creator, time.GetValue(creator));
            if (cursor.GetValue(creator) is SpriteRenderer sr && sr != null) sr.enabled = false;

            creator.GetComponent<SpriteAnimator>().beginAnimThenDoAction(creator.animData.GetAnimation("ToExit"), () =>
            {
                // The callback runs after the animation, so the object may have been destroyed or
                // deactivated by then.
                if (creator == null || creator.IsDestroyed || !creator.gameObject.activeInHierarchy) return;
                eject.Invoke(creator, null);
            });
            AudioManager.Get().Play("transform3");
            // Only the first match is ejected per call.
            break;
        }
    }
}
