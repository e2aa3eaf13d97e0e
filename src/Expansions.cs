/*
 * Adds extra abilities to the game's ability catalog and provides the shared helpers those
 * abilities use at runtime. ExpansionCatalog.Register copies cooldowns, animations, renderers and
 * prefabs from existing catalog entries and loads sprite sheets. It then builds one art record and
 * one prefab for each missing ability name and appends them to the list. These dictionaries
 * persist, so later calls reuse them, and Art fails for any kind that has not been registered.
 * ExpansionActors holds physics and player-body queries used when shots land, ExpansionArt
 * recolors frames per player, ExpansionMath holds fixed-point formulas, and Reset clears per-level
 * state in other classes.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
namespace BoplArsenal {
static class ExpansionActors{
    /// <summary>
    /// Shared static hit buffer passed by ref to the circle cast; its contents are only meaningful
    /// until the next IgniteSmoke call.
    /// </summary>
    static PhysicsParent[] smokeHits=new PhysicsParent[32];
    internal static bool IgniteSmoke(Vec2 position,BoplFixedMath.Fix radius){
        // Casts only against the smoke layer mask taken from the engine prefab, so Register must
        // have set MotorSource first.
        int count=DetPhysics.Get().circleCastCircles(position,radius,ExpansionCatalog.MotorSource.smokeOnlyLayerMask,ref smokeHits);
        bool result=false;
        for(int i=0;i<count;i++){FixTransform fix=smokeHits[i].fixTrans;if(fix==null||fix.IsDestroyed)continue;
            FlammableSmoke smoke=fix.GetComponent<FlammableSmoke>();DPhysicsCircle col=fix.GetComponent<DPhysicsCircle>();
            // Skips hits whose transform is destroyed, that lack FlammableSmoke, or whose circle
            // collider is disabled; the result is true once any smoke ignites.
            if(smoke==null||smoke.IsDestroyed||col==null||!col.enabled)continue;smoke.Ignite();result=true;}
        return result;
    }
    /// <summary>
    /// Prefers a SlimeController on the target itself, then the one reached through an Ability
    /// component, and returns null when neither exists.
    /// </summary>
    internal static SlimeController Slime(GameObject target){
        SlimeController slime=target.GetComponent<SlimeController>();if(slime!=null)return slime;
        Ability ability=target.GetComponent<Ability>();return ability==null?null:ability.GetSlimeController();
    }
    /// <summary>
    /// An active slime object means the player is in normal form and owns the body; otherwise the
    /// first active ability object carrying a PlayerBody is the current form.
    /// </summary>
    internal static PlayerBody CurrentBody(SlimeController slime){
        if(slime==null||slime.IsDestroyed)return null;
        if(slime.gameObject.activeInHierarchy)return slime.GetComponent<PlayerBody>();
        foreach(AbilityMonoBehaviour item in slime.abilities){if(item==null||item.IsDestroyed||!item.gameObject.activeInHierarchy)continue;
            PlayerBody body=item.GetComponent<PlayerBody>();if(body!=null)return body;}
        return null;
    }
    /// <summary>
    /// Forces a player out of an ability form. Only the first active ability is exited: possessions
    /// end temporary use, and other abilities exit through IAbilityComponent if present, else
    /// directly.
    /// </summary>
    internal static SlimeController ReturnToBody(GameObject target){
        SlimeController slime=Slime(target);if(slime==null||slime.IsDestroyed)return null;
        if(!slime.gameObject.activeSelf){
            foreach(AbilityMonoBehaviour item in slime.abilities){if(item==null||item.IsDestroyed||!item.gameObject.activeSelf)continue;
                IAbilityComponent component=item.GetComponent<IAbilityComponent>();
                PossessionAbility possession=item as PossessionAbility;
                if(possession!=null)possession.EndTemporaryUse();
                else if(component!=null)component.ExitAbility(default(AbilityExitInfo));
                else item.ExitAbility(default(AbilityExitInfo));
                break;
            }
        }
        // Returns null when the exit did not leave the slime object active, so callers can tell
        // the player is still not in normal form.
        return slime.gameObject.activeSelf?slime:null;
    }
    /// <summary>
    /// Accepts only live, initialized, free-flying bodies that are a projectile, item, boulder or
    /// orb, and rules out portals, placed gadgets, balloons and players.
    /// </summary>
    internal static bool IsProjectile(BoplBody body){
        return body!=null && !body.IsDestroyed && body.HasBeenInitialized && body.gameObject.activeInHierarchy && !body.IsBeingHeld() && body.GetComponent<PortalGate>()==null && body.GetComponent<PlacedGadget>()==null && body.GetComponent<BalloonAttachment>()==null && body.GetComponent<PlayerCollision>()==null && body.GetComponent<PlayerBody>()==null && (body.GetComponent<Projectile>()!=null || body.GetComponent<Item>()!=null || body.GetComponent<Boulder>()!=null || body.GetComponent<Orb>()!=null);
    }
    /// <summary>
    /// Extends the projectile rule to dynamic ability pickups under the same liveness and not-held
    /// checks.
    /// </summary>
    internal static bool IsParryTarget(BoplBody body){
        return IsProjectile(body) || (body!=null && !body.IsDestroyed && body.HasBeenInitialized && body.gameObject.activeInHierarchy && !body.IsBeingHeld() && body.GetComponent<DynamicAbilityPickup>()!=null);
    }
    /// <summary>
    /// Gives a bounding radius: a circle's radius, a box's extents length, or a rounded rect's
    /// extents length plus its corner radius; other colliders count as 1. A box with extents (3,4)
    /// gives 5.
    /// </summary>
    internal static BoplFixedMath.Fix Radius(IPhysicsCollider collider){
        DPhysicsCircle circle=collider as DPhysicsCircle;if(circle!=null)return circle.radius;
        DPhysicsBox box=collider as DPhysicsBox;if(box!=null)return Vec2.Magnitude(box.CalcExtents());
        DPhysicsRoundedRect rect=collider as DPhysicsRoundedRect;return rect==null?BoplFixedMath.Fix.One:Vec2.Magnitude(rect.CalcExtents())+rect.radius;
    }
    /// <summary>
    /// Inactive or uninitialized colliders never touch.
    /// </summary>
    internal static bool Touches(IPhysicsCollider collider,Vec2 at,BoplFixedMath.Fix radius){
        if(collider==null||collider.IsDestroyed||!collider.enabled||!collider.initHasBeenCalled)return false;
        DPhysicsBox box=collider as DPhysicsBox;
        // Boxes use an oriented test: the offset is projected onto the box's right and up axes and
        // compared with the extents grown by the radius. With extents (2,1), local offset (2.5,0)
        // and radius 1, 2.5<=3 and 0<=2, so it touches.
        if(box!=null){
            Vec2 local=at-box.position;Vec2 extents=box.CalcExtents();
            return BoplFixedMath.Fix.Abs(Vec2.Dot(local,box.right))<=extents.x+radius && BoplFixedMath.Fix.Abs(Vec2.Dot(local,box.up))<=extents.y+radius;
        }
        // Other shapes compare center distance with the bounding radius from Radius plus the probe
        // radius.
        return Vec2.Distance(collider.position,at)<=Radius(collider)+radius;
    }
    internal static bool ClearPath(Vec2 start,Vec2 end,IPhysicsCollider ignored){
        // Segments shorter than 0.01 count as clear, which also avoids dividing by a near-zero
        // length.
        Vec2 delta=end-start;BoplFixedMath.Fix length=Vec2.Magnitude(delta);if(length<(BoplFixedMath.Fix)0.01m)return true;
        // Temporarily disables the ignored collider so the ray cannot hit it, but only when it was
        // enabled, so a disabled collider is never turned on.
        bool restore=ignored!=null && ignored.enabled;if(restore)ignored.enabled=false;
        try{return !(bool)DetPhysics.Get().RaycastToClosestRoundedRect(start,delta/length,length);}
        finally{if(restore && ignored!=null && !ignored.IsDestroyed)ignored.enabled=true;}
    }
    /// <summary>
    /// Ungrounds the player before teleporting so it is not still treated as standing on the
    /// surface it left, then resyncs the collider to the new position.
    /// </summary>
    internal static void Move(PlayerBody body,Vec2 position){
        PlayerPhysics physics=body.GetComponent<PlayerPhysics>();
        if(physics!=null)physics.UnGround(true,false);
        body.position=position;IPhysicsCollider collider=body.GetComponent<IPhysicsCollider>();if(collider!=null)collider.UpdatePhysicsPositions();
    }
    /// <summary>
    /// Shifts AnimateVelocity's home point by the same offset so the animation continues around the
    /// new spot. A body at (0,0) with home (0,2) moved to (5,0) gets home (5,2).
    /// </summary>
    internal static void Move(BoplBody body,Vec2 position){
        Vec2 delta=position-body.position;body.position=position;
        AnimateVelocity animate=body.GetComponent<AnimateVelocity>();if(animate!=null)animate.HomePosition+=delta;
        IPhysicsCollider collider=body.GetComponent<IPhysicsCollider>();if(collider!=null)collider.UpdatePhysicsPositions();
    }
    /// <summary>
    /// Swaps the firer's current body with a target player's body or with a plain body. It does
    /// nothing when the firer has no body, the target resolves to the firer's own body, or a
    /// non-player target has no live body or is a portal gate.
    /// </summary>
    internal static void Swap(SlimeController firer,GameObject target){
        PlayerBody own=CurrentBody(firer);if(own==null)return;
        SlimeController other=Slime(target);PlayerBody otherBody=other==null?null:CurrentBody(other);
        BoplBody body=target.GetComponent<BoplBody>();
        if(otherBody==own || (otherBody==null && (body==null||body.IsDestroyed||body.GetComponent<PortalGate>()!=null)))return;
        // Both positions are captured before either move, so each side lands on the other's
        // original spot.
        Vec2 ownPosition=own.position,otherPosition=otherBody!=null?otherBody.position:body.position;
        if(otherBody!=null)Move(otherBody,ownPosition);else Move(body,ownPosition);Move(own,otherPosition);
        ExpansionVfx.Burst(ExpansionKind.Swap,ownPosition,0.65f);ExpansionVfx.Burst(ExpansionKind.Swap,otherPosition,0.65f);AudioManager.Get().Play("swap");
    }
}
sealed class ExpansionArt {
    internal Texture2D Sheet;internal Sprite[] Frames;internal Sprite Icon;internal bool FixedMaterial,TintButton,TintYellowBody,TintCyanBody;
    /// <summary>
    /// Cache of recolored frames keyed by the player's shadow color rounded to bytes, so players
    /// with the same color share one set of textures.
    /// </summary>
    readonly Dictionary<Color32,Sprite[]> tinted=new Dictionary<Color32,Sprite[]>();
    internal Sprite[] ForPlayer(Material playerMaterial){
        // Fixed-material art returns the shared frames unchanged.
        if(FixedMaterial)return Frames;
        Color shadow=playerMaterial.GetColor("_ShadowColor");Color32 key=shadow;Sprite[] recolored;
        if(tinted.TryGetValue(key,out recolored))return recolored;
        // A shallow array copy: only the first four entries are replaced below, so frames 4 and 5
        // stay the shared originals.
        recolored=(Sprite[])Frames.Clone();
        for(int i=0;i<4;i++){
            Rect rect=Frames[i].rect;Color[] pixels=Sheet.GetPixels((int)rect.x,(int)rect.y,(int)rect.width,(int)rect.height);
            for(int p=0;p<pixels.Length;p++){Color pixel=pixels[p];
                bool yellow=pixel.r>0.65f && pixel.g>0.6f && pixel.b<0.45f;
                // The mine tints its yellow button. Other art tints strongly green pixels, where
                // green exceeds both red and blue by 0.35; pixel (0.2,0.8,0.3) qualifies.
                bool usesPlayer=TintButton ? yellow : pixel.g>pixel.r+0.35f && pixel.g>pixel.b+0.35f;
                // Yellow-body and cyan-body art also tint those extra color ranges.
                usesPlayer|= TintYellowBody && yellow;
                usesPlayer|= TintCyanBody && pixel.g>0.5f && pixel.b>0.5f && pixel.r<0.45f;
                // Multiplies the shadow color by the pixel's brightness and keeps its alpha. With
                // shadow (1,0,0) and green 0.8, the pixel becomes (0.8,0,0).
                if(usesPlayer){float strength=TintButton?Mathf.Max(pixel.r,pixel.g):pixel.g;pixels[p]=new Color(shadow.r*strength,shadow.g*strength,shadow.b*strength,pixel.a);}
            }
            Texture2D texture=new Texture2D((int)rect.width,(int)rect.height,TextureFormat.RGBA32,false);
            // Apply(false,true) uploads without mipmaps and makes the texture unreadable
            // afterwards; point filtering keeps pixel edges sharp.
            texture.SetPixels(pixels);texture.Apply(false,true);texture.filterMode=FilterMode.Point;
            // Keeps the original pixels-per-unit so recolored frames appear the same size.
            recolored[i]=Sprite.Create(texture,new Rect(0,0,rect.width,rect.height),new Vector2(.5f,.5f),Frames[i].pixelsPerUnit);
        }
        tinted.Add(key,recolored);return recolored;
    }
}
static class ExpansionCatalog {
    /// <summary>
    /// An index into Names is cast to ExpansionKind in Register, so Names, Portuguese and files
    /// must stay in enum order.
    /// </summary>
    internal static readonly string[] Names=new []{"Grand Slam","Perfect Parry","Swap Shot","Trip Mine","Turbo Fan","Ice Shot","Molotov Cocktail","Awakening Shot","Balloons","Phase Step","Chameleon"};
    internal static readonly string[] Portuguese=new []{"Tacada","Parry de Golfe","Troca","Mina de Pressão","Ventilador","Congelar","Molotov","Dar Vida","Balões","Travessia","Camaleão"};
    static readonly string[] files={"baseball","golf","swap","mine","fan","ice","molotov","life","balloon","traverse","chameleon"};
    static readonly Dictionary<ExpansionKind,ExpansionArt> arts=new Dictionary<ExpansionKind,ExpansionArt>();
    static readonly Dictionary<ExpansionKind,GameObject> prefabs=new Dictionary<ExpansionKind,GameObject>();
    /// <summary>
    /// Default value, replaced in Register with the catalog Mine's own cooldown.
    /// </summary>
    static BoplFixedMath.Fix mineCooldown=(BoplFixedMath.Fix)4.5m;
    internal static BoplFixedMath.Fix AirAimMaxSpeed=(BoplFixedMath.Fix)9L;
    internal static AnimationData Faces,ThrowAnimations,PushAnimations;
    internal static ControlPlatform PushSource;
    internal static Drill DrillSource;internal static SpriteRenderer[] TraverseTrailSources;
    internal static RocketEngine MotorSource;
    internal static Sprite[] ChameleonSpiralFrames,GroundFireFrames;
    internal static Sprite FanBase;internal static Sprite[] FanHeads;internal static Sprite BalloonTargetIcon;
    internal static Material SpriteMaterial;internal static int SortingLayer,SortingOrder;
    internal static Explosion ExplosionPrefab;internal static string MineExplosionSound;
    internal static Sprite[] Elements;internal static Sprite Wind,Spark;
    /// <summary>
    /// Kinds without a case, such as Life, fall back to 4.
    /// </summary>
    internal static BoplFixedMath.Fix Cooldown(ExpansionKind kind){
        switch(kind){case ExpansionKind.Baseball:return (BoplFixedMath.Fix)3.5m;
        case ExpansionKind.Golf:return (BoplFixedMath.Fix)3L;case ExpansionKind.Swap:return (BoplFixedMath.Fix)7L;case ExpansionKind.Mine:return mineCooldown;case ExpansionKind.Fan:return (BoplFixedMath.Fix)4.5m;
        case ExpansionKind.Ice:return (BoplFixedMath.Fix)4L;case ExpansionKind.Molotov:return (BoplFixedMath.Fix)3.5m;case ExpansionKind.Balloon:return (BoplFixedMath.Fix)1.6m;case ExpansionKind.Traverse:return (BoplFixedMath.Fix)4L;case ExpansionKind.Chameleon:return (BoplFixedMath.Fix)18L;default:return (BoplFixedMath.Fix)4L;}
    }
    internal static ExpansionArt Art(ExpansionKind kind){return arts[kind];}
    internal static bool IsIcon(Sprite sprite){return arts.Values.Any(x=>x.Icon==sprite);}
    internal static bool IsBalloonIcon(Sprite sprite){ExpansionArt art;return arts.TryGetValue(ExpansionKind.Balloon,out art)&&art.Icon==sprite;}
    /// <summary>
    /// One-off art is guarded by null checks, while source lookups by display name and the catalog
    /// additions run on every call.
    /// </summary>
    internal static void Register(NamedSpriteList list,Sprite reference) {
        if(SpriteMaterial==null)SpriteMaterial=new Material(Shader.Find("Sprites/Default"));
        if(GroundFireFrames==null){
                Texture2D fire=Plugin.LoadTexture("molotov-ground-fire.png");Rect[] bounds=new Rect[]{new Rect(61,779,527,200),new Rect(667,779,527,165),new Rect(61,230,526,131),new Rect(667,230,527,168)};GroundFireFrames=new Sprite[4];
                // Frame bounds are written for a 1280-pixel-wide sheet and scaled by the actual
                // width. The pixels-per-unit makes each frame 4.8 units wide; on a 2560 sheet, the
                // first frame is 1054 px at 219.6 px per unit.
                float sx=fire.width/1280f;for(int i=0;i<4;i++){Rect r=bounds[i];GroundFireFrames[i]=Sprite.Create(fire,new Rect(r.x*sx,r.y*sx,r.width*sx,r.height*sx),new Vector2(.5f,.5f),r.width*sx/4.8f);}
        }
        if(FanBase==null)FanVisual.LoadArt();
        if(ChameleonSpiralFrames==null){
            Texture2D spiral=Plugin.LoadTexture("chameleon-spiral.png");int w=spiral.width/2,h=spiral.height/2;ChameleonSpiralFrames=new Sprite[4];
            // Reads a 2x2 grid with the top row first, because Unity texture rects start at the
            // bottom-left; each frame is 4 units wide.
            for(int i=0;i<4;i++)ChameleonSpiralFrames[i]=Sprite.Create(spiral,new Rect((i%2)*w,(1-i/2)*h,w,h),new Vector2(.5f,.5f),w/4f);
        }
        if(Elements==null){Texture2D sheet=Plugin.LoadTexture("element-effects-sheet.png");int w=sheet.width/3,h=sheet.height/2;Elements=new Sprite[6];
            // Same top-row-first layout on a 3x2 grid, 5.4 units per frame.
            for(int i=0;i<6;i++)Elements[i]=Sprite.Create(sheet,new Rect((i%3)*w,(1-i/3)*h,w,h),new Vector2(.5f,.5f),w/5.4f);
            Texture2D wind=Plugin.LoadTexture("fan-wind.png");Wind=Sprite.Create(wind,new Rect(0,0,wind.width,wind.height),new Vector2(.5f,.5f),wind.width/5.4f);
            Texture2D spark=Plugin.LoadTexture("portal-spark.png");Spark=Sprite.Create(spark,new Rect(0,0,spark.width,spark.height),new Vector2(.5f,.5f),spark.width/1.4f);
        }

        // The magnet gun serves both as the template for every expansion prefab and as the source
        // of sorting settings.
        MagnetGun source=list.sprites[list.IndexOf("Magnet gun")].associatedGameObject.GetComponent<MagnetGun>();
        mineCooldown=list.sprites[list.IndexOf("Mine")].associatedGameObject.GetComponent<AbilityMonoBehaviour>().GetCooldown();
        AirAimMaxSpeed=list.sprites[list.IndexOf("Bow")].associatedGameObject.GetComponent<BowTransform>().maxSlowMoSpeed;
        Faces=list.sprites[list.IndexOf("Platform")].associatedGameObject.GetComponent<PlatformTransform>().animData;
        ThrowAnimations=list.sprites[list.IndexOf("Grenade")].associatedGameObject.GetComponent<ThrowItem2>().animData;
        PushSource=list.sprites[list.IndexOf("Push")].associatedGameObject.GetComponent<ControlPlatform>();
        // Reads a non-public field through reflection.
        PushAnimations=(AnimationData)AccessTools.Field(typeof(ControlPlatform),"animData").GetValue(PushSource);
        DrillSource=list.sprites[list.IndexOf("Drill")].associatedGameObject.GetComponent<Drill>();
        if(TraverseTrailSources==null)TraverseTrailSources=new SpriteRenderer[]{
            (SpriteRenderer)AccessTools.Field(typeof(Drill),"slimeTrail_dark").GetValue(DrillSource),
            (SpriteRenderer)AccessTools.Field(typeof(Drill),"slimeTrail_medium").GetValue(DrillSource),
            (SpriteRenderer)AccessTools.Field(typeof(Drill),"slimeTrail_light").GetValue(DrillSource)};
        // Takes the rocket engine from the engine ability's plantable prefab; IgniteSmoke uses its
        // smoke layer mask.
        if(MotorSource==null){PlaceRocketEngine place=list.sprites[list.IndexOf("Engine")].associatedGameObject.GetComponentInChildren<PlaceRocketEngine>(true);
            GameObject fixedRig=(GameObject)AccessTools.Field(typeof(PlaceRocketEngine),"plantablePrefab").GetValue(place);
            MotorSource=fixedRig.GetComponent<RocketEngine>();}
        if(BalloonTargetIcon==null)BalloonTargetIcon=AbilityIconArt.Get(15,reference);

        SpriteRenderer cooldownRenderer=source.GetComponent<SpriteRenderer>();SortingLayer=cooldownRenderer.sortingLayerID;SortingOrder=cooldownRenderer.sortingOrder;
        // Searches all loaded Mine objects, not just scene ones; if none has an explosion yet, the
        // lookup is retried on the next call.
        if(ExplosionPrefab==null){Mine mineSource=Resources.FindObjectsOfTypeAll<Mine>().FirstOrDefault(x=>x.Explosion!=null);
            if(mineSource!=null){ExplosionPrefab=mineSource.Explosion;MineExplosionSound=mineSource.SoundToPlayOnDetonation;}}
        for(int i=0;i<Names.Length;i++) {
            // Skips names already in the list so repeated registration does not add duplicates.
            if(list.IndexOf(Names[i])>=0)continue;
            ExpansionKind kind=(ExpansionKind)i;
            if(!prefabs.ContainsKey(kind)){
                Texture2D sheet=Plugin.LoadTexture(files[i]+"-sheet.png");
                int width=sheet.width/3,height=sheet.height/2;
                bool free=kind==ExpansionKind.Baseball||kind==ExpansionKind.Golf||kind==ExpansionKind.Swap||kind==ExpansionKind.Ice||kind==ExpansionKind.Life;
                // Listed kinds use a fixed 512-pixel base, so their world size grows with cell
                // width instead of staying at 5.4 units. A 1024-pixel cell becomes 10.8 units,
                // while other kinds stay at 5.4.
                float pixelsPerUnit=(free?512:width)/5.4f;
                Sprite[] frames=new Sprite[6];
                for(int f=0;f<6;f++)frames[f]=Sprite.Create(sheet,new Rect((f%3)*width,(1-f/3)*height,width,height),new Vector2(.5f,.5f),pixelsPerUnit);
                Sprite icon=AbilityIconArt.ForExpansion(kind,reference);
                arts.Add(kind,new ExpansionArt{Sheet=sheet,Frames=frames,Icon=icon,FixedMaterial=kind==ExpansionKind.Fan||kind==ExpansionKind.Molotov||kind==ExpansionKind.Balloon,TintButton=kind==ExpansionKind.Mine,TintYellowBody=kind==ExpansionKind.Baseball,TintCyanBody=kind==ExpansionKind.Golf});
                // Art and prefab are built once per kind and reused whenever another list is
                // registered.
                prefabs.Add(kind,ExpansionAbility.CreatePrefab(source,kind));
            }
            Plugin.AddCatalogAbility(list,Names[i],arts[kind].Icon,prefabs[kind]);
            Plugin.Log.LogInfo("Added "+Names[i]+" at "+(list.sprites.Count-1));
        }
    }
    /// <summary>
    /// Clears the per-level static state of each expansion subsystem.
    /// </summary>
    internal static void Reset(){
        AbilityAudio.ResetForLevel();
        ChameleonState.ResetForLevel();BalloonAttachment.ResetForLevel();ExpansionAbility.ResetForLevel();
        ExpansionShot.ResetForLevel();PlacedGadget.ResetForLevel();LivingStatus.ResetForLevel();WaterIcePlatform.ResetForLevel();ExpansionVfx.ResetForLevel();
    }
}
public static class ExpansionMath {
    /// <summary>
    /// Reverses the incoming direction and scales the speed by 2.6, clamped to 65..140. An incoming
    /// (30,0) returns (-78,0); a speed of 10 gives 65. Near-zero input uses the fallback
    /// unnormalized, so its length scales the result.
    /// </summary>
    public static Vec2 ParryVelocity(Vec2 incoming,Vec2 fallback){BoplFixedMath.Fix speed=Vec2.Magnitude(incoming);
        Vec2 direction=speed>(BoplFixedMath.Fix)0.01m?(-incoming)/speed:fallback;
        return direction*BoplFixedMath.Fix.Min((BoplFixedMath.Fix)140L,BoplFixedMath.Fix.Max((BoplFixedMath.Fix)65L,speed*(BoplFixedMath.Fix)2.6m));}
    /// <summary>
    /// Tests an oriented rectangle reaching 0.5 behind and 9 ahead along the direction and 2.2 to
    /// each side, all times scale. With direction (1,0) and offset (5,2), the point is inside.
    /// </summary>
    public static bool InFan(Vec2 relative,Vec2 direction,BoplFixedMath.Fix scale){
        BoplFixedMath.Fix along=Vec2.Dot(relative,direction),width=BoplFixedMath.Fix.Abs(Vec2.Dot(relative,new Vec2(-direction.y,direction.x)));
        return along>=-(BoplFixedMath.Fix)0.5m*scale && along<=(BoplFixedMath.Fix)9L*scale && width<=(BoplFixedMath.Fix)2.2m*scale;
    }
    /// <summary>
    /// Mixes hierarchy and three times the turn into one of eight steps of pi/4 and passes that
    /// angle to Vec2. Hierarchy 2 and turn 1 give (2+3+8)%8 = 5, so 5pi/4.
    /// </summary>
    public static Vec2 LifeDirection(int hierarchy,int turn){int page=((hierarchy%8)+(turn%8)*3+8)%8;return new Vec2(BoplFixedMath.Fix.Pi/(BoplFixedMath.Fix)4L*(BoplFixedMath.Fix)(long)page);}
}
}
