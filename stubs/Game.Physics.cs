// Stand-in for the game's deterministic 2D physics: DetPhysics keeps circles, boxes and rounded
// rectangles with their bodies in parallel arrays; Simulate moves bodies by velocity and gravity,
// separates overlapping solids and reports each overlapping pair through
// PrepareCollisionCallBacks; casts and rays answer by plain geometry over what is registered.
// Also the collider components, BoplBody, composite bodies and beams as the plug-in uses them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using PhysicsEngine;
using UnityEngine;

namespace PhysicsEngine
{
    public struct Circle { public Vec2 center; public Fix radius; public int layer; }

    /// <summary>An oriented box: centre, half extents along its own right and up.</summary>
    public struct Box
    {
        public Vec2 center; public Vec2 extents; public Vec2 right; public int layer;
        public Vec2 up => Vec2.MulByI(right);
        public void SetRotation(Fix rotation) { right = new Vec2(rotation); }
        public Vec2 ToLocal(Vec2 p) { Vec2 d = p - center; return new Vec2(Vec2.Dot(d, right), Vec2.Dot(d, up)); }
        public Vec2 ToWorld(Vec2 local) => center + right * local.x + up * local.y;
    }

    /// <summary>A box grown by a radius, with round corners.</summary>
    public struct RoundedRect
    {
        public Box box; public Fix radius; public int layer;
        public void SetRotation(Fix rotation) => box.SetRotation(rotation);
    }

    /// <summary>Plain geometry used by the queries and the solver.</summary>
    public static class Geometry
    {
        public static Vec2 ClosestOnBox(Box box, Vec2 p)
        {
            Vec2 l = box.ToLocal(p);
            return box.ToWorld(new Vec2(Fix.Clamp(l.x, -box.extents.x, box.extents.x), Fix.Clamp(l.y, -box.extents.y, box.extents.y)));
        }
        public static Fix DistanceToRoundedRect(RoundedRect rr, Vec2 p) => Vec2.Distance(ClosestOnBox(rr.box, p), p) - rr.radius;

        /// <summary>Ray against circle: entry and exit distances.</summary>
        public static bool RayCircle(Vec2 o, Vec2 d, Vec2 c, Fix r, out Fix near, out Fix far)
        {
            Vec2 m = o - c;
            Fix b = Vec2.Dot(m, d), cc = Vec2.Dot(m, m) - r * r;
            near = far = Fix.Zero;
            Fix disc = b * b - cc;
            if (disc < Fix.Zero) return false;
            Fix s = Fix.Sqrt(disc);
            near = -b - s; far = -b + s;
            return far >= Fix.Zero;
        }
        /// <summary>Ray against an oriented box (slabs): entry and exit distances.</summary>
        public static bool RayBox(Vec2 o, Vec2 d, Box box, out Fix near, out Fix far)
        {
            Vec2 lo = box.ToLocal(o), ld = new Vec2(Vec2.Dot(d, box.right), Vec2.Dot(d, box.up));
            near = -Fix.MaxValue / 4; far = Fix.MaxValue / 4;
            Fix[] oo = { lo.x, lo.y }, dd = { ld.x, ld.y }, ee = { box.extents.x, box.extents.y };
            for (int i = 0; i < 2; i++)
            {
                if (Fix.Abs(dd[i]) < (Fix)0.000001m) { if (Fix.Abs(oo[i]) > ee[i]) return false; continue; }
                Fix t1 = (-ee[i] - oo[i]) / dd[i], t2 = (ee[i] - oo[i]) / dd[i];
                if (t1 > t2) { Fix t = t1; t1 = t2; t2 = t; }
                near = Fix.Max(near, t1); far = Fix.Min(far, t2);
                if (near > far) return false;
            }
            return far >= Fix.Zero;
        }
        /// <summary>Ray against a rounded rectangle: the union of two grown boxes and four corner circles.</summary>
        public static bool RayRoundedRect(Vec2 o, Vec2 d, RoundedRect rr, out Fix near, out Fix far)
        {
            bool any = false; Fix n0 = Fix.MaxValue, f0 = -Fix.MaxValue;
            Box wide = rr.box; wide.extents = new Vec2(rr.box.extents.x + rr.radius, rr.box.extents.y);
            Box tall = rr.box; tall.extents = new Vec2(rr.box.extents.x, rr.box.extents.y + rr.radius);
            void Take(bool hit, Fix n, Fix f) { if (!hit) return; any = true; n0 = Fix.Min(n0, n); f0 = Fix.Max(f0, f); }
            Take(RayBox(o, d, wide, out Fix n1, out Fix f1), n1, f1);
            Take(RayBox(o, d, tall, out Fix n2, out Fix f2), n2, f2);
            if (rr.radius > Fix.Zero)
                for (int sx = -1; sx <= 1; sx += 2)
                    for (int sy = -1; sy <= 1; sy += 2)
                        Take(RayCircle(o, d, rr.box.ToWorld(new Vec2(rr.box.extents.x * sx, rr.box.extents.y * sy)), rr.radius, out Fix n, out Fix f), n, f);
            near = n0; far = f0;
            return any;
        }
        /// <summary>Overlap of two convex shapes, each a box grown by a radius (a circle is a point box).</summary>
        public static bool Overlap(Box a, Fix ra, Box b, Fix rb, out Vec2 normal, out Fix depth)
        {
            normal = Vec2.up; depth = Fix.Zero;
            bool pointA = a.extents == Vec2.zero, pointB = b.extents == Vec2.zero;
            if (pointA || pointB)
            {
                Box box = pointB ? a : b; Vec2 p = pointB ? b.center : a.center;
                Fix r = ra + rb;
                Vec2 closest = ClosestOnBox(box, p);
                Vec2 diff = p - closest;
                Fix dist = Vec2.Magnitude(diff);
                if (dist > r) return false;
                if (dist > Fix.Zero) { normal = diff / dist; depth = r - dist; }
                else
                {
                    // The point is inside the box: push out through the nearest face.
                    Vec2 l = box.ToLocal(p);
                    Fix dx = box.extents.x - Fix.Abs(l.x), dy = box.extents.y - Fix.Abs(l.y);
                    normal = dx < dy ? box.right * (l.x >= Fix.Zero ? Fix.One : -Fix.One) : box.up * (l.y >= Fix.Zero ? Fix.One : -Fix.One);
                    depth = Fix.Min(dx, dy) + r;
                }
                // The normal points from a to b.
                if (!pointB) normal = -normal;
                return true;
            }
            // Separating axes of two oriented boxes, each grown by its radius.
            Vec2[] axes = { a.right, a.up, b.right, b.up };
            depth = Fix.MaxValue;
            Vec2 between = b.center - a.center;
            foreach (Vec2 axis in axes)
            {
                Fix pa = Fix.Abs(Vec2.Dot(a.right, axis)) * a.extents.x + Fix.Abs(Vec2.Dot(a.up, axis)) * a.extents.y + ra;
                Fix pb = Fix.Abs(Vec2.Dot(b.right, axis)) * b.extents.x + Fix.Abs(Vec2.Dot(b.up, axis)) * b.extents.y + rb;
                Fix dist = Vec2.Dot(between, axis);
                Fix overlap = pa + pb - Fix.Abs(dist);
                if (overlap <= Fix.Zero) return false;
                if (overlap < depth) { depth = overlap; normal = dist >= Fix.Zero ? axis : -axis; }
            }
            return true;
        }
    }
}

