/*
 * Draws an ice casing over a frozen object and keeps every casing in one shared static list.
 * Attach makes the casing as a child of the target's sprite, or of the target itself, and sizes
 * and sorts it from that sprite or from the collider's radius. LateUpdate then wobbles and fades
 * the casing each frame while the target's LivingStatus still has freeze time left. Remove and
 * Reset destroy casings through Updater.DestroyFix, and OnDestroy also takes a casing off the list
 * when it is destroyed some other way.
 */
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

namespace BoplArsenal
{
    /// <summary>
    /// The ice casing drawn over a frozen object. It lives on a child named "Shift ice casing",
    /// which copies of the object clear away when they wake.
    /// </summary>
    public sealed class FrozenAppearance : MonoBehaviour
    {
        private static readonly List<FrozenAppearance> active = new List<FrozenAppearance>();
        private SpriteRenderer casing;
        private LivingStatus status;
        private SlimeController slime;

        internal static FrozenAppearance Attach(GameObject target, SpriteRenderer original, bool isPlayer)
        {
            // With a sprite, the casing hangs under the sprite's own transform so it follows that
            // sprite's offset and scale; passing false keeps the new child at the parent's local
            // origin.
            GameObject casingObject = new GameObject("Shift ice casing"); casingObject.transform.SetParent(original == null ? target.transform : original.transform, false);
            FrozenAppearance frost = casingObject.AddComponent<FrozenAppearance>();
            frost.status = target.GetComponent<LivingStatus>(); frost.slime = target.GetComponent<SlimeController>();
            SpriteRenderer casing = frost.casing = casingObject.AddComponent<SpriteRenderer>(); casing.sharedMaterial = ExpansionCatalog.SpriteMaterial;
            casing.sprite = ExpansionCatalog.Elements[0];
            casing.sortingLayerID = original == null ? ExpansionCatalog.SortingLayer : original.sortingLayerID;
            // Two above the sprite's order on the same layer, so the casing draws over it.
            casing.sortingOrder = (original == null ? ExpansionCatalog.SortingOrder : original.sortingOrder) + 2;
            IPhysicsCollider collider = target.GetComponent<IPhysicsCollider>();
            // Without a collider the radius falls back to 1.
            float radius = collider == null ? 1 : (float)ExpansionActors.Radius(collider);
            float width = original == null || original.sprite == null ? radius * 2 : Mathf.Max(original.sprite.bounds.size.x, original.sprite.bounds.size.y);
            // For players the casing spans 1.2 sprite widths against 65% of the ice sprite's
            // width, with 0.7 as the lowest scale. For example, a sprite 1 wide over an ice sprite
            // 2 wide gives 1.2 / 1.3 ≈ 0.92.
            if (isPlayer) casingObject.transform.localScale = Vector3.one * Mathf.Max(.7f, width*1.2f/(casing.sprite.bounds.size.x*.65f));
            else { Vector3 parentScale = casingObject.transform.parent.lossyScale;
                // Dividing by the parent's larger world scale makes the casing about 2.3 radii
                // across in the world, whatever the target's scale. The 0.001 floor keeps a zero
                // scale from dividing by zero.
                float parent = Mathf.Max(.001f, Mathf.Max(Mathf.Abs(parentScale.x), Mathf.Abs(parentScale.y)));
                casingObject.transform.localScale = Vector3.one * (radius*2.3f/(parent*casing.sprite.bounds.size.x*.65f)); }
            // The sprite's pivot need not be its centre, so the casing moves to the centre of the
            // sprite's bounds.
            if (original != null && original.sprite != null) casingObject.transform.localPosition = original.sprite.bounds.center;
            active.Add(frost);
            return frost;
        }

        internal void Remove()
        {
            active.Remove(this);
            // The Unity null check skips the destroy for a component that is already gone, but the
            // list entry is still removed first.
            if (this != null) Updater.DestroyFix(gameObject);
        }

        internal static void Reset()
        {
            // Loops over a copy, because OnDestroy removes entries from active while casings are
            // being destroyed.
            foreach (FrozenAppearance frost in active.ToArray()) if (frost != null) Updater.DestroyFix(frost.gameObject);
            active.Clear();
        }

        private void LateUpdate()
        {
            if (status == null || status.FreezeRemaining <= Fix.Zero) return;
            // The tilt swings by at most 1.3 degrees, driven by the freeze time left.
            casing.transform.localRotation = Quaternion.Euler(0,0,Mathf.Sin((float)status.FreezeRemaining*35f)*1.3f);
            if (slime != null) Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(PlayerHandler.Get().GetPlayer(slime.playerNumber), casing);
            // A player's casing takes 40% of the invisibility alpha just set on it, so it fades
            // along with the player. Any other object gets a fixed 0.4.
            Color c = casing.color; c.a = slime == null ? .4f : c.a * .4f; casing.color = c;
        }

        private void OnDestroy() { active.Remove(this); }
    }
}
