/*
 * Harmony patches turn a cast spike into a free projectile when its caster stands on a cake
 * surface, and keep the game's own spike code from moving, reattaching or re-initialising it
 * afterwards. The CastSpike postfix records the owner in a SpikeOwnership component and then calls
 * Launch. Launch pulls the hitbox out of its composite, unparents it, resets its physics values
 * and velocity, marks it as a projectile and adds CakeSpike last. Every other patch checks whether
 * a CakeSpike component is present, so adding it is what switches the spike into flying mode.
 */
namespace BoplArsenal
{
   using BoplFixedMath;
   using HarmonyLib;
   using UnityEngine;

   // A spike cast from a cake surface: it is torn off its platform and launched
   // as a free projectile. On hitting a glue-covered wall it sticks; on any other
   // sticky wall it breaks. It expires when out of bounds or after a while.
   internal sealed class CakeSpike : MonoUpdatable
   {
      /// <summary>
      /// Fetched in Awake and read by UpdateSim, Break and the Impact patch through the component
      /// instance.
      /// </summary>
      DPhysicsBox box;
      BoplBody body;
      /// <summary>
      /// Scaled simulation time since launch; it stops growing while a glue hold keeps the spike.
      /// </summary>
      private Fix age = Fix.Zero;
      /// <summary>
      /// Guards Break so a second qualifying collision does not spawn another burst or destroy the
      /// object twice.
      /// </summary>
      private bool spent = false;

      void Awake()
      {
         // Gives each instance its own number above the base, taken from the count of updatables
         // added so far.
         HierarchyNumber = 610000000 + Updater.AddedUpdatables;
         Updater.RegisterUpdatable(this);
         box = GetComponent<DPhysicsBox>();
         body = GetComponent<BoplBody>();
         // Awake runs inside Launch's AddComponent call, after the CastSpike postfix has set the
         // owner and Launch has ensured a Projectile exists, so both components are normally found
         // here.
         var projectile = GetComponent<Projectile>();
         var ownership = GetComponent<SpikeOwnership>();
         if (projectile != null && ownership != null)
            projectile.PlayerOwnerId = ownership.PlayerId;
      }

      public override void Init() { }

      /// <summary>
      /// Does nothing if the hitbox is uninitialised or the spike already flies, so repeated calls
      /// for one spike are harmless.
      /// </summary>
      static void Launch(SpikeAttack spike, StickyRoundedRectangle ground)
      {
         DPhysicsBox hitbox = spike.GetHitbox();
         if (!hitbox.initHasBeenCalled || spike.GetComponent<CakeSpike>() != null)
            return;
         var physics = DetPhysics.Get();
         int oldId = hitbox.GetPhysicsParent().instanceId;
         int index = physics.boxes.ColliderIndex(oldId);
         // Bounds are refreshed so the contact point is computed from the platform's current
         // shape.
         ground.UpdateBounds();
         Vec2 contact = ground.PositionFromLocalPlayerPos(
            spike.LocalPlatformPosition, Fix.Zero);
         Vec2 normal = ground.currentNormal(contact);
         // The platform's velocity is carried into the launch, so a spike cast from a moving cake
         // keeps that motion.
         Vec2 inherited = ground.GetGroundBody().velocity;
         var composite = physics.boxes.physicsBodies[index].compositeParent;
         // The composite is synced to the fixed transforms first, so hitbox.up is current when the
         // outward direction is read.
         if (composite != null && !composite.IsDestroyed)
            physics.SynCompositeToFixTransAndRelativeValues(composite);
         Vec2 outward = -hitbox.up;
         if (composite != null && !composite.IsDestroyed)
            physics.RemoveBoxFromComposite(oldId, composite);
         var fixTransform = spike.GetComponent<FixTransform>();
         var parent = spike.transform.parent;
         // The parent's scale is folded into startScale before unparenting. For example,
         // startScale 1 under a parent scaled 2 becomes 2, so the spike keeps its size.
         if (parent != null)
            fixTransform.startScale = Vector3.Scale(
               fixTransform.startScale, parent.lossyScale);
         spike.transform.SetParent(null, true);
         // Looked up again by id so the writes below go to the box's entry as it stands after the
         // composite removal.
         index = physics.boxes.ColliderIndex(oldId);
         // Inverse mass shrinks with size: Scale 1 gives 0.025, Scale 2 gives 0.0125.
         physics.boxes.physicsBodies[index].inverseMass =
            (Fix)0.025m / hitbox.Scale;
         physics.boxes.physicsBodies[index].inverseMomentOfInertia =
            (Fix)0.2m / hitbox.Scale;
         physics.boxes.physicsBodies[index].gravityScale = Fix.One;
         physics.boxes.physicsBodies[index].airDrag = Fix.One;
         physics.boxes.physicsBodies[index].rotationalDrag = Fix.One;
         physics.boxes.physicsBodies[index].force = Vec2.zero;
         Vec2 center = ExpansionMath.SpikeLaunchCenter(contact, normal,
            hitbox.right, hitbox.CalcExtents(), (Fix)0.2m);
         // Offsets the position by the transform offset rotated by the hitbox's right vector, so
         // that offset point lands on the computed center.
         hitbox.position = center - Vec2.ComplexMul(
            hitbox.right, fixTransform.offset);
         hitbox.UpdatePhysicsPositions();
         // Launch speed is 85 along outward plus the inherited velocity. With inherited (2,0) and
         // outward (0,1) the result is (2,85).
         hitbox.velocity = inherited + outward * (Fix)85L;
         hitbox.angularVelocity = Fix.Zero;
         var spikeBody = spike.GetComponent<BoplBody>();
         if (spikeBody != null)
         {
            // mass is written by reflection through its field name.
            AccessTools.Field(typeof(BoplBody), "mass").SetValue(spikeBody, (Fix)4L);
            spikeBody.momentOfInertia = (Fix)5L;
            spikeBody.gravityScale = Fix.One;
            spikeBody.airFriction01 = spikeBody.rotationalDrag01 = Fix.One;
         }
         hitbox.manuallyCallInit = false;
         spike.gameObject.layer = LayerMask.NameToLayer("Projectile");
         // The collider's layer must match the object's new layer so collision filtering treats it
         // as a projectile.
         physics.boxes.colliders[index].layer = spike.gameObject.layer;
         var projectile = spike.GetComponent<Projectile>();
         if (projectile == null) projectile = spike.gameObject.AddComponent<Projectile>();
         projectile.HierarchyNumber = spike.HierarchyNumber + 1;
         projectile.canHurtOwner = true;
         projectile.IgnitesExplosives = true;
         // Added last: from here on every patch treats this spike as flying.
         spike.gameObject.AddComponent<CakeSpike>();
         AudioManager.Get().Play("throwSmallItem");
      }