public enum Shape { Circle, Box, RoundedRect, DPhysicsRoundedRect = RoundedRect }
public enum ForceMode2D { Force, Impulse }

public struct PhysicsParent
{
    public int instanceId;
    public FixTransform fixTrans;
    public MonoUpdatable monoUpdatable;
}

public struct PhysicsBody
{
    public Vec2 velocity;
    public Fix angularVelocity;
    public Fix orientation;
    public Fix inverseMass;
    public Fix inverseMomentOfInertia;
    public Fix gravityScale;
    public Fix airDrag;
    public Fix rotationalDrag;
    public Fix bounciness;
    public Vec2 force;
    public CompositeBody compositeParent;
    public Vec2 relativePos;
    public Fix relativeOrientation;
    public bool IsComposite() => compositeParent != null;
    public bool SameCompositeAs(PhysicsBody other) => compositeParent != null && compositeParent == other.compositeParent;
    public static PhysicsBody Default() => new PhysicsBody { gravityScale = Fix.One, airDrag = Fix.One, rotationalDrag = Fix.One };
}

public struct CollisionInformation
{
    public PhysicsParent colliderPP;
    public Vec2 contactPoint;
    public Vec2 normal;
    public int layer;
}

public struct RaycastInformation
{
    public PhysicsParent pp;
    public Vec2 nearPos, farPos;
    public Fix nearDist, farDist;
    public int layer;
    bool hit;
    public static RaycastInformation Empty() => new RaycastInformation();
    internal static RaycastInformation Hit(PhysicsParent pp, Vec2 origin, Vec2 direction, Fix near, Fix far, int layer)
        => new RaycastInformation { pp = pp, nearDist = near, farDist = far, nearPos = origin + direction * near, farPos = origin + direction * far, layer = layer, hit = true };
    public static implicit operator bool(RaycastInformation info) => info.hit;
}

public interface ICollisionCallback { void OnCollide(CollisionInformation collision); }

/// <summary>Colliders of one shape, with their bodies and owners in parallel arrays.</summary>
public class ColliderList<T> where T : struct
{
    public T[] colliders = new T[8];
    public PhysicsBody[] physicsBodies = new PhysicsBody[8];
    public PhysicsParent[] physicsParents = new PhysicsParent[8];
    internal IPhysicsCollider[] owners = new IPhysicsCollider[8];
    public int Count;
    public int ColliderIndex(int instanceId) { for (int i = 0; i < Count; i++) if (physicsParents[i].instanceId == instanceId) return i; return -1; }
    public bool ContainsParent(int instanceId) => ColliderIndex(instanceId) >= 0;
    internal int Add(IPhysicsCollider owner, T collider, PhysicsBody body, PhysicsParent parent)
    {
        if (Count == colliders.Length)
        {
            Array.Resize(ref colliders, Count * 2); Array.Resize(ref physicsBodies, Count * 2);
            Array.Resize(ref physicsParents, Count * 2); Array.Resize(ref owners, Count * 2);
        }
        colliders[Count] = collider; physicsBodies[Count] = body; physicsParents[Count] = parent; owners[Count] = owner;
        return Count++;
    }
    internal void Remove(int instanceId)
    {
        int i = ColliderIndex(instanceId);
        if (i < 0) return;
        Count--;
        colliders[i] = colliders[Count]; physicsBodies[i] = physicsBodies[Count]; physicsParents[i] = physicsParents[Count]; owners[i] = owners[Count];
        owners[Count] = null;
    }
}

/// <summary>Several colliders moving as one body.</summary>
public class CompositeBody
{
    public Vec2 position;
    public PhysicsBody combinedBody = PhysicsBody.Default();
    public List<int> roundedRectIds = new List<int>(), circleIds = new List<int>(), boxIds = new List<int>();
    public bool IsDestroyed;
    public static CompositeBody CreateNewComposite(List<CompositeBody> composites)
    {
        var body = new CompositeBody();
        composites.Add(body);
        return body;
    }
    public void Reset()
    {
        roundedRectIds.Clear(); circleIds.Clear(); boxIds.Clear();
        combinedBody = PhysicsBody.Default();
        IsDestroyed = true;
    }
}

public struct BeamBody
{
    public int id, ownerId;
    public Vec2 position, direction;
    public Fix distance, scale, timePassed;
    public StickyRoundedRectangle ground;
}

public class DetPhysics : MonoBehaviour
{
    static DetPhysics current;
    /// <summary>The level's physics; none once its level is gone.</summary>
    public static DetPhysics Get() => current == null ? null : current;

