/*
 * Implements a glue projectile that flies under gravity, sticks to the first rigid surface, player
 * or loose body in its path, and then rides along that surface or body. Two Harmony prefixes send
 * physics contacts and duplication effects for blobs into GlueBlob.Hit and GlueBlob.Duplicate
 * instead of the game's own handling. While in flight, Sweep casts ahead each tick; once landed on
 * a surface, the blob re-anchors to the surface every tick and, every sixth tick, joins
 * neighbouring surfaces and attaches nearby items through GlueRigid and GlueHold. All blobs share
 * the static Active list and a per-tick candidate cache, and Reset clears these together with the
 * GlueRigid and GlueHold state.
 */
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace BoplArsenal;
/// <summary>
/// Returning false from a Harmony prefix skips the original method, so a contact involving a blob
/// never reaches the default callback preparation.
/// </summary>
[HarmonyPatch(typeof(DetPhysics), nameof(DetPhysics.PrepareCollisionCallBacks))]
static class GlueContacts
{
    /// <summary>
    /// Priority.First makes this prefix run ahead of other prefixes on the same method.
    /// </summary>
    [HarmonyPriority(Priority.First)] static bool Prefix(PhysicsParent p1, PhysicsParent p2)
    {
        // Pairs where either side lacks a FixTransform go to the original method unchanged.
        if (!p1.fixTrans || !p2.fixTrans)
        { return true; }
        var blob1 = p1.fixTrans.GetComponent<GlueBlob>();
        var blob2 = p2.fixTrans.GetComponent<GlueBlob>();
        if (!blob1 && !blob2)
        { return true; }
        var status = p1.fixTrans.GetComponent<LivingStatus>();
        var status2 = p2.fixTrans.GetComponent<LivingStatus>();
        // A frozen projectile on either side swallows the contact entirely.
        if (status && status.FrozenProjectile || status2 && status2.FrozenProjectile)
        { return false; }
        // When both sides are blobs, only blob1's body is offered for parrying.
        var shot = (blob1 ? blob1 : blob2).GetComponent<BoplBody>();
        // An active ability that parries the shot consumes the contact before either blob reacts.
        foreach (var ability in ExpansionAbility.Active)
        { if (ability && ability.Parrying && ability.TryParry(shot)) { return false; } }
        // When two blobs touch, each call returns early because Hit ignores GlueBlob targets.
        if (blob1) { blob1.Hit(p2.fixTrans.gameObject); }
        if (blob2) { blob2.Hit(p1.fixTrans.gameObject); }
        return false;
    }
}
[HarmonyPatch(typeof(ShootDuplicator), "ApplyDuplicationEffect")]
static class DuplicateGlue
{
    /// <summary>
    /// Objects without a blob use the original duplication; blobs clone themselves and skip it.
    /// </summary>
    static bool Prefix(GameObject obj, bool forceSingleClone) { var blob = obj.GetComponent<GlueBlob>(); if (!blob) { return true; } blob.Duplicate(forceSingleClone); return false; }
}
public sealed class GlueBlob:MonoUpdatable,ICollisionCallback
{
    /// <summary>
    /// anchor is the transform behind Center; ground is the surface landed on; carried is the body
    /// ridden when there is no ground; local is the blob's perimeter fraction on ground;
    /// carriedOffset is the offset in the carried body's rotated frame; spent marks a consumed
    /// blob.
    /// </summary>
    static GameObject prefab;DPhysicsCircle shape;BoplBody body;SpriteRenderer image;GlueSurfaceVisual coating;FixTransform anchor;
    StickyRoundedRectangle ground;BoplBody carried;Fix local;Vec2 carriedOffset;Fix age;bool landed;bool spent;public int Owner;
    /// <summary>
    /// contacts is a reusable buffer that every circle cast on this blob fills.
    /// </summary>
    internal static readonly List<GlueBlob> Active=new List<GlueBlob>();PhysicsParent[] contacts=new PhysicsParent[32];
    static readonly List<MonoUpdatable> candidates=new List<MonoUpdatable>();static int candidateTick=-1,candidateCount=-1;
    /// <summary>
    /// Rebuilt only when the simulation tick or the updatable count changes, so all blobs share one
    /// filtered list per tick. It holds live, active players plus projectiles and bounce balls,
    /// excluding blobs and portals. Callers must not modify it.
    /// </summary>
    static List<MonoUpdatable> Candidates()
    {
        if(candidateTick==Updater.SimulationTicks&&candidateCount==Updater.updatables.Count){return candidates;}
        candidateTick=Updater.SimulationTicks;candidateCount=Updater.updatables.Count;candidates.Clear();
        foreach(var item in Updater.updatables)
        {
            var player=item as PlayerBody;var body=item as BoplBody;
            if(player!=null||body!=null)
            {
                if(!item.IsDestroyed&&item.gameObject.activeInHierarchy&&!item.GetComponent<GlueBlob>()&&!item.GetComponent<PortalGate>()
                    &&(player!=null||ExpansionActors.IsProjectile(body)||body.GetComponent<BounceBall>()))
                {candidates.Add(item);}
            }
        }
        return candidates;
    }
    public bool Landed=>landed;public Vec2 Center=>anchor.position;
    internal StickyRoundedRectangle Ground=>ground;internal Fix Radius=>(Fix)0.135m*shape.Scale;
    internal Fix EffectScale=>shape.Scale;
    /// <summary>
    /// Off a valid surface the width is the blob's diameter; on one it is capped by 85% of the
    /// perimeter, e.g. scale 1 and circumference 0.5 give min(0.72, 0.425) = 0.425.
    /// </summary>
    internal Fix SurfaceWidth=>!GlueRigid.Valid(ground)?Radius*(Fix)2:Fix.Min((Fix)0.72m*shape.Scale,ground.Circumference()*(Fix)0.85m);
    public override void Init() { }
    /// <summary>
    /// Builds the inactive template once and keeps it across scene loads; the HierarchyNumber
    /// values 1 to 4 set the order of the shape, body, projectile and blob components.
    /// </summary>
    static void EnsurePrefab()
    {
        if(prefab){return;}
        prefab=new GameObject("Glue blob");prefab.SetActive(false);prefab.layer=LayerMask.NameToLayer("item");prefab.AddComponent<FixTransform>();
        var shape=prefab.AddComponent<DPhysicsCircle>();shape.HierarchyNumber=1;shape.radius=(Fix)0.22m;var body=prefab.AddComponent<BoplBody>();
        body.HierarchyNumber=2;body.gravityScale=Fix.Zero;body.airFriction01=Fix.One;
        // mass is written through reflection.
        AccessTools.Field(typeof(BoplBody),"mass").SetValue(body,Fix.One);var item=prefab.AddComponent<Item>();
        item.nrOfClonesWhenDuplicated=3;item.duplicate_spacing=(Fix)2;item.duplicatePattern=DuplicatePattern.cross;
        var projectile=prefab.AddComponent<Projectile>();projectile.HierarchyNumber=3;projectile.IgnitesExplosives=false;
        prefab.AddComponent<SpriteRenderer>();prefab.AddComponent<GlueBlob>().HierarchyNumber=4;
        UnityEngine.Object.DontDestroyOnLoad(prefab);prefab.hideFlags=HideFlags.DontSave;
    }
    /// <summary>
    /// Uses a fixed charge of 0.7 for the launch speed.
    /// </summary>
    internal static GlueBlob Fire(int owner,Vec2 at,Vec2 direction,Fix scale)
    {return FireCharged(owner,at,direction,scale,(Fix)0.7m);}
    internal static GlueBlob FireCharged(int owner,Vec2 at,Vec2 direction,Fix scale,Fix charge)
    {
        EnsurePrefab();
        var blob=FixTransform.InstantiateFixed(prefab,at).GetComponent<GlueBlob>();
        blob.gameObject.hideFlags=HideFlags.None;blob.Owner=owner;
        // In flight the circle radius is 0.36; MakePatch later reduces it to 0.24 times the scale.
        blob.shape.radius=(Fix)0.36m;blob.shape.Scale=scale;blob.shape.MinScale=(Fix)0.1m;
        blob.GetComponent<Item>().OwnerId=owner;blob.GetComponent<Projectile>().PlayerOwnerId=owner;blob.body.gravityScale=Fix.One;
        blob.body.StartVelocity=direction*ExpansionMath.GlueSpeed(charge);
        // Moves the clone into the active scene before activating it.
        blob.anchor.right=direction;SceneManager.MoveGameObjectToScene(blob.gameObject,SceneManager.GetActiveScene());blob.gameObject.SetActive(true);return blob;
    }
    void Awake()
    {
        // Registration with Updater and Active here is undone in OnDestroyUpdatable and OnDestroy.
        Updater.RegisterUpdatable(this);shape=GetComponent<DPhysicsCircle>();body=GetComponent<BoplBody>();anchor=GetComponent<FixTransform>();image=GetComponent<SpriteRenderer>();
        shape.RegisterCollisionCallback(this);image.sharedMaterial=ExpansionCatalog.SpriteMaterial;
        image.sortingLayerID=ExpansionCatalog.SortingLayer;
        image.sortingOrder=ExpansionCatalog.SortingOrder+2;image.sprite=ExpansionCatalog.GlueEffects[0];Active.Add(this);
    }
    public override void UpdateSim(Fix delta)
    {
        // Time is scaled by the player time scale; a zero or negative scaled step does nothing.
        if(spent){return;}delta*=GameTime.PlayerTimeScale;if(delta<=Fix.Zero){return;}
        if(ProjectileBounds.Outside(Center)){Updater.DestroyFix(gameObject);return;}
        // A frozen blob keeps following its surface but neither ages nor sweeps.
        var status=GetComponent<LivingStatus>();if(status&&status.FreezeRemaining>Fix.Zero){if(landed&&GlueRigid.Valid(ground)){SyncSurface();}return;}
        age+=delta;
        if(!landed)
        {
            // A blob still flying after 12 scaled seconds is removed.
            if(age>(Fix)12){Updater.DestroyFix(gameObject);return;}
            Sweep(delta);return;
        }
        else if(!ReferenceEquals(ground,null))
        {
            // Once the surface it landed on becomes invalid, the blob is destroyed.
            if(!GlueRigid.Valid(ground)){Updater.DestroyFix(gameObject);return;}
            SyncSurface();
            // While its surface is inactive or disabled, the blob stays attached but is hidden and
            // non-colliding.
            if(!ground.gameObject.activeInHierarchy||!ground.rr.enabled){image.enabled=false;shape.enabled=false;return;}
            image.enabled=true;shape.enabled=true;if(Updater.SimulationTicks%6==0){CatchObjects();}
        }
        else if(carried!=null&&!carried.IsDestroyed&&carried.gameObject.activeInHierarchy)
        {
            // Undoes the rotation applied when the offset was stored, so the blob rides the
            // carried body as it turns.
            anchor.position=carried.position+Vec2.ComplexMul(carried.right,carriedOffset);anchor.rotation=carried.rotation;
            // When the carried body meets another valid surface, that body is glued to it and the
            // blob moves onto the surface.
            int count=DetPhysics.Get().circleCastRoundedRect(Center,Radius,ref contacts);
            for(int i=0;i<count;i++)
            {
                var surface=contacts[i].fixTrans.GetComponent<StickyRoundedRectangle>();
                if(!GlueRigid.Valid(surface)||surface.gameObject==carried.gameObject)
                {continue;}GlueHold.Attach(carried,surface);AttachSurface(surface,Center);break;
            }
        }
        else{Updater.DestroyFix(gameObject);return;}
        // Landed blobs are kept motionless, and their new position is pushed to the physics
        // engine.
        body.velocity=Vec2.zero;body.angularVelocity=Fix.Zero;shape.UpdatePhysicsPositions();
    }
    /// <summary>
    /// A second sync after all updates lets the patch follow surfaces that moved later in the same
    /// tick.
    /// </summary>
    public override void LateUpdateSim(Fix delta){if(landed&&GlueRigid.Valid(ground)){SyncSurface();}}
    /// <summary>
    /// Casts ahead by this tick's travel: first a ray to the nearest rounded rectangle, then each
    /// candidate along the same line with the two radii summed. The earliest hit wins unless a
    /// portal lies before it.
    /// </summary>
    void Sweep(Fix delta)
    {
        var velocity=body.velocity;var travel=Vec2.Magnitude(velocity)*delta;if(travel<=Fix.Zero){return;}
        var hit=DetPhysics.Get().RaycastToClosestRoundedRect(Center,Vec2.NormalizedSafe(velocity),travel+shape.radius);
        var nearest=hit?hit.nearDist:Fix.MaxValue;GameObject surface=hit&&hit.pp.fixTrans?hit.pp.fixTrans.gameObject:null;
        foreach (var item in Candidates())
        {
            var player=item as PlayerBody;var body=item as BoplBody;if(player==null&&body==null||item.IsDestroyed||!item.gameObject.activeInHierarchy||item.gameObject==gameObject||
                item.GetComponent<GlueBlob>()||item.GetComponent<PortalGate>()){continue;}
            var collider=item.GetComponent<IPhysicsCollider>();
            if(collider==null||!collider.enabled||!collider.initHasBeenCalled){continue;}
            // The owner's own slime is never hit.
            var slime=ExpansionActors.Slime(item.gameObject);if(slime&&slime.playerNumber==Owner){continue;}
            // Non-player bodies that are sticky rectangles are left to the raycast.
            if(player==null&&body.GetComponent<StickyRoundedRectangle>()){continue;}
            var target=player==null?body.position:player.position;
            Fix time;if(!PortalMath.Hit(Center,Vec2.NormalizedSafe(velocity),target,shape.radius+ExpansionActors.Radius(collider),travel,out time)||time>=nearest||
                PortalGate.Find(Center,Vec2.NormalizedSafe(velocity),time,shape.radius,null,out _,out _)){continue;}
            surface=item.gameObject;nearest=time;
        }
        if(surface)
        {
            if(PortalGate.Find(Center,Vec2.NormalizedSafe(velocity),nearest,shape.radius,null,out _,out _)){return;}
            // Moves the blob forward to the contact point; the Max keeps a negative distance from
            // pulling it backwards.
            anchor.position+=Vec2.NormalizedSafe(velocity)*Fix.Max(Fix.Zero,nearest);Hit(surface);
        }
    }
    /// <summary>
    /// Checks run in a fixed order: ignored targets, then rigid surfaces, then players (glued and
    /// the blob consumed), then free initialized bodies, which are carried.
    /// </summary>
    internal void Hit(GameObject target)
    {
        if(landed||spent||!target||!target.activeInHierarchy||target==gameObject){return;}
        if(target.GetComponent<PortalGate>()||target.GetComponent<GlueBlob>()){return;}
        var slime=ExpansionActors.Slime(target);if(slime&&slime.playerNumber==Owner){return;}
        var rigid=target.GetComponent<StickyRoundedRectangle>();if(GlueRigid.Valid(rigid)){AttachSurface(rigid,Center);return;}
        var ball=target.GetComponent<BounceBall>();
        if(slime!=null&&ball==null)
        {
            slime=ExpansionActors.ReturnToBody(target);if(slime)
            {GluePlayer.Apply(slime);}AbilityAudio.Play("hand-grab",0.35f,0.8f);spent=true;Updater.DestroyFix(gameObject);return;
        }
        var item=target.GetComponent<BoplBody>();
        if(item!=null&&item.HasBeenInitialized&&!item.IsBeingHeld())
        {
            // The offset is rotated by minus the body's angle so it is stored in the body's local
            // frame.
            landed=true;age=Fix.Zero;carried=item;carriedOffset=Vec2.ComplexMul(Center-item.position,new Vec2(-item.rotation));
            MakePatch();
        }
    }
    internal void AttachSurface(StickyRoundedRectangle surface,Vec2 at)
    {
        if(!GlueRigid.Valid(surface)){return;}
        // Release runs first so any earlier joins are dropped before re-landing.
        GlueRigid.Release(this);ground=surface;carried=null;landed=true;age=Fix.Zero;surface.UpdateBounds();
        local=surface.LocalPlayerPosFromPos(surface.GetClosestPoint(at),Fix.Zero);MakePatch();SyncSurface();
        AbilityAudio.Play("hand-grab",0.35f,0.75f);
        // The coating is created only on the first landing on a surface.
        if(coating==null){coating=GlueSurfaceVisual.Attach(this);}
    }
    void MakePatch()
    {
        image.sprite=ExpansionCatalog.GlueEffects[2];body.velocity=Vec2.zero;body.angularVelocity=Fix.Zero;
        // The projectile component is turned off so the patch stops acting as a shot.
        body.InverseMass=-Fix.One;GetComponent<Projectile>().enabled=false;shape.radius=(Fix)0.24m*shape.Scale;
    }
    void SyncSurface()
    {
        // Places the blob 0.1 times the scale out from its perimeter point; (n.y, -n.x) is the
        // tangent, e.g. normal (0,1) gives right (1,0).
        ground.UpdateBounds();anchor.position=ground.PositionFromLocalPlayerPos(local,(Fix)0.1m*shape.Scale);
        Vec2 normal=ground.currentNormal(Center);anchor.right=new Vec2(normal.y,-normal.x);
        // The guard avoids updating physics positions before the shape has been initialized.
        if(shape.initHasBeenCalled){shape.UpdatePhysicsPositions();}
    }
    void CatchObjects()
    {
        // Samples nine points at fractions 0, 0.125 up to 1 across the patch; any other valid
        // surface within 0.65 times the scale of a point, measured from 0.15 times the scale
        // outward, is joined to ground.
        for(int s=0;s<=8;s++)
        {
            Vec2 point,normal;SurfacePoint((Fix)s/(Fix)8,out point,out normal);
            int count=DetPhysics.Get().circleCastRoundedRect(point+normal*(Fix)0.15m*shape.Scale,(Fix)0.65m*shape.Scale,ref contacts);
            for(int i=0;i<count;i++)
            {
                var target=contacts[i].fixTrans.GetComponent<StickyRoundedRectangle>();
                if(!GlueRigid.Valid(target)||target==ground||!target.gameObject.activeInHierarchy){continue;}
                GlueRigid.Join(ground,target,this,point);
            }
        }
        // Attaches loose items and bounce balls that are not held or composite, touch the patch
        // and have a clear path to it.
        foreach (var item in Candidates())
        {
            var body=item as BoplBody;if(body==null||body==this.body||body.IsDestroyed||!body.HasBeenInitialized||!body.gameObject.activeInHierarchy||body.IsBeingHeld()||
                body.GetComponent<GlueBlob>()||body.GetComponent<PortalGate>()||body.GetComponent<StickyRoundedRectangle>()||body.GetComponent<PlacedGadget>()||
                body.GetComponent<Item>()==null&&body.GetComponent<BounceBall>()==null){continue;}
            var collider=body.GetComponent<IPhysicsCollider>();if(collider==null||!collider.enabled||collider.IsComposite()){continue;}
            Vec2 point;if(!Touches(body.position,ExpansionActors.Radius(collider),out point)||!ExpansionActors.ClearPath(point,body.position,collider)){continue;}
            GlueHold.Attach(body,ground);
        }
    }
    internal void SurfacePoint(Fix fraction,out Vec2 point,out Vec2 normal)
    {
        // Converts the width offset into a perimeter fraction and wraps it, e.g. local 0.95, width
        // 0.4, circumference 4 and fraction 1 give 1.0, which wraps to 0; the Max avoids dividing
        // by zero.
        Fix along=(local+SurfaceWidth*(fraction-(Fix)0.5m)/Fix.Max((Fix)0.001m,ground.Circumference()))%Fix.One;
        // % keeps the sign of a negative value, so local 0.02 with fraction 0 gives -0.03, which
        // becomes 0.97.
        if(along<Fix.Zero){along+=Fix.One;}
        point=ground.PositionFromLocalPlayerPos(along,Fix.Zero);normal=ground.currentNormal(point);
    }
    /// <summary>
    /// Uses three tests in turn: a straight-line distance cutoff, then the distance along the
    /// perimeter against half the width, then the gap to the closest surface point; contact is that
    /// point lifted 0.12 times the scale along the normal.
    /// </summary>
    internal bool Touches(Vec2 at,Fix radius,out Vec2 contact)
    {
        contact=Center;
        if(!GlueRigid.Valid(ground)||!shape.enabled||!ground.rr.enabled||!ground.gameObject.activeInHierarchy)
        {return false;}
        if(Vec2.Distance(at,Center)>SurfaceWidth/(Fix)2+radius+(Fix)1*shape.Scale){return false;}
        ground.UpdateBounds();
        var closest=ground.GetClosestPoint(at);var along=ground.LocalPlayerPosFromPos(closest,Fix.Zero);
        if(ExpansionMath.SurfaceDistance(local,along,ground.Circumference())>SurfaceWidth/(Fix)2+radius){return false;}
        var normal=ground.currentNormal(closest);contact=closest+normal*(Fix)0.12m*shape.Scale;
        return Vec2.Distance(at,closest)<=radius+(Fix)0.65m*shape.Scale;
    }
    internal static bool Covers(StickyRoundedRectangle surface,Vec2 at,Fix radius)
    {
        // True when any live landed blob on this surface touches the circle.
        foreach(var blob in Active){Vec2 contact;if(blob!=null&&!blob.IsDestroyed&&blob.gameObject.activeInHierarchy&&blob.landed&&blob.ground==surface&&blob.Touches(at,radius,out contact))
        {return true;}}return false;
    }
    internal static void BurnAt(StickyRoundedRectangle surface,Vec2 at,Fix radius)
    {
        // Runs backwards so the indices stay valid if a destroyed blob leaves Active during the
        // loop.
        for(int i=Active.Count-1;i>=0;i--)
        {
            var blob=Active[i]; if(blob==null||blob.IsDestroyed||blob.spent||!blob.gameObject.activeInHierarchy)
            {continue;}
            // Landed blobs test along the surface, and a null surface matches any ground; blobs
            // not on a surface use plain circle overlap.
            Vec2 contact;bool hit=blob.landed&&GlueRigid.Valid(blob.ground)?
                (surface==null||surface==blob.ground)&&blob.Touches(at,radius,out contact):Vec2.Distance(blob.Center,at)<=radius+blob.shape.radius;
            if(!hit){continue;}
            // Marking the blob spent stops later UpdateSim and BurnAt calls from acting on it
            // again.
            blob.spent=true;blob.shape.enabled=false;blob.image.enabled=false;
            if(blob.coating!=null){blob.coating.Render(0f,false);}
            GlueRigid.Release(blob);Updater.DestroyFix(blob.gameObject);
        }
    }
    void LateUpdate()
    {
        if(!image){return;} float scale=(float)shape.Scale;
        if(landed)
        {
            // On a rigid surface the sprite is hidden and the coating draws the glue instead.
            transform.localScale=new Vector3(.53f*scale,.22f*scale,1);bool rigid=GlueRigid.Valid(ground);image.enabled=!rigid;
            if(coating!=null)
            {
                coating.Render((float)age,rigid&&shape.enabled&&ground.gameObject.activeInHierarchy&&ground.rr.enabled);
            }
        }
        else {image.sprite=ExpansionCatalog.GlueEffects[(int)((long)(age*(Fix)8)%2)];transform.localScale=Vector3.one*(.3f*scale); if(body.HasBeenInitialized&&body.velocity!=Vec2.zero){anchor.right=Vec2.NormalizedSafe(body.velocity);}}
    }
    internal void Duplicate(bool single)
    {
        // A single clone sits a quarter turn away; otherwise three clones sit at one third, two
        // thirds and a full turn, 1.5 times the scale from the centre.
        int count=single?1:3;
        for(int i=0;i<count;i++)
        {
            var offset=new Vec2(Fix.PiTimes2*(Fix)(i+1)/(Fix)(single?4:3))*(Fix)1.5m*shape.Scale;
            // A stationary blob fires its clones to the right; StartVelocity is then set to the
            // original velocity.
            var blob=Fire(Owner,Center+offset,body.velocity==Vec2.zero?Vec2.right:Vec2.NormalizedSafe(body.velocity),shape.Scale);
            blob.body.StartVelocity=body.velocity;
            // Clones copy the landing state by sticking to the same surface or carried body.
            if(landed&&GlueRigid.Valid(ground)){blob.AttachSurface(ground,Center+offset);}
            else if(landed&&carried!=null){blob.Hit(carried.gameObject);}
            LivingStatus.CopyTo(gameObject,blob.gameObject);
        }
    }
    public void OnCollide(CollisionInformation collision) { if (collision.colliderPP.fixTrans) { Hit(collision.colliderPP.fixTrans.gameObject); } }
    /// <summary>
    /// Both destroy paths release joins and leave Active; removing a blob that is already gone has
    /// no effect.
    /// </summary>
    public override void OnDestroyUpdatable() { GlueRigid.Release(this);Active.Remove(this); }
    void OnDestroy()
    {
        GlueRigid.Release(this);Active.Remove(this);
    }
    internal static void Reset()
    {
        GlueRigid.Reset();
        // Iterates over a copy so Active can change during destruction; each blob is deactivated
        // at once, while Destroy takes effect later.
        foreach(var blob in Active.ToArray()) {if(blob!=null){blob.gameObject.SetActive(false);UnityEngine.Object.Destroy(blob.gameObject);}}
        // Setting the cache counters to -1 forces the next Candidates call to rebuild.
        Active.Clear();GlueHold.Reset();candidates.Clear();candidateTick=candidateCount=-1;
    }
}
