/*
 * Plays a four-frame spinning sprite under a parent that shifts between two materials' shadow
 * colours over 0.45 of player-scaled time, then destroys itself. Show builds it, Update advances
 * it, and disabling the object also destroys it.
 */
using UnityEngine;

namespace BoplArsenal;

internal sealed class ChameleonSpiral : MonoBehaviour
{
    private SpriteRenderer image;
    private Player player;
    private Color from, to;
    private float elapsed;
    private bool reverse;

    /// <summary>
    /// With reverse set, the frames play backwards and the spin turns the other way. The sprite
    /// stays clear until the first Update.
    /// </summary>
    internal static void Show(Transform parent, Player player, Material from, Material to, bool reverse = false)
    {
        GameObject go = new GameObject("Chameleon transformation spiral");
        go.transform.SetParent(parent, false);
        ChameleonSpiral spiral = go.AddComponent<ChameleonSpiral>();
        spiral.player = player;
        spiral.from = from.GetColor("_ShadowColor");
        spiral.to = to.GetColor("_ShadowColor");
        spiral.reverse = reverse;
        spiral.image = go.AddComponent<SpriteRenderer>();
        spiral.image.sharedMaterial = ExpansionCatalog.SpriteMaterial;
        spiral.image.sortingLayerID = ExpansionCatalog.SortingLayer;
        spiral.image.sortingOrder = ExpansionCatalog.SortingOrder + 4;
        spiral.image.sprite = ExpansionCatalog.ChameleonSpiralFrames[reverse ? 3 : 0];
        spiral.image.color = Color.clear;
    }

    private void Update()
    {
        // During a time stop it advances only for a protected player, and then at unscaled speed.
        bool frozen = GameTime.IsTimeStopped();
        if (frozen && !player.isProtectedFromTimeStop)
            return;
        elapsed += Time.deltaTime * (frozen ? 1f : (float)GameTime.PlayerTimeScale);
        float rawTime = Mathf.Clamp01(elapsed / 0.45f);
        if (rawTime >= 1f)
        {
            Destroy(gameObject);
            return;
        }
        // At elapsed 0.2, rawTime ≈ 0.444 gives frame 1 and scale 0.55 + 0.55 × sin(0.444π) ≈
        // 1.09. Scale peaks at 1.1 midway, and the spin totals 720 degrees.
        int frame = Mathf.Min(3, (int)(rawTime * 4));
        image.sprite = ExpansionCatalog.ChameleonSpiralFrames[reverse ? 3 - frame : frame];
        transform.localScale = Vector3.one * (0.55f + 0.55f * Mathf.Sin(rawTime * Mathf.PI));
        transform.localRotation = Quaternion.Euler(0f, 0f, (reverse ? 1f : -1f) * rawTime * 720f);
        image.color = Color.Lerp(from, to, rawTime);
        Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(player, image);
        // A sine fade scales the alpha left by the invisibility call down to zero at both ends.
        Color alphaColor = image.color;
        alphaColor.a *= Mathf.Sin(rawTime * Mathf.PI);
        image.color = alphaColor;
    }

    private void OnDisable() => Destroy(gameObject);
}