      [HarmonyPatch(typeof(DPhysicsBox), "Initialize")]
      static class RegisterFlyingColliderOnce
      {
         /// <summary>
         /// Returning false skips the game's Initialize; the decision uses whether the box flies
         /// and whether it was already initialised.
         /// </summary>
         static bool Prefix(DPhysicsBox __instance) =>
            ExpansionMath.SpikeColliderNeedsInit(
               __instance.GetComponent<CakeSpike>() != null,
               __instance.initHasBeenCalled);
      }

      [HarmonyPatch(typeof(SpikeAttack), "UpdateSim")]
      static class DetachedOrFrozenMotion
      {
         static bool Prefix(SpikeAttack __instance)
         {
            // Flying spikes skip the native update entirely, and so do spikes with freeze time
            // left.
            if (__instance.GetComponent<CakeSpike>() != null) return false;
            var status = __instance.GetComponent<LivingStatus>();
            if (status != null && status.FreezeRemaining > Fix.Zero) return false;
            return true;
         }
      }

      [HarmonyPatch(typeof(SpikeAttack), "UpdatePosition")]
      static class NoNativeMotion
      {
         static bool Prefix(SpikeAttack __instance) =>
            __instance.GetComponent<CakeSpike>() == null;
      }

      [HarmonyPatch(typeof(Spike), "CastSpike")]
      static class ReleaseCasterReference
      {
         /// <summary>
         /// Clears the caster's reference when it points to a launched spike, so CastSpike does not
         /// see it as the current spike.
         /// </summary>
         static void Prefix(ref SpikeAttack ___currentSpike)
         {
            if (___currentSpike != null &&
                ___currentSpike.GetComponent<CakeSpike>() != null)
               ___currentSpike = null;
         }

         static void Postfix(SpikeAttack ___currentSpike, Ability ___ability,
                             PlayerPhysics ___playerPhysics)
         {
            if (___currentSpike == null || ___currentSpike.IsDestroyed) return;
            var ownership = ___currentSpike.GetComponent<SpikeOwnership>();
            if (ownership == null)
            {
               ownership = ___currentSpike.gameObject.AddComponent<SpikeOwnership>();
            }
            ownership.PlayerId = ___ability.GetPlayerId();
            var ground = ___playerPhysics.getAttachedGround();
            // Launches only from a valid glue-rigid ground whose surface is cake at the spike's
            // local platform position.
            if (GlueRigid.Valid(ground) &&
                CakeSurface.At(ground, ___currentSpike.LocalPlatformPosition))
            {
               Launch(___currentSpike, ground);
            }
         }
      }

      [HarmonyPatch(typeof(SpikeAttack), "RepositionOnParent")]
      static class NoAttachment
      {
         static bool Prefix(SpikeAttack __instance) =>
            __instance.GetComponent<CakeSpike>() == null;
      }

      [HarmonyPatch(typeof(SpikeAttack), "OnCollide")]
      static class Impact
      {
         static bool Prefix(SpikeAttack __instance, CollisionInformation collision)
         {
            var cake = __instance.GetComponent<CakeSpike>();
            if (cake == null) return true;
            // Every flying case returns false, so the native OnCollide never runs for it; held
            // spikes ignore contacts.
            if (GlueHold.Held(cake.body)) return false;
            var wall = collision.colliderPP.fixTrans == null ? null :
               collision.colliderPP.fixTrans.GetComponent<StickyRoundedRectangle>();
            if (GlueRigid.Valid(wall))
            {
               // Attaches only where glue covers the contact point. If it does not, or attaching
               // fails, the spike breaks. Walls without a StickyRoundedRectangle are ignored.
               if (GlueBlob.Covers(wall, collision.contactPoint, Fix.Zero))
                  GlueHold.Attach(cake.body, wall);
               if (!GlueHold.Held(cake.body)) cake.Break();
            }
            return false;
         }
      }

      public override void UpdateSim(Fix delta)
      {
         // Checked before the hold, so even a held spike is removed once it leaves the bounds.
         if (ProjectileBounds.Outside(box.position))
         {
            Updater.DestroyFix(gameObject);
            return;
         }
         if (GlueHold.Held(body)) return;                 // a grab takes the wheel
         // At a time scale of 0.5, reaching an age of 8 takes 16 units of delta.
         age += delta * GameTime.PlayerTimeScale;
         if (age > (Fix)8L) Updater.DestroyFix(gameObject);
      }

      private void Break()
      {
         if (spent) return; spent = true;
         ExpansionVfx.Burst(ExpansionKind.Cake, box.position, 0.7f);
         Updater.DestroyFix(gameObject);
      }
   }
}
