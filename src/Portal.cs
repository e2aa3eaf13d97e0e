/*
 * Places and links circular teleport gates. Each player slot keeps its two newest open gates as
 * partners, and a third arrival closes the oldest. PortalNetwork.Place builds a new PortalPair
 * from the previous pair's still-open endpoints, instantiates a gate from GatePrefab and
 * configures it. It then adds the gate to the pair and sets partner links and roles: the older
 * gate gets a cyan tint and the newest a pink one. Each PortalGate registers itself in the static
 * Active list, which Find scans for the nearest ready gate along a ray; Output then maps the
 * crossing onto the partner through PortalMath. Aging, shove correction and destruction run on
 * fixed deltas in LateUpdateSim, while LateUpdate only derives visuals from that state.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplArsenal {
// Up to three portal slots per player. PortalNetwork stores ordered
// oldest-to-newest pairs; PortalGate is each networked body; PortalMath
// supplies the deterministic circle sweep and equal-radius throat output.

internal static class PortalNetwork {
    /// <summary>
    /// Must be assigned before Place runs, because every gate is instantiated from it.
    /// </summary>
    internal static GameObject GatePrefab;
    /// <summary>
    /// Keyed by owner * 3 + slot, so each owner's three slots get distinct keys; for example, owner
    /// 2, slot 1 maps to key 7.
    /// </summary>
    private static readonly Dictionary<int, PortalPair<PortalGate>> pairs = new Dictionary<int, PortalPair<PortalGate>>();

    internal static PortalGate Place(int owner, Vec2 position, Fix scale, Color ownerColor,
        int slot = 0) {
        if (slot < 0 || slot > 2) throw new ArgumentOutOfRangeException("slot");
        // For non-negative owners, keys of different owners never overlap, since the slot is
        // always 0 to 2.
        int key = owner * 3 + slot;
        PortalPair<PortalGate> previous;
        // A fresh pair is rebuilt on every call, so closing or destroyed gates from the old pair
        // drop out instead of being carried forward.
        PortalPair<PortalGate> replacement = new PortalPair<PortalGate>();
        if (pairs.TryGetValue(key, out previous)) {
            // Retain a still-open endpoint so the network remains a chain.
            if (previous.First != null && !previous.First.IsDestroyed &&
                !previous.First.Closing) replacement.Add(previous.First);
            if (previous.Second != null && !previous.Second.IsDestroyed &&
                !previous.Second.Closing) replacement.Add(previous.Second);
        }
        // The rebuilt pair replaces the old entry before the new gate exists, so the dictionary
        // only ever holds live candidates.
        pairs[key] = replacement;

        PortalGate gate = FixTransform.InstantiateFixed(GatePrefab, position).GetComponent<PortalGate>();
        gate.gameObject.hideFlags = HideFlags.None;
        gate.Configure(owner, scale, ownerColor, slot);
        gate.gameObject.SetActive(true);

        // Add detects whether a third arrival is evicting a still-open gate.
        PortalGate evicted = replacement.Add(gate);
        // Closing the evicted gate also clears its Partner, so Ready and Find stop treating it as
        // an entrance.
        if (evicted != null && !evicted.IsDestroyed) evicted.Close();
        // Both links are rewritten on every placement. A surviving gate therefore drops its former
        // partner and points at the newcomer.
        if (replacement.Second != null) {
            replacement.First.Partner = replacement.Second;
            replacement.Second.Partner = replacement.First;
            replacement.First.SetRole(false);
            replacement.Second.SetRole(true);
            AbilityAudio.Play("portal-open", 0.5f, 1.15f);
        } else {
            // A lone gate takes the older role and stays unlinked, so it never becomes Ready until
            // a second gate arrives in this slot.
            gate.SetRole(false);
            AbilityAudio.Play("portal-open", 0.5f, 1f);
        }
        Plugin.Log.LogInfo("Portal created for player " + owner + ", slot " + (slot + 1) +
            "; linked=" + (replacement.Second != null));
        return gate;
    }

    /// <summary>
    /// Resets the slot table, the gate registry and PortalPhysics together, so no registry still
    /// refers to gates the others have forgotten.
    /// </summary>
    internal static void Clear() {
        pairs.Clear();
        PortalGate.Active.Clear();
        PortalPhysics.Clear();
    }
}

// The two newest gates of one player slot.
public sealed class PortalPair<T> where T : class {
    public T First { get; private set; }
    public T Second { get; private set; }

    /// <summary>
    /// If First is empty, the portal fills it. If Second is empty, the portal fills that. Otherwise
    /// the pair shifts left, the portal takes Second, and the displaced First is returned. Second
    /// is never set while First is empty.
    /// </summary>
    public T Add(T portal) {
        if (First == null) { First = portal; return null; }
        T removed = Second != null ? First : null;
        if (Second != null) First = Second;
        Second = portal;
        return removed;
    }
}

public sealed class PortalGate : MonoUpdatable {
    internal static readonly List<PortalGate> Active = new List<PortalGate>();
    /// <summary>
    /// Static cache of recoloured sprites keyed by role, so recolouring happens at most once per
    /// role and all gates share the result.
    /// </summary>
    static readonly Dictionary<bool, Sprite[]> palette = new Dictionary<bool, Sprite[]>();
    static Material spriteMaterial;

    public int OwnerId { get; private set; }
    public int SlotIndex { get; private set; }
    public Sprite Opening;
    public Sprite Loop;
    public Sprite Transfer;
    public Texture2D SparkTexture;
    public PortalGate Partner;
    public bool Closing { get; private set; }
    BoplBody body;
    DPhysicsCircle circle;
    SpriteRenderer root, rim, halo, ripple, marker;
    ParticleSystem sparks;
    Fix age, closeTime, pulse, audioDelay;
    Sprite[] colored;
    bool newestRole;

    /// <summary>
    /// Both this gate and its partner must be open, linked and at least 0.35 time units old, so a
    /// freshly placed pair cannot be used during its opening animation.
    /// </summary>
    public bool Ready {
        get {
            return !Closing && age >= (Fix)0.35m && Partner != null && !Partner.IsDestroyed &&
                !Partner.Closing && Partner.age >= (Fix)0.35m;
        }
    }
    public Vec2 Center { get { return body.position; } }
    /// <summary>
    /// The throat radius used for hits and exits is 1.3 times the collider scale, independent of
    /// the 1.7 collider radius set on the prefab.
    /// </summary>
    public Fix Radius { get { return (Fix)1.3m * circle.Scale; } }
    public int TransitCount { get; private set; }

    internal static GameObject CreatePrefab(Sprite opening, Sprite loop, Sprite transfer,
        Texture2D spark, SpriteRenderer reference) {
        GameObject gate = new GameObject("Bopl linked portal gate");
        // The template stays inactive, so its own components never run as a live gate.
        gate.SetActive(false);
        gate.layer = LayerMask.NameToLayer("weapon");
        gate.AddComponent<FixTransform>();
        DPhysicsCircle coreCircle = gate.AddComponent<DPhysicsCircle>();
        coreCircle.HierarchyNumber = 1;
        coreCircle.radius = (Fix)1.7m;
        BoplBody coreBody = gate.AddComponent<BoplBody>();
        coreBody.HierarchyNumber = 2;
        // The private mass field is written through reflection because the code sets it directly
        // rather than through a public member.
        AccessTools.Field(typeof(BoplBody), "mass").SetValue(coreBody, (Fix)(-1L));
        // Zero gravity keeps a gate from falling. Any other motion is removed each tick in
        // LateUpdateSim.
        coreBody.gravityScale = Fix.Zero;
        SpriteRenderer visual = gate.AddComponent<SpriteRenderer>();
        visual.sprite = loop;
        visual.sortingLayerID = reference.sortingLayerID;
        visual.sortingOrder = reference.sortingOrder + 1;
        PortalGate registered = gate.AddComponent<PortalGate>();
        registered.HierarchyNumber = 3;
        registered.Opening = opening;
        registered.Loop = loop;
        registered.Transfer = transfer;
        registered.SparkTexture = spark;
        GameObject.DontDestroyOnLoad(gate);
        // Place resets hideFlags on each clone, so only the template carries DontSave.
        gate.hideFlags = HideFlags.DontSave;
        return gate;
    }

    void Awake() {
        Updater.RegisterUpdatable(this);
        body = GetComponent<BoplBody>();
        circle = GetComponent<DPhysicsCircle>();
        root = GetComponent<SpriteRenderer>();
        // One Sprites/Default material is created once and shared by all child sprite renderers of
        // every gate.
        if (spriteMaterial == null)
            spriteMaterial = new Material(Shader.Find("Sprites/Default"));
        // Hide the root renderer; the child renderers draw the portal.
        root.enabled = false;

        GameObject ring = new GameObject("Portal animated energy rim");
        ring.transform.SetParent(transform, false);
        rim = ring.AddComponent<SpriteRenderer>();
        rim.sharedMaterial = spriteMaterial;

        GameObject orbit = new GameObject("Portal counter-rotating halo");
        orbit.transform.SetParent(transform, false);
        halo = orbit.AddComponent<SpriteRenderer>();
        halo.sharedMaterial = spriteMaterial;

        GameObject transit = new GameObject("Portal expanding transit ripple");
        transit.transform.SetParent(transform, false);
        ripple = transit.AddComponent<SpriteRenderer>();
        ripple.sharedMaterial = spriteMaterial;

        // An owner coin makes each already-equal portal discoverable.
        GameObject owner = new GameObject("Portal owner marker");
        owner.transform.SetParent(transform, false);
        marker = owner.AddComponent<SpriteRenderer>();
        marker.sharedMaterial = spriteMaterial;
        // Pixels per unit is the texture width divided by 4.5, so the coin spans 4.5 world units
        // before scaling. The 0.3 scale below makes it 1.35 units wide.
        marker.sprite = Sprite.Create(SparkTexture, new Rect(0, 0, SparkTexture.width, SparkTexture.height),
            new Vector2(0.5f, 0.5f), SparkTexture.width / 4.5f);
        owner.transform.localPosition = new Vector3(0, 2f, 0);
        owner.transform.localScale = Vector3.one * 0.3f;

        // Dedicated animated-particle pass while a linked pair is energised.
        GameObject particles = new GameObject("Portal circulating motes");
        particles.transform.SetParent(transform, false);
        sparks = particles.AddComponent<ParticleSystem>();
        sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = sparks.main;
        main.playOnAwake = false;
        // Emission is fully disabled: these are display-only motes, emitted
        // and simulated from LateUpdateSim.
        main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.65f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.22f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.maxParticles = 160;
        ParticleSystem.ColorOverLifetimeModule fade = sparks.colorOverLifetime;
        fade.enabled = true;
        Gradient gradient = new Gradient();
        gradient.SetKeys(new[] {
            new GradientColorKey(Color.white, 0f),
            new GradientColorKey(Color.white, 1f)
        }, new[] {
            new GradientAlphaKey(0f, 0f),
            new GradientAlphaKey(1f, 0.15f),
            new GradientAlphaKey(0f, 1f)
        });
        fade.color = gradient;
        ParticleSystem.EmissionModule emission = sparks.emission;
        // With emission off, motes appear only through explicit Emit calls in Configure,
        // LateUpdateSim, Pulse and Close.
        emission.enabled = false;
        ParticleSystem.ShapeModule shape = sparks.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = 1.6f;
        shape.radiusThickness = 0f;
        ParticleSystem.VelocityOverLifetimeModule velocity = sparks.velocityOverLifetime;
        velocity.enabled = true;
        velocity.orbitalZ = 1.6f;
        velocity.radial = 0.12f;
        ParticleSystemRenderer particleRenderer = particles.GetComponent<ParticleSystemRenderer>();
        particleRenderer.sortingLayerID = root.sortingLayerID;
        particleRenderer.sortingOrder = root.sortingOrder + 1;
        // Each gate gets its own particle material carrying SparkTexture. OnDestroy destroys it
        // again.
        Material material = new Material(Shader.Find("Sprites/Default"));
        material.mainTexture = SparkTexture;
        particleRenderer.sharedMaterial = material;
        Active.Add(this);
    }

    internal void Configure(int owner, Fix scale, Color color, int slot = 0) {
        OwnerId = owner;
        SlotIndex = slot;
        circle.Scale = scale;
        marker.color = color;
        // A stable per-gate random source is independent from global modded particles.
        sparks.useAutoRandomSeed = false;
        // For example, HierarchyNumber 3 and owner 2 give seed 6.
        sparks.randomSeed = (uint)(HierarchyNumber + owner + 1);
        // Burst on placement; LateUpdateSim emits and simulates afterwards.
        sparks.Emit(24);
    }

    internal void SetRole(bool newest) {
        newestRole = newest;
        // The out parameter fills colored directly on a cache hit. On a miss, the new sprites are
        // built from this gate's sprites and stored for every later gate of that role.
        if (!palette.TryGetValue(newest, out colored)) {
            Color neon = newest ? new Color(1f, 0.35f, 0.8f) : new Color(0.05f, 0.9f, 1f);
            colored = new[] { Recolor(Opening, neon), Recolor(Loop, neon), Recolor(Transfer, neon) };
            palette.Add(newest, colored);
        }
    }

    static Sprite Recolor(Sprite source, Color tint) {
        // Preserve the solid white core and object's alpha while giving the
        // outer energy a role-dependent neon tint.
        Color32[] pixels = source.texture.GetPixels32();
        for (int index = 0; index < pixels.Length; index++) {
            Color32 pixel = pixels[index];
            // Pixels whose green or blue exceeds red by more than 35 count as outer energy.
            // Near-grey pixels, such as the white core, are left unchanged.
            if (pixel.g > pixel.r + 35 || pixel.b > pixel.r + 35) {
                float vivid = Mathf.Max(pixel.g, pixel.b) / 255f;
                // Brightness follows the stronger of green and blue. For example, (40, 200, 220,
                // 255) with the pink tint gives vivid ≈ 0.863 and roughly (0.86, 0.30, 0.69, 1).
                pixels[index] = new Color(tint.r * vivid, tint.g * vivid, tint.b * vivid, pixel.a / 255f);
            }
        }
        Texture2D colored = new Texture2D(source.texture.width, source.texture.height,
            TextureFormat.RGBA32, false);
        colored.SetPixels32(pixels);
        // Passing true releases the CPU-side pixel copy after upload, so the recoloured texture is
        // no longer readable.
        colored.Apply(false, true);
        return Sprite.Create(colored, source.rect, new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
    }

    public override void Init() { }
    public override void UpdateSim(Fix delta) { }

    public override void LateUpdateSim(Fix delta) {
        // A zero or negative result skips the whole tick: no aging, closing or mote simulation
        // happens for this gate.
        delta = GameTime.FixedDeltaTime(OwnerId, delta);
        if (delta <= Fix.Zero) return;
        age += delta;
        pulse = Fix.Max(Fix.Zero, pulse - delta);
        audioDelay = Fix.Max(Fix.Zero, audioDelay - delta);
        // A gate may be shoved, but no impulse may carry it away: apply the
        // frame's force as a position correction, then clear it.
        int colliderIndex = DetPhysics.Get().circles.ColliderIndex(circle.pp.instanceId);
        PhysicsBody physics = DetPhysics.Get().circles.physicsBodies[colliderIndex];
        if (!body.IsBeingHeld() && physics.force != Vec2.zero)
            body.position += physics.force * delta * delta;
        DetPhysics.Get().circles.physicsBodies[colliderIndex].force = Vec2.zero;
        // Zeroing both velocities every tick prevents any impulse from carrying over into the next
        // one.
        body.velocity = Vec2.zero;
        body.angularVelocity = Fix.Zero;
        // Resyncs the collider after the position correction, so later hit tests use the new
        // centre.
        circle.UpdatePhysicsPositions();
        if (Closing) {
            closeTime += delta;
            // Destruction comes 0.3 units after Close, matching the shrink that LateUpdate derives
            // from closeTime.
            if (closeTime >= (Fix)0.3m) { Updater.DestroyFix(gameObject); return; }
        }
        // Advance the motes by the fixed delta.
        sparks.Simulate((float)delta, false, false, false);
        // A ready gate emits a mote every 2nd tick and an idle one every 8th. Closing gates stop
        // emitting.
        if (!Closing && (Updater.SimulationTicks % (Ready ? 2 : 8)) == 0) sparks.Emit(1);
    }

    void LateUpdate() {
        // Sprite swaps and display offsets remain Unity-frame work.
        if (colored == null || rim == null) return;
        // formation rises from 0 to 1 over the first 0.35 units of age, the same threshold Ready
        // uses.
        float formation = Mathf.Clamp01((float)(age / (Fix)0.35m));
        float openScale = Closing ? 1f - Mathf.Clamp01((float)(closeTime / (Fix)0.3m)) : formation;
        // The opening frame shows while closing or before 70% formation, which is 0.245 units of
        // age. The transfer frame shows during the first 0.13 units of a 0.25 pulse, and the loop
        // frame shows otherwise.
        rim.sprite = Closing || formation < 0.7f ? colored[0] :
            pulse > (Fix)0.12m ? colored[2] : colored[1];
        // Keep the original radial form but use a modest shimmer.
        float breath = 1f + Mathf.Sin((float)age * 5f) * 0.035f + (float)pulse * 0.5f;
        // Scaling x by breath and y by 2 minus breath keeps their sum at 2. For example, breath
        // 1.035 gives 1.035 by 0.965.
        rim.transform.localScale = new Vector3(openScale * breath, openScale * (2f - breath), 1f);
        rim.transform.localRotation = Quaternion.Euler(0, 0, (float)age * (Ready ? 65f : 20f));
        rim.color = Ready || Closing ? Color.white : new Color(0.6f, 0.65f, 0.7f, 0.75f);

        // Rotate a large faint opposite shell so motion remains visible yet
        // subtle.
        halo.sprite = colored[1];
        halo.transform.localRotation = Quaternion.Euler(0, 0, -(float)age * 45f);
        halo.transform.localScale = Vector3.one * openScale * (1.12f + (float)pulse * 0.3f);
        halo.color = new Color(1, 1, 1, (Ready ? 0.12f : 0.05f) * openScale + (float)pulse * 0.7f);

        float fresh = Mathf.Clamp01((float)pulse / 0.25f);
        // This fades from 1 to 0 over the first 0.55 units of age, so a new gate shows a ripple
        // even before any transit.
        float formationPulse = 1f - Mathf.Clamp01((float)age / 0.55f);
        float activity = Mathf.Max(fresh, formationPulse);
        ripple.enabled = activity > 0f && !Closing;
        ripple.sprite = colored[1];
        // The ripple grows from 1 to 1.7 times its size as activity falls toward 0.
        ripple.transform.localScale = Vector3.one * (1f + (1f - activity) * 0.7f);
        ripple.transform.localRotation = Quaternion.Euler(0, 0, (float)age * 80f);
        ripple.color = new Color(1, 1, 1, activity * 0.45f);

        // The owner coin draws above the rim; halo and ripple below it.
        marker.enabled = !Closing;
        rim.sortingLayerID = marker.sortingLayerID = halo.sortingLayerID =
            ripple.sortingLayerID = root.sortingLayerID;
        halo.sortingOrder = ripple.sortingOrder = root.sortingOrder - 1;
        rim.sortingOrder = root.sortingOrder;
        marker.sortingOrder = root.sortingOrder + 1;
        ParticleSystem.MainModule particleMain = sparks.main;
        particleMain.startColor = newestRole ? new Color(1f, 0.35f, 0.8f) : Color.cyan;
    }

    /// <summary>
    /// With the collider disabled, the closing gate takes no further contacts. Ready turns false at
    /// once because Closing is set.
    /// </summary>
    internal void Close() {
        Closing = true;
        Partner = null;
        circle.enabled = false;
        body.Drop();
        sparks.Emit(28);
    }

    internal void Pulse(bool sound) {
        TransitCount++;
        // The pulse restarts only after the previous one has expired, so rapid transits neither
        // extend it nor repeat the 24-mote burst.
        if (pulse <= Fix.Zero) { pulse = (Fix)0.25m; sparks.Emit(24); }
        // The sound is throttled to at most once per 0.4 units, independently of the pulse.
        if (sound && audioDelay <= Fix.Zero) {
            AudioManager.Get().Play("swap");
            audioDelay = (Fix)0.4m;
        }
    }

    internal Vec2 Output(Vec2 contact, Vec2 direction, Fix padding) {
        // Partner must be set, which Ready guarantees for gates returned by Find.
        return PortalMath.Exit(contact, direction, Center, Partner.Center, Partner.Radius, padding);
    }

    internal static bool Find(Vec2 origin, Vec2 direction, Fix max, Fix padding,
        PortalGate previous, out PortalGate gate, out Fix distance) {
        // The distance starts at max and shrinks with each accepted hit. Passing it back into Hit
        // as the limit makes later candidates compete only against the closest hit so far. When
        // nothing is hit, the method returns false and distance stays at max.
        gate = null; distance = max;
        foreach (PortalGate candidate in Active) {
            if (candidate == null || candidate.IsDestroyed || !candidate.gameObject.activeInHierarchy ||
                !candidate.Ready || candidate == previous) continue;
            Fix hit;
            if (PortalMath.Hit(origin, direction, candidate.Center,
                    candidate.Radius + padding, distance, out hit) &&
                (gate == null || hit < distance)) {
                gate = candidate; distance = hit;
            }
        }
        return gate != null;
    }

    /// <summary>
    /// Removing twice is harmless because List.Remove just returns false for a missing item.
    /// </summary>
    public override void OnDestroyUpdatable() { Active.Remove(this); }
    void OnDestroy() {
        Active.Remove(this);
        if (sparks != null)
            Destroy(sparks.GetComponent<ParticleSystemRenderer>().sharedMaterial);
    }
}

}