    public ColliderList<Circle> circles = new ColliderList<Circle>();
    public ColliderList<Box> boxes = new ColliderList<Box>();
    public ColliderList<RoundedRect> roundedRects = new ColliderList<RoundedRect>();
    [SerializeField] List<CompositeBody> composites = new List<CompositeBody>();
    public Fix gravityAccel = (Fix)(-40L);
    static int nextId = 1;

    // Beams: bodies cast this frame, their reflection state and what they hit.
    public BeamBody[] beamBodies = new BeamBody[64];
    public BeamObject beamObjectPrefab;
    public Fix beamWidth = (Fix)1L;
    public AnimationCurveFixed beamWidthAnim = new AnimationCurveFixed(new Vec2(Fix.Zero, Fix.One));
    [SerializeField] int beamsThisFrame;
    // Beams pass through the weapon layer: explosions and the beam objects themselves.
    [SerializeField] LayerMask beamHitMask = ~LayerMask.GetMask("weapon");
    [SerializeField] Fix maxBeamDistance = (Fix)100L;
    [SerializeField] bool[] beamIsReflected = new bool[64];
    [SerializeField] Fix[] beamReflectionDistance = new Fix[64];
    [SerializeField] FixTransform[] beamRaycastHitRRs = new FixTransform[64];
    readonly List<BeamObject> beamObjects = new List<BeamObject>();
    /// <summary>Bodies integrated this step; Simulate resets it first.</summary>
    [SerializeField] int bbCount;

    void Awake() { current = this; }
    internal static int NewId() => nextId++;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Simulate(Fix deltaTime)
    {
        bbCount = 0;
        SyncAllPhysicsObjectsToFixTransformPosition();
        Integrate(circles, deltaTime, (ref Circle c, Vec2 d, Fix r) => c.center += d);
        Integrate(boxes, deltaTime, (ref Box c, Vec2 d, Fix r) => { c.center += d; c.SetRotation(r); });
        Integrate(roundedRects, deltaTime, (ref RoundedRect c, Vec2 d, Fix r) => { c.box.center += d; c.SetRotation(r); });
        foreach (CompositeBody composite in composites.ToArray())
        {
            if (composite.IsDestroyed) { composites.Remove(composite); continue; }
            ref PhysicsBody b = ref composite.combinedBody;
            if (b.inverseMass > Fix.Zero) b.velocity = (b.velocity + new Vec2(Fix.Zero, gravityAccel * b.gravityScale) * deltaTime) * b.airDrag;
            composite.position += b.velocity * deltaTime;
            b.orientation += b.angularVelocity * deltaTime;
            b.angularVelocity *= b.rotationalDrag;
            SynCompositeToFixTransAndRelativeValues(composite);
        }
        Collide();
        WriteBack();
        UpdateBeams();
    }

    delegate void Mover<T>(ref T collider, Vec2 displacement, Fix rotation);
    void Integrate<T>(ColliderList<T> list, Fix dt, Mover<T> move) where T : struct
    {
        for (int i = 0; i < list.Count; i++)
        {
            ref PhysicsBody b = ref list.physicsBodies[i];
            if (b.IsComposite() || !Live(list.owners[i])) continue;
            bbCount++;
            if (b.inverseMass > Fix.Zero)
                b.velocity = (b.velocity + new Vec2(Fix.Zero, gravityAccel * b.gravityScale) * dt + b.force * b.inverseMass * dt) * b.airDrag;
            b.force = Vec2.zero;
            b.orientation += b.angularVelocity * dt;
            b.angularVelocity *= b.rotationalDrag;
            move(ref list.colliders[i], b.velocity * dt, b.orientation);
        }
    }

    static bool Live(IPhysicsCollider c) => c != null && !c.IsDestroyed && c.enabled && ((Component)c).gameObject.activeInHierarchy;

    /// <summary>Each collider takes the position and rotation of its FixTransform.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncAllPhysicsObjectsToFixTransformPosition()
    {
        for (int i = 0; i < circles.Count; i++) { FixTransform t = circles.physicsParents[i].fixTrans; if (t != null && !circles.physicsBodies[i].IsComposite()) { circles.colliders[i].center = t.position; circles.physicsBodies[i].orientation = t.rotation; } }
        for (int i = 0; i < boxes.Count; i++) { FixTransform t = boxes.physicsParents[i].fixTrans; if (t != null && !boxes.physicsBodies[i].IsComposite()) { boxes.colliders[i].center = t.position; boxes.colliders[i].SetRotation(t.rotation); boxes.physicsBodies[i].orientation = t.rotation; } }
        for (int i = 0; i < roundedRects.Count; i++) { FixTransform t = roundedRects.physicsParents[i].fixTrans; if (t != null && !roundedRects.physicsBodies[i].IsComposite()) { roundedRects.colliders[i].box.center = t.position; roundedRects.colliders[i].SetRotation(t.rotation); roundedRects.physicsBodies[i].orientation = t.rotation; } }
    }

    void WriteBack()
    {
        for (int i = 0; i < circles.Count; i++) { FixTransform t = circles.physicsParents[i].fixTrans; if (t != null) { t.position = circles.colliders[i].center; t.rotation = circles.physicsBodies[i].orientation; } }
        for (int i = 0; i < boxes.Count; i++) { FixTransform t = boxes.physicsParents[i].fixTrans; if (t != null) { t.position = boxes.colliders[i].center; t.rotation = boxes.physicsBodies[i].orientation; } }
        for (int i = 0; i < roundedRects.Count; i++) { FixTransform t = roundedRects.physicsParents[i].fixTrans; if (t != null) { t.position = roundedRects.colliders[i].box.center; t.rotation = roundedRects.physicsBodies[i].orientation; } }
    }

