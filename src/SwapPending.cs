/*
 * Delays a swap between a firing player and a target by half a second of player-scaled simulation
 * time, and meanwhile draws a tinted, pulsing copy of the target's sprite. Begin builds a
 * dedicated GameObject that carries this component, and the component registers itself with
 * Updater in Awake. UpdateSim advances the timer and then either performs the swap or abandons it,
 * while LateUpdate redraws the copy each frame. All live instances sit in a static list so Reset
 * can tear them down together. The first native tunnel found supplies animation curves to every
 * later instance.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace BoplArsenal;

sealed class SwapPending : MonoUpdatable
{
    /// <summary>
    /// Every live instance. Entries leave through either destroy callback, and Reset empties the
    /// list.
    /// </summary>
    static readonly List<SwapPending> active = new();
    SlimeController firer, playerTarget;
    GameObject target;
    BoplFixedMath.Fix age;
    SpriteRenderer echo;
    Material material;
    Transform sampled;
    /// <summary>
    /// Cached across instances and searched for only while null. When no tunnel has both curves,
    /// LateUpdate falls back to a sine pulse and a fixed opacity.
    /// </summary>
    static QuantumTunnel native;

    internal static void Begin(SlimeController source, GameObject victim)
    {
        if (source == null || source.IsDestroyed || victim == null)
        {
            return;
        }
        var gameObject = new GameObject("Shift swap anticipation");
        // AddComponent runs Awake at once on this active object, so registration happens before
        // the fields below are set.
        var pending = gameObject.AddComponent<SwapPending>();
        pending.firer = source;
        pending.target = victim;
        // Null when the victim is not a player, in which case Victim uses the stored object
        // directly.
        pending.playerTarget = ExpansionActors.Slime(victim);
        pending.echo = gameObject.AddComponent<SpriteRenderer>();
        active.Add(pending);
        if (native == null)
        {
            // Borrow a native tunnel's scale and opacity curves for the echo.
            foreach (var tunnel in Resources.FindObjectsOfTypeAll<QuantumTunnel>())
            {
                if (tunnel.ScaleAnim != null && tunnel.OpacityAnim != null)
                {
                    native = tunnel;
                    break;
                }
            }
        }
        AudioManager.Get().Play("teleport");
    }

    void Awake()
    {
        // A large base plus the running count of added updatables gives each instance its own
        // ordering number.
        HierarchyNumber = 610000000 + Updater.AddedUpdatables;
        Updater.RegisterUpdatable(this);
    }

    public override void Init() { }

    GameObject Victim()
    {
        if (playerTarget == null)
        {
            return target;
        }
        // The player's body is looked up on every call, so the swap hits whatever body the player
        // has at that moment.
        var body = ExpansionActors.CurrentBody(playerTarget);
        return body != null ? body.gameObject : null;
    }

    public override void UpdateSim(BoplFixedMath.Fix delta)
    {
        var victim = Victim();
        // The swap is dropped, not delayed, when either side disappears or the victim is
        // deactivated.
        if (firer == null || firer.IsDestroyed || victim == null || !victim.activeInHierarchy)
        {
            Updater.DestroyFix(gameObject);
            return;
        }
        // Age only grows here, so a time scale of 0.5 doubles the sim time before the swap.
        // LateUpdate reads the same age for its animation.
        age += delta * GameTime.PlayerTimeScale;
        // Reaching 0.5 swaps exactly once, because the object is destroyed in the same step.
        if (age >= (BoplFixedMath.Fix)0.5m)
        {
            ExpansionActors.Swap(firer, victim);
            Updater.DestroyFix(gameObject);
        }
    }

    void LateUpdate()
    {
        var victim = Victim();
        if (victim == null || echo == null)
        {
            return;
        }
        SpriteRenderer source = null;
        // Use the first visible sprite as the echo's source.
        foreach (var renderer in victim.GetComponentsInChildren<SpriteRenderer>())
        {
            if (renderer.enabled && renderer.sprite != null && renderer != echo)
            {
                source = renderer;
                break;
            }
        }
        if (source == null)
        {
            echo.enabled = false;
            return;
        }
        echo.enabled = true;
        // A new material is cloned only when the sampled transform changes. The previous clone is
        // destroyed so clones don't pile up.
        if (sampled != source.transform)
        {
            if (material != null)
            {
                Destroy(material);
            }
            material = new Material(source.sharedMaterial);
            echo.sharedMaterial = material;
            sampled = source.transform;
        }
        echo.sprite = source.sprite;
        echo.flipX = source.flipX;
        echo.flipY = source.flipY;
        echo.sortingLayerID = source.sortingLayerID;
        // Three above the source, so the copy draws over it.
        echo.sortingOrder = source.sortingOrder + 3;
        float t = (float)age;
        float pulse = native == null
            ? 1f + Mathf.Sin(t * 20f) * 0.08f
            : native.ScaleAnim.Evaluate(t);
        // The copy is always at least 3% larger. Without a curve the pulse moves within 1 ± 0.08,
        // giving 1.03 to 1.11. A curve's deviation is capped at 0.2, giving at most 1.23.
        float scale = 1.03f + Mathf.Clamp(Mathf.Abs(pulse - 1f), 0f, 0.2f);
        transform.position = source.transform.position;
        transform.rotation = source.transform.rotation;
        transform.localScale = source.transform.lossyScale * scale;
        float alpha = native == null
            ? 0.4f
            : Mathf.Clamp(native.OpacityAnim.Evaluate(t), 0.15f, 0.55f);
        // A cyan tint whose opacity is the chosen alpha times the source's own alpha.
        echo.color = new Color(0.35f, 1f, 1f, alpha * source.color.a);
    }

    void OnDestroy()
    {
        // Both destroy callbacks remove the entry. List.Remove on a missing item just returns
        // false.
        _ = active.Remove(this);
        if (material != null)
        {
            Destroy(material);
        }
    }

    public override void OnDestroyUpdatable()
    {
        _ = active.Remove(this);
    }

    internal static void Reset()
    {
        foreach (var pending in active.ToArray())
        {
            if (pending != null)
            {
                // Deactivating first stops updates and rendering at once, since Destroy only takes
                // effect at the end of the frame. Walking a copy keeps the loop independent of
                // removals.
                pending.gameObject.SetActive(false);
                Destroy(pending.gameObject);
            }
        }
        active.Clear();
    }
}
