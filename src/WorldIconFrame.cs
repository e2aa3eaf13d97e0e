/*
 * Draws a coloured ring behind a player-following indicator sprite and keeps both faded in step
 * with that player's invisibility. Show stores the indicator and builds the ring child lazily with
 * its own material. LateUpdate finds the player each frame through the FollowTransform leader.
 */
using UnityEngine;

namespace BoplArsenal
{
    public sealed class WorldIconFrame : MonoBehaviour
    {
        /// <summary>
        /// normalAlpha keeps the indicator's alpha from visible frames so it can be restored after
        /// invisibility ends.
        /// </summary>
        SpriteRenderer ring, indicator; Material ringMaterial; bool shown, wasInvisible; float normalAlpha = 1;
        public void Show(SpriteRenderer source)
        {
            indicator = source; shown = true; EnsureRing();
        }
        public void Hide() { shown = false; if (ring != null) ring.enabled = false; }
        void EnsureRing()
        {
            // Returns early when there is no frame sprite; LateUpdate retries every frame.
            if (ring != null || Plugin.FrameSprite == null) return;
            var child = new GameObject("Possession native icon frame"); child.transform.SetParent(transform, false);
            ring = child.AddComponent<SpriteRenderer>(); ring.sprite = Plugin.FrameSprite;
            ringMaterial = new Material(Shader.Find("Sprites/Default"));
            ring.sharedMaterial = ringMaterial;
            // Scales the ring to two world units wide, drawn one order below the indicator.
            child.transform.localScale = Vector3.one * (2 / ring.sprite.bounds.size.x);
            ring.sortingLayerID = indicator.sortingLayerID;
            ring.sortingOrder = indicator.sortingOrder - 1;
        }
        void LateUpdate()
        {
            if (!shown) return;
            EnsureRing(); if (ring == null) return;
            var follow = GetComponent<FollowTransform>();
            var holder = follow != null && follow.Leader != null ? follow.Leader.GetComponent<IPlayerIdHolder>() : null;
            var player = holder == null ? null : PlayerHandler.Get().GetPlayer(holder.GetPlayerId());
            ring.enabled = indicator.enabled && player != null;
            ring.color = new Color(.24827586f, .64827585f, .8137931f, indicator.color.a);
            Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(player, ring);
            if (player != null)
            {
                Color color = indicator.color;
                // While the player is invisible, the indicator alpha follows the ring alpha set by
                // the invisibility helper, capped at the saved visible alpha.
                if (player.isInvisible) color.a = Mathf.Min(normalAlpha, ring.color.a);
                else if (wasInvisible) color.a = normalAlpha;
                else normalAlpha = color.a;
                indicator.color = color; wasInvisible = player.isInvisible;
            }
            // Keeps the ring from being more opaque than the indicator.
            Color ringColor = ring.color; ringColor.a = Mathf.Min(ringColor.a, indicator.color.a); ring.color = ringColor;
        }
        /// <summary>
        /// Destroys the material this component created.
        /// </summary>
        void OnDestroy() { if (ringMaterial != null) Destroy(ringMaterial); }
    }
}