    /// <summary>Places a composite's parts from its pose and relative offsets.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SynCompositeToFixTransAndRelativeValues(CompositeBody b)
    {
        Vec2 right = new Vec2(b.combinedBody.orientation);
        foreach (int id in b.roundedRectIds) { int i = roundedRects.ColliderIndex(id); if (i < 0) continue; roundedRects.colliders[i].box.center = b.position + Vec2.ComplexMul(right, roundedRects.physicsBodies[i].relativePos); roundedRects.physicsBodies[i].orientation = b.combinedBody.orientation + roundedRects.physicsBodies[i].relativeOrientation; roundedRects.colliders[i].SetRotation(roundedRects.physicsBodies[i].orientation); }
        foreach (int id in b.circleIds) { int i = circles.ColliderIndex(id); if (i < 0) continue; circles.colliders[i].center = b.position + Vec2.ComplexMul(right, circles.physicsBodies[i].relativePos); }
        foreach (int id in b.boxIds) { int i = boxes.ColliderIndex(id); if (i < 0) continue; boxes.colliders[i].center = b.position + Vec2.ComplexMul(right, boxes.physicsBodies[i].relativePos); boxes.physicsBodies[i].orientation = b.combinedBody.orientation + boxes.physicsBodies[i].relativeOrientation; boxes.colliders[i].SetRotation(boxes.physicsBodies[i].orientation); }
    }

    /// <summary>A registered collider in a uniform view for the pair loop.</summary>
    struct Entry { public IPhysicsCollider owner; public Box box; public Fix radius; public int layer; public int kind, index; public PhysicsParent pp; }

    IEnumerable<Entry> Entries()
    {
        for (int i = 0; i < circles.Count; i++) if (Live(circles.owners[i])) yield return new Entry { owner = circles.owners[i], box = new Box { center = circles.colliders[i].center, right = Vec2.right }, radius = circles.colliders[i].radius, layer = circles.colliders[i].layer, kind = 0, index = i, pp = circles.physicsParents[i] };
        for (int i = 0; i < boxes.Count; i++) if (Live(boxes.owners[i])) yield return new Entry { owner = boxes.owners[i], box = boxes.colliders[i], radius = Fix.Zero, layer = boxes.colliders[i].layer, kind = 1, index = i, pp = boxes.physicsParents[i] };
        for (int i = 0; i < roundedRects.Count; i++) if (Live(roundedRects.owners[i])) yield return new Entry { owner = roundedRects.owners[i], box = roundedRects.colliders[i].box, radius = roundedRects.colliders[i].radius, layer = roundedRects.colliders[i].layer, kind = 2, index = i, pp = roundedRects.physicsParents[i] };
    }

    ref PhysicsBody BodyOf(Entry e)
    {
        if (e.kind == 0) return ref circles.physicsBodies[e.index];
        if (e.kind == 1) return ref boxes.physicsBodies[e.index];
        return ref roundedRects.physicsBodies[e.index];
    }
    /// <summary>The body that answers a collision: a composite's member answers with the whole composite.</summary>
    ref PhysicsBody SolidOf(Entry e)
    {
        ref PhysicsBody b = ref BodyOf(e);
        if (b.IsComposite()) return ref b.compositeParent.combinedBody;
        return ref b;
    }
    void Move(Entry e, Vec2 by)
    {
        CompositeBody parent = BodyOf(e).compositeParent;
        if (parent != null) { parent.position += by; SynCompositeToFixTransAndRelativeValues(parent); return; }
        if (e.kind == 0) circles.colliders[e.index].center += by;
        else if (e.kind == 1) boxes.colliders[e.index].center += by;
        else roundedRects.colliders[e.index].box.center += by;
    }

    /// <summary>Finds overlapping pairs, separates solid ones and reports each pair to both sides.</summary>
    void Collide()
    {
        Entry[] all = Entries().ToArray();
        for (int i = 0; i < all.Length; i++)
            for (int j = i + 1; j < all.Length; j++)
            {
                Entry a = all[i], b = all[j];
                if (a.pp.instanceId == b.pp.instanceId || BodyOf(a).SameCompositeAs(BodyOf(b))) continue;
                if (!Geometry.Overlap(a.box, a.radius, b.box, b.radius, out Vec2 normal, out Fix depth)) continue;
                if (!PrepareCollisionCallBacks(a.pp, b.pp)) continue;
                ref PhysicsBody ba = ref SolidOf(a);
                ref PhysicsBody bb = ref SolidOf(b);
                Fix total = ba.inverseMass + bb.inverseMass;
                if (total > Fix.Zero && a.owner.IsSolid && b.owner.IsSolid)
                {
                    Move(a, -normal * (depth * ba.inverseMass / total));
                    Move(b, normal * (depth * bb.inverseMass / total));
                    Fix closing = Vec2.Dot(bb.velocity - ba.velocity, normal);
                    if (closing < Fix.Zero)
                    {
                        Fix bounce = Fix.Max(ba.bounciness, bb.bounciness);
                        Vec2 impulse = normal * (-(Fix.One + bounce) * closing / total);
                        ba.velocity -= impulse * ba.inverseMass;
                        bb.velocity += impulse * bb.inverseMass;
                    }
                }
                Vec2 contact = b.box.center - normal * b.radius;
                Report(a, b, contact, normal);
                Report(b, a, contact, -normal);
            }
    }

    static void Report(Entry self, Entry other, Vec2 contact, Vec2 normal)
    {
        var info = new CollisionInformation { colliderPP = other.pp, contactPoint = contact, normal = normal, layer = other.layer };
        foreach (ICollisionCallback callback in self.owner.Callbacks.ToArray())
            if (!(callback is UnityEngine.Object o) || o != null) callback.OnCollide(info);
    }

    /// <summary>Whether a pair's collision goes on to the solver and the callbacks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PrepareCollisionCallBacks(PhysicsParent p1, PhysicsParent p2) => true;

