/*
 * Draws and fires the gravity-changing beam. GravityAura shows a rotating arc, a wider glow on the
 * same path and two sparks around the sprite of an entity under a GravityStatus. The arc's sweep
 * follows the status progress, and the aura removes itself once the status is gone.
 * GravityRay.Fire traces the beam through at most five segments within a shared length budget of
 * 150. On each segment it chooses between a mirror, a portal, the water surface and the nearest
 * entity, and it applies the status to the entity it finally reaches. GravityRayMath holds the
 * pure water-crossing and hit-range tests that Fire uses.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BoplFixedMath;

namespace BoplArsenal
{
    sealed class GravityAura : MonoBehaviour
    {
        /// <summary>
        /// age drives the rotation and only advances while the aura is visible and game time runs.
        /// </summary>
        const int Points = 48; float age;
        /// <summary>
        /// 49 points are the arc's two ends plus 47 between them, so 48 segments cover the swept
        /// angle.
        /// </summary>
        readonly Vector3[] points = new Vector3[Points + 1];
        readonly SpriteRenderer[] sparks = new SpriteRenderer[2];
        GravityStatus status; LineRenderer rim, glow; Material material;
        internal static GravityAura Attach(GravityStatus target)
        {
            // The aura object has no parent, because all its positions are written in world space
            // each frame.
            GravityAura aura = new GameObject("Shift gravity duration aura").AddComponent<GravityAura>(); aura.status = target;
            aura.material = new Material(ExpansionCatalog.SpriteMaterial);
            aura.material.mainTexture = Texture2D.whiteTexture;
            // Both lines share one material with a white texture, so their look comes only from
            // the line colours. The glow is created first.
            aura.glow = aura.Line("Gravity outer glow"); aura.rim = aura.Line("Gravity duration arc");
            for (int i = 0; i < aura.sparks.Length; i++) { GameObject holder = new GameObject("Gravity orbit spark");
                holder.transform.SetParent(aura.transform, false); SpriteRenderer spark = holder.AddComponent<SpriteRenderer>();
                spark.sharedMaterial = ExpansionCatalog.SpriteMaterial; spark.sprite = ExpansionCatalog.Spark; aura.sparks[i] = spark; }
            return aura;
        }
        LineRenderer Line(string name)
        {
            GameObject target = new GameObject(name); target.transform.SetParent(transform, false);
            LineRenderer line = target.AddComponent<LineRenderer>(); line.sharedMaterial = material;
            line.useWorldSpace = true; line.positionCount = points.Length; line.numCapVertices = 3; line.numCornerVertices = 2; return line;
        }
        void LateUpdate()
        {
            // A destroyed status compares equal to null under Unity's rules, so the aura removes
            // itself once its status is gone.
            if (status == null) { Remove(); return; }
            SpriteRenderer source = status.VisualSource(); float progress = (float)status.Progress;
            // Everything hides while the source sprite is missing, disabled or inactive, or while
            // no progress is left.
            bool visible = source != null && source.enabled && source.gameObject.activeInHierarchy && source.sprite != null && progress > 0f;
            rim.enabled = glow.enabled = visible;
            foreach (SpriteRenderer spark in sparks) spark.enabled = visible;
            if (!visible) return;
            if (!GameTime.IsTimeStopped()) age += Time.deltaTime * (float)GameTime.PlayerTimeScale;
            // Blue Shift versus magenta Flip. The alpha follows the slime sprite and its
            // invisibility fade.
            Color colour = status.Inverted ? new Color(0.78f, 0.38f, 1f) : new Color(0.42f, 0.65f, 1f);
            float alpha = source.color.a; Player player;
            // sparks[0] serves as scratch. Its colour is set to white with the sprite's alpha,
            // Invisibility adjusts it for the player, and the resulting alpha is read back. The
            // spark's real colour is written further down.
            if (status.Slime != null) { player = PlayerHandler.Get().GetPlayer(status.Slime.playerNumber);
                sparks[0].color = new Color(1f, 1f, 1f, alpha);
                if (player != null) { Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(player, sparks[0]); alpha = sparks[0].color.a; } }
            Bounds bounds = status.VisualBounds(source);
            // Ring thickness scales with the larger half-extent and stays between 0.12 and 0.6.
            // Half-extents of 1.5 by 1 give 0.18, so the ellipse radii become 1.68 and 1.18.
            float depth = Mathf.Clamp(Mathf.Max(bounds.extents.x, bounds.extents.y) * 0.12f, 0.12f, 0.6f);
            Vector2 radius = new Vector2(bounds.extents.x + depth, bounds.extents.y + depth); float angle = age * 1.5f;
            // Points sweep from angle through progress times a full turn. At progress 0.5 the arc
            // is half an ellipse, and it shrinks as the status runs out.
            for (int i = 0; i < points.Length; i++) { float ray = angle + Mathf.PI*2f*progress*i/(points.Length-1);
                points[i] = bounds.center + new Vector3(Mathf.Cos(ray)*radius.x, Mathf.Sin(ray)*radius.y,0f); }
            rim.SetPositions(points); glow.SetPositions(points);
            // With depth 0.18 the rim is 0.054 wide and the glow three times that, 0.162.
            float width = Mathf.Clamp(depth * 0.3f, 0.035f, 0.12f);
            rim.startWidth = rim.endWidth = width; glow.startWidth = glow.endWidth = width*3;
            rim.startColor = rim.endColor = new Color(colour.r, colour.g, colour.b, alpha*0.8f);
            glow.startColor = glow.endColor = new Color(colour.r, colour.g, colour.b, alpha*0.14f);
            rim.sortingLayerID = glow.sortingLayerID = source.sortingLayerID;
            // The glow, rim and sparks stack three, four and five orders above the source sprite
            // on its layer.
            rim.sortingOrder = source.sortingOrder+4; glow.sortingOrder = source.sortingOrder+3;
            // The first spark rides the arc's leading end, and the second sits 45 percent of the
            // way along it.
            for (int i = 0; i < sparks.Length; i++) { float ray = angle + Mathf.PI*2f*progress*(i == 0 ? 1f : 0.45f);
                SpriteRenderer spark = sparks[i];
                spark.transform.position = bounds.center + new Vector3(Mathf.Cos(ray)*radius.x, Mathf.Sin(ray)*radius.y,0f);
                // Scales each spark so its sprite width equals 0.7 times depth. The 0.01 floor
                // guards against a zero-width sprite.
                spark.transform.localScale = Vector3.one * (depth*0.7f/Mathf.Max(0.01f,spark.sprite.bounds.size.x));
                spark.color = new Color(colour.r, colour.g, colour.b, alpha*0.75f);
                spark.sortingLayerID = source.sortingLayerID; spark.sortingOrder = source.sortingOrder+5; }
        }
        /// <summary>
        /// Deactivating first hides the aura at once, because Destroy only takes effect at the end
        /// of the frame.
        /// </summary>
        internal void Remove() { gameObject.SetActive(false); Destroy(gameObject); }
        void OnDestroy() { if (material != null) Destroy(material); }
    }

    static class GravityRay
    {
        // Shared hit list, cleared before each cast.
        static readonly List<RaycastInformation> hits = new List<RaycastInformation>();

        // Casts the beam up to five times, bending it at mirrors, portals and the water
        // surface, and applies the gravity status to the first entity it reaches.
        internal static void Fire(ExpansionKind kind, int owner, Vec2 origin, Vec2 direction, Fix scale)
        {
            bool inverted = kind == ExpansionKind.GravityFlip;
            Color energy = inverted ? new Color(1f,0.2f,0.8f) : new Color(0.1f,1f,0.95f);
            AbilityAudio.Play("swap-shot", 0.45f, inverted ? 0.8f : 1.25f);
            ExpansionVfx.Emit(kind, origin, 0.35f*(float)scale, (Fix)0.18m, Vec2.zero, 0f, -1, null);
            // remaining is the length budget left. exclude is the mirror just left and inside is
            // the portal just exited; each is skipped on the next segment so the beam does not hit
            // it again at its own start.
            Fix remaining = (Fix)150; MirrorAbility exclude = null; PortalGate inside = null;
            int water = LayerMask.NameToLayer("Water");
            // Each pass is one straight segment. If five segments pass or the budget runs out, the
            // beam ends without applying anything.
            for (int bounces = 0; bounces < 5 && remaining > Fix.Zero; ++bounces) {
                hits.Clear(); DetPhysics.Get().RaycastAll(origin, direction, remaining,
                    ExpansionCatalog.GravityRayMask, hits);
                RaycastInformation entity = RaycastInformation.Empty(); Fix entityDistance = remaining;
                foreach (RaycastInformation hit in hits) {
                    Fix hitDistance;
                    // Keeps the nearest forward hit. Because ForwardHit accepts distances up to
                    // and including the current nearest, a later hit wins a tie. Water colliders
                    // are skipped here because the water is handled as a plane below.
                    if (hit.layer == water || !GravityRayMath.ForwardHit(hit.nearDist,hit.farDist,entityDistance,out hitDistance)) continue;
                    GameObject hitObject = hit.pp.fixTrans == null ? null : hit.pp.fixTrans.gameObject;
                    if (hitObject != null) { if (hitObject.GetComponent<PortalGate>() != null || (exclude != null && hitObject == exclude.gameObject)) continue;
                        // The shooter's own slime is ignored only on the first segment, so a
                        // reflected or portalled beam can still hit it.
                        SlimeController slime = ExpansionActors.Slime(hitObject); if (bounces == 0 && slime != null && slime.playerNumber == owner) continue; }
                    entity = hit; entityDistance = hitDistance; }
                // With origin.y 5, water at -3 and direction.y -0.5, waterDistance is 16. If that
                // is within the entity distance, the segment ends at the water.
                bool waterHit = GravityRayMath.WaterHit(origin,direction,SceneBounds.WaterHeight,entityDistance,Constants.isSpaceLevel,out Fix waterDistance);
                if (waterHit) entityDistance = waterDistance;
                MirrorAbility neighbour = !waterHit && entity && entity.pp.fixTrans != null ? entity.pp.fixTrans.GetComponent<MirrorAbility>() : null;
                // When the nearest entity is a mirror, the limit is stretched by
                // MirrorMath.Epsilon so MirrorHits.Find can still report that mirror at its own
                // hit distance.
                Fix reflectLimit = entityDistance + (neighbour != null ? MirrorMath.Epsilon : Fix.Zero);
                bool reflected = MirrorHits.Find(origin,direction,reflectLimit,Fix.Zero,exclude,out MirrorAbility mirror,out Fix reflectDistance);
                // Uses the hit mirror directly when Find missed it or found one farther away,
                // provided that mirror is reflecting and is not the one just left.
                if (neighbour != null && neighbour != exclude && neighbour.Reflecting && (!reflected || entityDistance < reflectDistance)) { mirror = neighbour; reflectDistance = entityDistance; reflected = true; }
                bool gated = PortalGate.Find(origin,direction,entityDistance,Fix.Zero,inside,out PortalGate entry,out Fix gateDistance);
                // A mirror wins a tie with a portal. The next segment starts at the mirror's
                // outgoing origin and aim.
                if (reflected && (!gated || reflectDistance <= gateDistance)) { GrowthRayTrace.ShowTint((Vector2)origin,(Vector2)direction,(float)reflectDistance,energy);
                    remaining -= reflectDistance; origin = mirror.OutgoingOrigin; direction = mirror.AimDirection;
                    exclude = mirror; inside = null; mirror.ReflectionSound(); continue; }
                if (gated) { GrowthRayTrace.ShowTint((Vector2)origin,(Vector2)direction,(float)gateDistance,energy);
                    remaining -= gateDistance;
                    // The direction is kept and only the start point moves through the gate. The
                    // partner becomes inside, so the exit gate is skipped on the next pass.
                    origin = entry.Output(origin + direction*gateDistance, direction, Fix.Zero);
                    inside = entry.Partner; exclude = null;
                    entry.Pulse(true); entry.Partner.Pulse(false); continue; }
                // With no entity, entityDistance still equals remaining, so the trace is drawn to
                // the end of the budget before returning.
                GrowthRayTrace.ShowTint((Vector2)origin,(Vector2)direction,(float)entityDistance,energy);
                Vec2 tip = origin + direction*entityDistance;
                // tip.y is snapped onto the water plane and the vertical component is flipped. The
                // new origin is then nudged off the surface by PortalMath.Clearance along the new
                // direction.
                if (waterHit) { tip.y = SceneBounds.WaterHeight; direction = GravityRayMath.WaterDirection(direction);
                    origin = tip + direction*PortalMath.Clearance; remaining -= entityDistance;
                    exclude = null; inside = null; AbilityAudio.Play("mirror-reflect",.2f,1.1f);
                    ExpansionVfx.Emit(kind, tip, 0.4f*(float)scale, (Fix)0.2m, Vec2.zero, 0f, -1, null);
                    continue; }
                if (!entity) return;
                if (entity.pp.fixTrans != null) { GravityStatus.Apply(entity.pp.fixTrans.gameObject, inverted, ExpansionMath.GravityDuration);
                    ExpansionVfx.Emit(kind, tip, 0.55f*(float)scale,(Fix)0.35m,Vec2.zero,25f, -1, null); }
                return;
            }
        }
    }

    public static class GravityRayMath
    {
        /// <summary>
        /// Only a downward beam outside space levels can reach the water. From above, distance is
        /// the run to the surface plane. From at or below it, distance stays zero, so the hit
        /// counts at once.
        /// </summary>
        public static bool WaterHit(Vec2 origin, Vec2 direction, Fix water, Fix limit, bool space, out Fix distance)
        { distance = Fix.Zero; if (space || direction.y >= Fix.Zero || limit < Fix.Zero) return false;
            if (origin.y > water) distance = (water-origin.y)/direction.y;
            return distance <= limit; }
        /// <summary>
        /// Mirrors the direction across the horizontal surface, so (1, -2) becomes (1, 2).
        /// </summary>
        public static Vec2 WaterDirection(Vec2 incoming) { return new Vec2(incoming.x, -incoming.y); }
        /// <summary>
        /// A negative near means the origin is inside the shape, so the hit counts from zero. A
        /// negative far means the shape lies wholly behind the origin.
        /// </summary>
        public static bool ForwardHit(Fix near, Fix far, Fix limit, out Fix distance)
        { distance = Fix.Max(Fix.Zero, near); return far >= Fix.Zero && distance <= limit && limit >= Fix.Zero; }
    }
}