    // --- registration ---
    internal int Register(IPhysicsCollider owner)
    {
        int id = NewId();
        var pp = new PhysicsParent { instanceId = id, fixTrans = ((Component)owner).GetComponent<FixTransform>(), monoUpdatable = (MonoUpdatable)owner };
        PhysicsBody body = PhysicsBody.Default();
        body.orientation = pp.fixTrans != null ? pp.fixTrans.rotation : Fix.Zero;
        int layer = ((Component)owner).gameObject.layer;
        Vec2 at = pp.fixTrans != null ? pp.fixTrans.position : Vec2.zero;
        switch (owner)
        {
            case DPhysicsCircle c: circles.Add(owner, new Circle { center = at, radius = c.radius * c.Scale, layer = layer }, body, pp); break;
            case DPhysicsBox b: boxes.Add(owner, new Box { center = at, extents = b.CalcExtents(), right = new Vec2(body.orientation), layer = layer }, body, pp); break;
            case DPhysicsRoundedRect r: roundedRects.Add(owner, new RoundedRect { box = new Box { center = at, extents = r.CalcExtents(), right = new Vec2(body.orientation) }, radius = r.radius * r.Scale, layer = layer }, body, pp); break;
        }
        return id;
    }
    internal void Unregister(IPhysicsCollider owner, int id)
    {
        circles.Remove(id); boxes.Remove(id); roundedRects.Remove(id);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyRoundedRect(PhysicsParent physicsParent) => roundedRects.Remove(physicsParent.instanceId);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveCircleFromComposite(int id, CompositeBody b) => DetachFromComposite(circles, b.circleIds, id, b);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveBoxFromComposite(int id, CompositeBody b) => DetachFromComposite(boxes, b.boxIds, id, b);
    void DetachFromComposite<T>(ColliderList<T> list, List<int> ids, int id, CompositeBody body) where T : struct
    {
        ids.Remove(id);
        int i = list.ColliderIndex(id);
        if (i < 0) return;
        list.physicsBodies[i].compositeParent = null;
        list.physicsBodies[i].velocity = body.combinedBody.velocity;
    }

    // --- queries ---
    static bool InMask(LayerMask mask, int layer) => (mask.value & (1 << layer)) != 0;

    /// <summary>Rounded rectangles that overlap the circle; their owners fill hits, the count is returned.</summary>
    public int circleCastRoundedRect(Vec2 position, Fix radius, ref PhysicsParent[] hits)
    {
        int n = 0;
        for (int i = 0; i < roundedRects.Count && n < hits.Length; i++)
            if (Live(roundedRects.owners[i]) && Geometry.DistanceToRoundedRect(roundedRects.colliders[i], position) <= radius)
                hits[n++] = roundedRects.physicsParents[i];
        return n;
    }
    /// <summary>Circles on the mask's layers that overlap the circle.</summary>
    public int circleCastCircles(Vec2 position, Fix radius, LayerMask mask, ref PhysicsParent[] hits)
    {
        int n = 0;
        for (int i = 0; i < circles.Count && n < hits.Length; i++)
            if (Live(circles.owners[i]) && InMask(mask, circles.colliders[i].layer) && Vec2.Distance(circles.colliders[i].center, position) <= radius + circles.colliders[i].radius)
                hits[n++] = circles.physicsParents[i];
        return n;
    }
    /// <summary>The rounded rectangle that holds the point, if any.</summary>
    public RaycastInformation PointCheckAllRoundedRects(Vec2 point)
    {
        for (int i = 0; i < roundedRects.Count; i++)
            if (Live(roundedRects.owners[i]) && Geometry.DistanceToRoundedRect(roundedRects.colliders[i], point) <= Fix.Zero)
                return RaycastInformation.Hit(roundedRects.physicsParents[i], point, Vec2.zero, Fix.Zero, Fix.Zero, roundedRects.colliders[i].layer);
        return RaycastInformation.Empty();
    }

    IEnumerable<RaycastInformation> Ray(Vec2 origin, Vec2 direction, Fix maxDistance, LayerMask? mask, bool roundedOnly)
    {
        for (int i = 0; i < roundedRects.Count; i++)
        {
            if (!Live(roundedRects.owners[i]) || mask.HasValue && !InMask(mask.Value, roundedRects.colliders[i].layer)) continue;
            RoundedRect rr = roundedRects.colliders[i];
            if (Geometry.RayRoundedRect(origin, direction, rr, out Fix near, out Fix far) && near <= maxDistance)
                yield return RaycastInformation.Hit(roundedRects.physicsParents[i], origin, direction, Fix.Max(Fix.Zero, near), far, rr.layer);
        }
        if (roundedOnly) yield break;
        for (int i = 0; i < circles.Count; i++)
        {
            if (!Live(circles.owners[i]) || mask.HasValue && !InMask(mask.Value, circles.colliders[i].layer)) continue;
            if (Geometry.RayCircle(origin, direction, circles.colliders[i].center, circles.colliders[i].radius, out Fix near, out Fix far) && near <= maxDistance)
                yield return RaycastInformation.Hit(circles.physicsParents[i], origin, direction, Fix.Max(Fix.Zero, near), far, circles.colliders[i].layer);
        }
        for (int i = 0; i < boxes.Count; i++)
        {
            if (!Live(boxes.owners[i]) || mask.HasValue && !InMask(mask.Value, boxes.colliders[i].layer)) continue;
            var rr = new RoundedRect { box = boxes.colliders[i] };
            if (Geometry.RayRoundedRect(origin, direction, rr, out Fix near, out Fix far) && near <= maxDistance)
                yield return RaycastInformation.Hit(boxes.physicsParents[i], origin, direction, Fix.Max(Fix.Zero, near), far, boxes.colliders[i].layer);
        }
    }
    static RaycastInformation Closest(IEnumerable<RaycastInformation> hits)
    {
        RaycastInformation best = RaycastInformation.Empty();
        foreach (RaycastInformation h in hits) if (!best || h.nearDist < best.nearDist) best = h;
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public RaycastInformation RaycastToClosest(Vec2 origin, Vec2 direction, Fix maxDistance, LayerMask mask) => Closest(Ray(origin, direction, maxDistance, mask, false));
    /// <summary>Three parallel rays, the centre one and one on each side at the radius: what the first of them meets.</summary>
    public RaycastInformation RaycastToClosestTriple(Vec2 origin, Vec2 direction, Fix maxDistance, LayerMask mask, Fix radius)
    {
        Vec2 side = Vec2.NormalizedSafe(new Vec2(-direction.y, direction.x)) * radius;
        return Closest(new[] { origin, origin + side, origin - side }.SelectMany(o => Ray(o, direction, maxDistance, mask, false)));
    }
    public RaycastInformation RaycastToClosestRoundedRect(Vec2 origin, Vec2 direction, Fix maxDistance) => Closest(Ray(origin, direction, maxDistance, null, true));
    public void RaycastAll(Vec2 origin, Vec2 direction, Fix maxDistance, LayerMask mask, List<RaycastInformation> hits)
        => hits.AddRange(Ray(origin, direction, maxDistance, mask, false).OrderBy(h => h.nearDist));

    // --- beams ---
    public int AddBeamBody(BeamBody body)
    {
        if (beamsThisFrame == beamBodies.Length) Array.Resize(ref beamBodies, beamBodies.Length * 2);
        beamBodies[beamsThisFrame] = body;
        return beamsThisFrame++;
    }
    /// <summary>Casts every beam body of this frame against the beam hit mask, lays a beam object along each (the rest of the pool goes inactive) and then clears the list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBeams()
    {
        for (int i = 0; i < beamsThisFrame; i++) RaycastBeam(i);
        for (int i = 0; i < Math.Max(beamsThisFrame, beamObjects.Count); i++)
        {
            if (i == beamObjects.Count) beamObjects.Add(FixTransform.InstantiateFixed(beamObjectPrefab, beamBodies[i].position));
            beamObjects[i].gameObject.SetActive(i < beamsThisFrame);
            if (i >= beamsThisFrame) continue;
            BeamBody body = beamBodies[i];
            beamObjects[i].PlayerOwnerId = body.ownerId;
            beamObjects[i].SetDimensions(body.id, body.position, body.direction, body.distance, beamWidth * body.scale * beamWidthAnim.Evaluate(body.timePassed));
        }
        beamsThisFrame = 0;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaycastBeam(int ind)
    {
        if (beamIsReflected.Length <= ind) { Array.Resize(ref beamIsReflected, beamBodies.Length); Array.Resize(ref beamReflectionDistance, beamBodies.Length); Array.Resize(ref beamRaycastHitRRs, beamBodies.Length); }
        BeamBody body = beamBodies[ind];
        RaycastInformation hit = RaycastToClosest(body.position, body.direction, maxBeamDistance, beamHitMask);
        beamBodies[ind].distance = hit ? hit.nearDist : maxBeamDistance;
        beamIsReflected[ind] = false;
        beamReflectionDistance[ind] = beamBodies[ind].distance;
        beamRaycastHitRRs[ind] = hit ? hit.pp.fixTrans : null;
    }
}

public static class Raycast
{
    /// <summary>Ray against a rounded rectangle: the distances where it enters and leaves.</summary>
    public static bool RayCastRoundedRect(Vec2 origin, Vec2 direction, RoundedRect rr, ref Fix near, ref Fix far)
    {
        if (!Geometry.RayRoundedRect(origin, direction, rr, out Fix n, out Fix f)) return false;
        near = n; far = f;
        return true;
    }
}

public interface IPhysicsCollider
{
    bool enabled { get; set; }
    bool IsDestroyed { get; }
    bool initHasBeenCalled { get; }
    Shape shape { get; }
    Fix Scale { get; set; }
    Vec2 position { get; set; }
    Fix rotation { get; set; }
    Vec2 right { get; set; }
    Vec2 velocity { get; set; }
    Fix angularVelocity { get; set; }
    Fix inverseMass { get; set; }
    PhysicsBody GetBody();
    PhysicsParent GetPhysicsParent();
    bool IsComposite();
    void UpdatePhysicsPositions();
    void SetRelativePositionOfChildBody(Vec2 relativePos, Vec2 relativeRightVector);
    void SetRelativeOrientationOfChildBody(Fix rotation);
    /// <summary>Whether the solver separates this collider from others (a trigger only reports).</summary>
    bool IsSolid { get; }
    List<ICollisionCallback> Callbacks { get; }
}

/// <summary>The shared part of the three collider components: registration and access to the world's arrays.</summary>
public abstract class DPhysicsShape : MonoUpdatable, IPhysicsCollider
{
    public bool initHasBeenCalled { get; protected set; }
    public bool manuallyCallInit;
    public Fix MinScale = (Fix)0.01m;
    [SerializeField] Fix scale = Fix.One;
    public PhysicsParent pp;
    public bool isTrigger;
    readonly List<ICollisionCallback> callbacks = new List<ICollisionCallback>();
    // State kept while not registered; registration copies it into the world.
    PhysicsBody pending = PhysicsBody.Default();

    public abstract Shape shape { get; }
    public bool IsSolid => !isTrigger;
    public List<ICollisionCallback> Callbacks => callbacks;
    public void RegisterCollisionCallback(ICollisionCallback callback) { if (!callbacks.Contains(callback)) callbacks.Add(callback); }

    protected void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init() { if (!manuallyCallInit) Initialize(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Initialize()
    {
        if (initHasBeenCalled || DetPhysics.Get() == null) return;
        int id = DetPhysics.Get().Register(this);
        pp = new PhysicsParent { instanceId = id, fixTrans = GetComponent<FixTransform>(), monoUpdatable = this };
        initHasBeenCalled = true;
        PhysicsBody body = pending; body.orientation = Fix.Zero;
        if (pp.fixTrans != null) body.orientation = pp.fixTrans.rotation;
        Ref() = body;
        UpdateShape();
    }
    public override void UpdateSim(Fix simDeltaTime) { }
    public override void OnDestroyUpdatable() { if (initHasBeenCalled) DetPhysics.Get()?.Unregister(this, pp.instanceId); }

    protected abstract int Index();
    protected abstract ref PhysicsBody BodyRef(int index);
    protected abstract void UpdateShape();
    protected abstract Vec2 Center { get; set; }
    ref PhysicsBody Ref()
    {
        int i = initHasBeenCalled ? Index() : -1;
        if (i < 0) return ref pending;
        return ref BodyRef(i);
    }

    public PhysicsParent GetPhysicsParent() => pp;
    public PhysicsBody GetBody() => Ref();
    public bool IsComposite() => Ref().IsComposite();
    public Fix Scale { get => scale; set { scale = Fix.Max(MinScale, value); if (initHasBeenCalled) UpdateShape(); } }
    public Vec2 position
    {
        get { FixTransform t = GetComponent<FixTransform>(); return initHasBeenCalled && Index() >= 0 ? Center : t != null ? t.position : Vec2.zero; }
        set { FixTransform t = GetComponent<FixTransform>(); if (t != null) t.position = value; if (initHasBeenCalled && Index() >= 0) Center = value; }
    }
    public Fix rotation
    {
        get => initHasBeenCalled ? Ref().orientation : GetComponent<FixTransform>()?.rotation ?? Fix.Zero;
        set { Ref().orientation = value; FixTransform t = GetComponent<FixTransform>(); if (t != null) t.rotation = value; if (initHasBeenCalled) UpdateShape(); }
    }
    public Vec2 right { get => new Vec2(rotation); set => rotation = Fix.Atan2(value.y, value.x); }
    public Vec2 up => Vec2.MulByI(right);
    public Vec2 velocity { get => Ref().velocity; set => Ref().velocity = value; }
    public Fix angularVelocity { get => Ref().angularVelocity; set => Ref().angularVelocity = value; }
    public Fix inverseMass { get => Ref().inverseMass; set => Ref().inverseMass = value; }
    internal ref PhysicsBody Body => ref Ref();

    /// <summary>Copies the FixTransform's pose into the collider.</summary>
    public void UpdatePhysicsPositions()
    {
        if (!initHasBeenCalled || Index() < 0) return;
        FixTransform t = GetComponent<FixTransform>();
        if (t == null) return;
        Center = t.position;
        Ref().orientation = t.rotation;
        UpdateShape();
    }
    public void UpdateLayer() { if (initHasBeenCalled) UpdateShape(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    /// <summary>Places a composite member: its offset and its right vector, both in the composite's frame.</summary>
    public virtual void SetRelativePositionOfChildBody(Vec2 relativePos, Vec2 relativeRightVector)
    {
        Ref().relativePos = relativePos;
        Ref().relativeOrientation = Fix.Atan2(relativeRightVector.y, relativeRightVector.x);
        CompositeBody parent = Ref().compositeParent;
        if (parent != null) position = parent.position + Vec2.ComplexMul(new Vec2(parent.combinedBody.orientation), relativePos);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetRelativeOrientationOfChildBody(Fix rotation)
    {
        Ref().relativeOrientation = rotation;
        CompositeBody parent = Ref().compositeParent;
        if (parent != null) this.rotation = parent.combinedBody.orientation + rotation;
    }
}

public class DPhysicsCircle : DPhysicsShape
{
    public Fix radius = Fix.One;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SetRelativePositionOfChildBody(Vec2 relativePos, Vec2 relativeRightVector) => base.SetRelativePositionOfChildBody(relativePos, relativeRightVector);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SetRelativeOrientationOfChildBody(Fix rotation) => base.SetRelativeOrientationOfChildBody(rotation);
    public override Shape shape => Shape.Circle;
    protected override int Index() => DetPhysics.Get() == null ? -1 : DetPhysics.Get().circles.ColliderIndex(pp.instanceId);
    protected override ref PhysicsBody BodyRef(int i) => ref DetPhysics.Get().circles.physicsBodies[i];
    protected override Vec2 Center { get => DetPhysics.Get().circles.colliders[Index()].center; set => DetPhysics.Get().circles.colliders[Index()].center = value; }
    protected override void UpdateShape()
    {
        int i = Index(); if (i < 0) return;
        ref Circle c = ref DetPhysics.Get().circles.colliders[i];
        c.radius = radius * Scale; c.layer = gameObject.layer;
    }
}

public class DPhysicsBox : DPhysicsShape
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Initialize() => base.Initialize();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SetRelativePositionOfChildBody(Vec2 relativePos, Vec2 relativeRightVector) => base.SetRelativePositionOfChildBody(relativePos, relativeRightVector);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SetRelativeOrientationOfChildBody(Fix rotation) => base.SetRelativeOrientationOfChildBody(rotation);
    [SerializeField] Vec2 extents = new Vec2(Fix.One / 2, Fix.One / 2);
    public override Shape shape => Shape.Box;
    public Box physicsBox => initHasBeenCalled && Index() >= 0 ? DetPhysics.Get().boxes.colliders[Index()] : new Box { center = position, extents = CalcExtents(), right = right };
    public Vec2 CalcExtents() => extents * Scale;
    public void SetExtents(Vec2 halfExtents) { extents = halfExtents; if (initHasBeenCalled) UpdateShape(); }
    protected override int Index() => DetPhysics.Get() == null ? -1 : DetPhysics.Get().boxes.ColliderIndex(pp.instanceId);
    protected override ref PhysicsBody BodyRef(int i) => ref DetPhysics.Get().boxes.physicsBodies[i];
    protected override Vec2 Center { get => DetPhysics.Get().boxes.colliders[Index()].center; set => DetPhysics.Get().boxes.colliders[Index()].center = value; }
    protected override void UpdateShape()
    {
        int i = Index(); if (i < 0) return;
        ref Box b = ref DetPhysics.Get().boxes.colliders[i];
        b.extents = CalcExtents(); b.SetRotation(DetPhysics.Get().boxes.physicsBodies[i].orientation); b.layer = gameObject.layer;
    }
}

public class DPhysicsRoundedRect : DPhysicsShape
{
    public Fix radius = (Fix)0.5m;
    [SerializeField] Vec2 extents = new Vec2(Fix.One, Fix.One / 2);
    public override Shape shape => Shape.RoundedRect;
    public override void OnDestroyUpdatable() { if (initHasBeenCalled) DetPhysics.Get()?.DestroyRoundedRect(pp); }
    public Vec2 CalcExtents() => extents * Scale;
    public void SetExtents(Vec2 halfExtents) { extents = halfExtents; if (initHasBeenCalled) UpdateShape(); }
    public RoundedRect GetRoundedRect() => initHasBeenCalled && Index() >= 0 ? DetPhysics.Get().roundedRects.colliders[Index()]
        : new RoundedRect { box = new Box { center = position, extents = CalcExtents(), right = right }, radius = radius * Scale, layer = gameObject.layer };
    protected override int Index() => DetPhysics.Get() == null ? -1 : DetPhysics.Get().roundedRects.ColliderIndex(pp.instanceId);
    protected override ref PhysicsBody BodyRef(int i) => ref DetPhysics.Get().roundedRects.physicsBodies[i];
    protected override Vec2 Center { get => DetPhysics.Get().roundedRects.colliders[Index()].box.center; set => DetPhysics.Get().roundedRects.colliders[Index()].box.center = value; }
    protected override void UpdateShape()
    {
        int i = Index(); if (i < 0) return;
        ref RoundedRect r = ref DetPhysics.Get().roundedRects.colliders[i];
        r.box.extents = CalcExtents(); r.radius = radius * Scale; r.SetRotation(DetPhysics.Get().roundedRects.physicsBodies[i].orientation); r.layer = gameObject.layer;
    }
}

/// <summary>A simulated rigid body: its mass and materials, on top of the collider beside it.</summary>
public class BoplBody : MonoUpdatable
{
    [SerializeField] Fix mass = Fix.One;
    [SerializeField] Fix prevScale = Fix.One;
    public Fix gravityScale = Fix.One;
    public Fix airFriction01 = (Fix)0.995m;
    public Fix rotationalDrag01 = (Fix)0.98m;
    public Fix bounciness, friction = (Fix)0.5m, dynamicFriction = (Fix)0.3m, momentOfInertia = Fix.One;
    public Fix StartingMass => mass;
    public Vec2 StartVelocity;
    public Fix StartAngularVelocity;
    public bool HasBeenInitialized { get; private set; }
    bool held;
    DPhysicsShape shapeCache;

    DPhysicsShape Shape => shapeCache != null ? shapeCache : shapeCache = GetComponent<DPhysicsShape>();
    void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init()
    {
        DPhysicsShape shape = Shape;
        if (shape == null) return;
        shape.Initialize();
        ref PhysicsBody b = ref shape.Body;
        b.inverseMass = mass <= Fix.Zero ? Fix.Zero : Fix.One / mass;
        b.inverseMomentOfInertia = momentOfInertia <= Fix.Zero || mass <= Fix.Zero ? Fix.Zero : Fix.One / momentOfInertia;
        b.gravityScale = gravityScale; b.airDrag = airFriction01; b.rotationalDrag = rotationalDrag01; b.bounciness = bounciness;
        b.velocity = StartVelocity; b.angularVelocity = StartAngularVelocity;
        prevScale = shape.Scale;
        HasBeenInitialized = true;
    }
    /// <summary>Keeps the solver's gravity and drag in step with the public settings, and the mass with the collider's scale.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime)
    {
        if (!HasBeenInitialized) return;
        ref PhysicsBody b = ref Shape.Body;
        // Loose bodies that leave the level are gone.
        if (b.inverseMass > Fix.Zero && SceneBounds.OutOfLevel(position)) { Updater.DestroyFix(gameObject); return; }
        b.gravityScale = gravityScale; b.airDrag = airFriction01; b.rotationalDrag = rotationalDrag01;
        Fix scale = Shape.Scale;
        if (scale != prevScale && b.inverseMass > Fix.Zero && prevScale > Fix.Zero)
            b.inverseMass = b.inverseMass * (prevScale * prevScale) / (scale * scale);
        prevScale = scale;
    }

    public Vec2 position
    {
        get { FixTransform t = GetComponent<FixTransform>(); return t != null ? t.position : Shape.position; }
        set { FixTransform t = GetComponent<FixTransform>(); if (t != null) t.position = value; }
    }
    public Fix rotation
    {
        get { FixTransform t = GetComponent<FixTransform>(); return t != null ? t.rotation : Shape.rotation; }
        set { FixTransform t = GetComponent<FixTransform>(); if (t != null) t.rotation = value; if (Shape != null && Shape.initHasBeenCalled) Shape.rotation = value; }
    }
    public Vec2 right => new Vec2(rotation);
    public Vec2 up => Vec2.MulByI(right);
    public Vec2 velocity { get => Shape.velocity; set => Shape.velocity = value; }
    public Fix angularVelocity { get => Shape.angularVelocity; set => Shape.angularVelocity = value; }
    public Fix InverseMass { get => Shape.inverseMass; set => Shape.inverseMass = value; }
    public Fix Scale => Shape == null ? Fix.One : Shape.Scale;
    /// <summary>A copy starts with the live mass and motion of the body it copies.</summary>
    public void StartFrom(BoplBody source)
    {
        mass = source.InverseMass > Fix.Zero ? Fix.One / source.InverseMass : Fix.Zero;
        StartVelocity = source.velocity; StartAngularVelocity = source.angularVelocity;
    }
    public bool IsBeingHeld() => held;
    public void Drop() { held = false; }
    public void AddForce(Vec2 force, ForceMode2D mode)
    {
        if (mode == ForceMode2D.Impulse) velocity += force * InverseMass;
        else Shape.Body.force += force;
    }
}
