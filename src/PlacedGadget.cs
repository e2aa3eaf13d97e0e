/*
 * Keeps mines, fans and molotov fires pinned to terrain surfaces and runs their behaviour each
 * simulation tick. Every live instance sits in one static list, which Place uses for per-owner
 * caps, fires scan for nearby fans, and both destroy hooks and ResetForLevel prune. Place builds a
 * gadget from a hidden prefab, stores its spot as a fraction of the terrain perimeter, and
 * SyncPosition turns that back into a world position on every update. UpdateSim handles hiding,
 * freezing, sliding and flight, then hands off to the mine, fan or fire logic. LateUpdateSim lands
 * flying mines, and LateUpdate draws them. PickUpForThrow and ResumeAfterThrow hide gadgets while
 * their terrain is thrown and bring them back afterwards.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoplArsenal
{
public sealed class PlacedGadget : MonoUpdatable
{
	/// <summary>
	/// Shared registry. Awake adds each instance and both destroy hooks remove it. Place counts per
	/// owner and kind from it, UpdateFire looks for fans in it, and Duplicate stops at 64 entries.
	/// </summary>
	private static readonly List<PlacedGadget> gadgets = new List<PlacedGadget>();
	/// <summary>
	/// Time a mine needs after placement or launch before it can trigger. Until then LateUpdate
	/// shows frame 0.
	/// </summary>
	private static readonly Fix MineArmDelay = new Fix(1.5);
	/// <summary>
	/// An airborne gadget has a null ground, so only its own active state counts.
	/// </summary>
	internal bool SurfaceVisible => !surfaceHidden && gameObject.activeInHierarchy && (ground == null || ground.gameObject.activeInHierarchy);
	public int Turns { get; private set; }
	public ExpansionKind Kind;
	public int Owner;
	private StickyRoundedRectangle ground;
	/// <summary>
	/// localPosition is a fraction from 0 to 1 around the terrain perimeter. offset is the height
	/// above the surface along the normal: 1.05 × scale for fans and 0.35 × scale for the others.
	/// </summary>
	private Fix localPosition, scale, offset;
	/// <summary>
	/// Stored in the terrain's rotating frame so that Direction turns with the terrain. With no
	/// ground it is a plain world direction.
	/// </summary>
	private Vec2 localDirection;
	/// <summary>
	/// age is simulation seconds since placement or launch. warning is the fuse time since a mine
	/// triggered. lastTurn is the age at the last blade turn and enforces a 0.4 s cooldown.
	/// </summary>
	private Fix age, warning, lastTurn;
	private bool detonating, fanDuplicated, airborne;
	private Vec2 flightStart, fireWind;
	private FixTransform position;
	private SpriteRenderer image;
	private Sprite[] frames;
	private BoplBody body;
	private DPhysicsCircle shape;
	private bool surfaceHidden;
	private MolotovFireVisual fireVisual;
	private FanVisual fanVisual;
	private AbilityAudio.Voice ambientSound;
	public Vec2 Center => position.position;
	/// <summary>
	/// ComplexMul rotates localDirection by the terrain's right axis. This undoes the projection
	/// done in Place and AttachToThrownStone.
	/// </summary>
	public Vec2 Direction => ground != null ? Vec2.ComplexMul(ground.GetGroundBody().right, localDirection) : localDirection;
	public Vec2 Normal => ground != null ? ground.currentNormal(Center) : Vec2.up;
	public bool Detonating => detonating;
	internal Fix EffectScale => scale;
	internal Vec2 FireWind => fireWind;
	/// <summary>
	/// The fire is 5.3 × scale wide, but on small terrain it is capped at 80% of the circumference
	/// so the two ends don't meet. For example, scale 1 and circumference 4 give 3.2.
	/// </summary>
	internal Fix FireWidth => ground != null ? Fix.Min(new Fix(5.3) * scale, ground.Circumference() * new Fix(0.8)) : new Fix(5.3) * scale;
	/// <summary>
	/// Indices 0 to 4 map to fractions 0.1, 0.3, 0.5, 0.7 and 0.9, which spreads five points evenly
	/// across the fire width.
	/// </summary>
	internal void FirePoint(int index, out Vec2 surface, out Vec2 normal) { FireSurface(new Fix(index * 2 + 1) / 10, out surface, out normal); }
	internal void FireSurface(Fix fraction, out Vec2 surface, out Vec2 normal)
	{
		// Signed arc length from the fire centre. Fraction 0.1 with width 5.3 gives −2.12.
		Fix width = FireWidth * (fraction - new Fix(0.5));
		if (ground != null && !ground.IsDestroyed)
		{
			// Converts the arc length into a perimeter fraction and wraps it. The Max guard avoids
			// dividing by zero on degenerate terrain. If the remainder comes out negative, the
			// next line brings it back into the 0 to 1 range.
			Fix offset = (localPosition + width / Fix.Max(new Fix(0.001), ground.Circumference())) % Fix.One;
			if (offset < Fix.Zero) offset += Fix.One;
			surface = ground.PositionFromLocalPlayerPos(offset, Fix.Zero);
			normal = ground.currentNormal(surface);
		}
		else
		{
			// Without valid terrain, the points are laid along the tangent, just under the centre.
			normal = Normal;
			surface = Center - normal * new Fix(0.35) * scale + new Vec2(normal.y, -normal.x) * width;
		}
	}
	/// <summary>
	/// Each flame centre sits 0.66 × scale out along the normal and is bent by half the wind. The
	/// test passes when the circle is within 0.82 × scale of a flame and the path to it is clear.
	/// </summary>
	private bool TouchesFire(Vec2 at, Fix radius)
	{
		for (int index = 0; index < 5; index++)
		{
			Vec2 surface, normal; FirePoint(index, out surface, out normal);
			Vec2 flame = surface + normal * new Fix(0.66) * scale + fireWind * new Fix(0.5) * scale;
			if (Vec2.Distance(at, flame) <= new Fix(0.82) * scale + radius && ExpansionActors.ClearPath(flame, at, null)) return true;
		}
		return false;
	}
	public override void Init() { }
	/// <summary>
	/// Built once and kept inactive, so it lives across scene loads and stays out of saved scenes.
	/// Place clones it.
	/// </summary>
	static void EnsurePrefab()
	{
		if (prefab != null) return;
		prefab = new GameObject("Bopl Shift placed gadget"); prefab.SetActive(false); prefab.layer = LayerMask.NameToLayer("item");
		prefab.AddComponent<FixTransform>();
		DPhysicsCircle shape = prefab.AddComponent<DPhysicsCircle>(); shape.radius = new Fix(0.9); shape.HierarchyNumber = 1;
		BoplBody body = prefab.AddComponent<BoplBody>(); body.gravityScale = Fix.Zero; body.momentOfInertia = Fix.Zero; body.HierarchyNumber = 2;
		// The mass is written through reflection because the field cannot be reached directly.
		AccessTools.Field(typeof(BoplBody), "mass").SetValue(body, -Fix.One);
		Item item = prefab.AddComponent<Item>(); item.nrOfClonesWhenDuplicated = 3; item.duplicate_spacing = new Fix(2); item.duplicatePattern = DuplicatePattern.Circle;
		prefab.AddComponent<SpriteRenderer>();
		prefab.AddComponent<PlacedGadget>().HierarchyNumber = 3;
		UnityEngine.Object.DontDestroyOnLoad(prefab); prefab.hideFlags = HideFlags.DontSave;
	}
	/// <summary>
	/// Returns null when a molotov has no valid surface. Passing limit false skips the per-owner
	/// cap, which Duplicate relies on.
	/// </summary>
	internal static PlacedGadget Place(ExpansionKind kind, int owner, StickyRoundedRectangle terrain, Vec2 at, Vec2 direction, Fix playerScale, Material material, bool limit = true)
	{
		if (kind == ExpansionKind.Molotov && !ValidFireSurface(terrain)) return null;
		// The clone is moved out of the persistent prefab scene and its hide flags are cleared, so
		// it belongs to the current level.
		EnsurePrefab(); PlacedGadget gadget = FixTransform.InstantiateFixed(prefab, at).GetComponent<PlacedGadget>(); gadget.gameObject.hideFlags = HideFlags.None; SceneManager.MoveGameObjectToScene(gadget.gameObject, SceneManager.GetActiveScene());
		gadget.Kind = kind; gadget.Owner = owner; gadget.ground = terrain; gadget.scale = playerScale;
		gadget.GetComponent<Item>().OwnerId = owner;
		if (kind == ExpansionKind.Mine || kind == ExpansionKind.Fan) gadget.shape.MinScale = new Fix(0.5);
		gadget.shape.radius = kind == ExpansionKind.Molotov ? new Fix(1.4) : kind == ExpansionKind.Fan ? new Fix(1.3) : new Fix(0.9); gadget.shape.Scale = playerScale;
		gadget.offset = (kind == ExpansionKind.Fan ? new Fix(1.05) : new Fix(0.35)) * playerScale;
		gadget.frames = ExpansionCatalog.Art(kind).ForPlayer(material);
		gadget.image.sprite = kind == ExpansionKind.Molotov ? ExpansionCatalog.Elements[1] : gadget.frames[0];
		// Bounds are refreshed first so the perimeter fraction matches the terrain's current pose.
		// The closest surface point is what gets converted.
		if (terrain != null) { terrain.UpdateBounds(); gadget.localPosition = terrain.LocalPlayerPosFromPos(terrain.GetClosestPoint(at), Fix.Zero);
			Vec2 axis = terrain.GetGroundBody().right;
			// Projects the world direction onto the terrain's right axis and onto that axis
			// rotated by 90°. This gives the direction in the terrain frame.
			gadget.localDirection = new Vec2(Vec2.Dot(direction, axis), Vec2.Dot(direction, Vec2.MulByI(axis)));
		} else gadget.localDirection = direction;
		gadget.gameObject.SetActive(true); gadget.SyncPosition();
		if (kind == ExpansionKind.Molotov) gadget.fireVisual = MolotovFireVisual.Attach(gadget);
		if (kind == ExpansionKind.Fan) gadget.fanVisual = FanVisual.Attach(gadget.transform, gadget.image, material.GetColor("_ShadowColor"));
		if (kind == ExpansionKind.Fan || kind == ExpansionKind.Molotov) gadget.ambientSound = AbilityAudio.Loop(gadget.transform, kind == ExpansionKind.Fan ? "fan-loop" : "fire-loop", kind == ExpansionKind.Fan ? 0.05f : 0.1f, kind == ExpansionKind.Fan);
		if (kind == ExpansionKind.Mine || kind == ExpansionKind.Fan) AbilityAudio.Play(kind == ExpansionKind.Mine ? "mine-place" : "fan-place", 0.45f);
		// Cap per owner: fans 2, molotov fires 4. The count includes the new gadget, because Awake
		// has already registered it.
		int maximum = kind == ExpansionKind.Fan ? 2 : kind == ExpansionKind.Mine ? 3 : 4, placed = 0;
		foreach (PlacedGadget existing in gadgets) if (existing != null && !existing.IsDestroyed && existing.Owner == owner && existing.Kind == kind) placed++;
		// When the count goes over the cap, the first other match in list order is destroyed,
		// which is the earliest registered. For example, a third fan makes the count 3, which is
		// more than 2, so the first fan is removed. Mines skip this step.
		if (limit && kind != ExpansionKind.Mine && placed > maximum) foreach (PlacedGadget existing in gadgets) if (existing != null && !existing.IsDestroyed && existing.Owner == owner && existing.Kind == kind && existing != gadget) { Updater.DestroyFix(existing.gameObject); break; }
		if (kind != ExpansionKind.Fan && kind != ExpansionKind.Molotov) ExpansionVfx.Emit(kind, gadget.Center, 0.2f, new Fix(0.2), gadget.Normal * (Fix)2, 20f);
		return gadget;
	}
	/// <summary>
	/// Fire produced by a molotov impact. It always burns glue and cleans cake within 1.2 × scale.
	/// If the given terrain is unusable, it casts 3 units down from 0.2 above the point to find a
	/// surface, and gives up if none is valid.
	/// </summary>
	internal static void FireArea(int owner, Vec2 at, StickyRoundedRectangle terrain, Fix scale)
	{
		GlueBlob.BurnAt(null, at, new Fix(1.2) * scale); CakeSurface.CleanNear(at, new Fix(1.2) * scale);
		AbilityAudio.Play("molotov-break", 0.45f); ExpansionVfx.Burst(ExpansionKind.Molotov, at, 0.8f);
		if (!ValidFireSurface(terrain))
		{
			RaycastInformation hit = DetPhysics.Get().RaycastToClosestRoundedRect(at + Vec2.up * new Fix(0.2), Vec2.down, new Fix(3));
			terrain = hit.pp.fixTrans != null ? hit.pp.fixTrans.GetComponent<StickyRoundedRectangle>() : null;
		}
		if (!ValidFireSurface(terrain)) return;
		Player player = PlayerHandler.Get().GetPlayer(owner);
		// The fire uses the owner's colour material. Nothing is placed if the owner cannot be
		// found.
		if (player != null) Place(ExpansionKind.Molotov, owner, terrain, at, Vec2.right, scale, player.Color);
	}
	/// <summary>
	/// Requires the terrain and its rounded rect to be alive, active or enabled, and initialised.
	/// </summary>
	static bool ValidFireSurface(StickyRoundedRectangle terrain)
	{
		return terrain != null && !terrain.IsDestroyed && terrain.gameObject.activeInHierarchy && terrain.rr != null && !terrain.rr.IsDestroyed && terrain.rr.enabled && terrain.rr.initHasBeenCalled;
	}
	static GameObject prefab;
	/// <summary>
	/// Registering with Updater is what makes UpdateSim and LateUpdateSim run.
	/// </summary>
	void Awake() { Updater.RegisterUpdatable(this); position = GetComponent<FixTransform>(); image = GetComponent<SpriteRenderer>(); body = GetComponent<BoplBody>(); shape = GetComponent<DPhysicsCircle>(); image.sharedMaterial = ExpansionCatalog.SpriteMaterial; image.sortingLayerID = ExpansionCatalog.SortingLayer; image.sortingOrder = ExpansionCatalog.SortingOrder + 1; gadgets.Add(this); }
	void SyncPosition()
	{
		// Scale is read back from the collider on every call, so the offset follows any change to
		// the collider's Scale.
		scale = shape.Scale; offset = (Kind == ExpansionKind.Fan ? new Fix(1.05) : new Fix(0.35)) * scale;
		// The position is the surface point at the stored fraction, raised by offset. The right
		// axis is set to the tangent so the gadget lines up with the surface.
		if (ground != null && !ground.IsDestroyed) { ground.UpdateBounds(); position.position = ground.PositionFromLocalPlayerPos(localPosition, offset); Vec2 normal = ground.currentNormal(position.position); position.right = new Vec2(normal.y, -normal.x); }
		// Grounded gadgets have their velocities zeroed so the physics body cannot drift them.
		// Airborne mines keep their velocity.
		if (shape.initHasBeenCalled) { if (!airborne) { body.velocity = Vec2.zero; body.angularVelocity = Fix.Zero; } shape.UpdatePhysicsPositions(); }
	}
	/// <summary>
	/// Lifts the mine 0.5 × scale off the surface, detaches it and hands it to the new owner.
	/// Resetting age forces it to re-arm for 1.5 s. An extra 10 along the normal throws it clear of
	/// the surface. Returns false for non-mines and for mines that are already detonating.
	/// </summary>
	internal bool LaunchMine(Vec2 velocity, int owner)
	{
		if (Kind != ExpansionKind.Mine || detonating) return false;
		Vec2 normal = Normal; position.position += normal * new Fix(0.5) * scale;
		flightStart = position.position;
		ground = null; surfaceHidden = false; airborne = true; Owner = owner; GetComponent<Item>().OwnerId = owner; age = Fix.Zero; warning = Fix.Zero;
		body.velocity = velocity + normal * new Fix(10); return true;
	}
	/// <summary>
	/// playerPosition and range are compared as a perimeter fraction and a world distance. Matching
	/// mines and fans are deactivated and returned for the throw.
	/// </summary>
	internal static List<PlacedGadget> PickUpForThrow(StickyRoundedRectangle terrain, Fix playerPosition, Fix range)
	{
		List<PlacedGadget> hidden = new List<PlacedGadget>(); terrain.UpdateBounds();
		Fix circumference = terrain.Circumference();
		foreach (PlacedGadget gadget in gadgets)
		{
			if (gadget == null || gadget.IsDestroyed || !gadget.SurfaceVisible || gadget.ground != terrain || (gadget.Kind != ExpansionKind.Mine && gadget.Kind != ExpansionKind.Fan)) continue;
			Fix difference = Fix.Abs(gadget.localPosition - playerPosition);
			// Uses the shorter way around the loop. Fractions 0.05 and 0.95 differ by 0.9, so the
			// shorter gap is 0.1. Times a circumference of 20, that is 2 units.
			if (Fix.Min(difference, Fix.One - difference) * circumference >= range) continue;
			hidden.Add(gadget); gadget.gameObject.SetActive(false);
		}
		return hidden;
	}
	internal SpriteRenderer ThrowImage => image;
	/// <summary>
	/// Matches the sprite sizes LateUpdate uses: 0.6 for fans and 0.4 for mines.
	/// </summary>
	internal Fix ThrowScale => shape.Scale * (Kind == ExpansionKind.Fan ? new Fix(0.6) : new Fix(0.4));
	internal void ResumeAfterThrow()
	{
		// If the host terrain has gone, the gadget is destroyed instead of coming back.
		if (ground == null || ground.IsDestroyed) { Updater.DestroyFix(gameObject); return; }
		surfaceHidden = !ground.gameObject.activeInHierarchy; gameObject.SetActive(true); SyncPosition();
	}
	/// <summary>
	/// Attaches to the point of the stone's surface that lies furthest along normal, found as the
	/// closest point to a spot 1000 units out.
	/// </summary>
	internal void AttachToThrownStone(StickyRoundedRectangle stone, Vec2 normal, Vec2 direction)
	{
		ground = stone; ground.UpdateBounds();
		Vec2 surface = ground.GetClosestPoint(ground.GetGroundBody().position + normal * new Fix(1000));
		localPosition = ground.LocalPlayerPosFromPos(surface, Fix.Zero);
		Vec2 axis = ground.GetGroundBody().right;
		localDirection = new Vec2(Vec2.Dot(direction, axis), Vec2.Dot(direction, Vec2.MulByI(axis)));
		ResumeAfterThrow();
	}
	public override void UpdateSim(Fix delta)
	{
		// A thrown stone can be destroyed by the game itself. Never let placed
		// equipment stay alive with a missing host.
		if (!ReferenceEquals(ground, null)) { if (ground == null || ground.IsDestroyed) { Updater.DestroyFix(gameObject); return; } }
		// While the surface is hidden, hide and disable the gadget with it.
		surfaceHidden = ground != null && !ground.gameObject.activeInHierarchy; shape.enabled = !surfaceHidden; image.enabled = !surfaceHidden; if (surfaceHidden) return;
		// Applies the player time scale. A zero or negative step, such as a pause, does nothing
		// further.
		delta *= GameTime.PlayerTimeScale; if (delta <= Fix.Zero) return;
		// Kept so the code can tell whether this tick crosses the arm delay.
		Fix start = age;
		SyncPosition();
		LivingStatus livingStatus = GetComponent<LivingStatus>();
		// A frozen gadget neither ages nor acts, though its position is still synced above.
		if (livingStatus != null && livingStatus.FreezeRemaining > Fix.Zero) return;
		// A grounded mine or fan with no positive LifeRemaining gets its perimeter fraction from
		// CakeSurface.Slide, with zero input.
		if (ground != null && (Kind == ExpansionKind.Mine || Kind == ExpansionKind.Fan) && (livingStatus == null || livingStatus.LifeRemaining <= Fix.Zero)) { localPosition = CakeSurface.Slide(this, ground, localPosition, delta, Vec2.zero); SyncPosition(); }
		age += delta;
		if (airborne)
		{
			// Flight is integrated by hand: gravity is added to velocity, then velocity moves the
			// position. The collider is refreshed afterwards so hit tests see the new spot.
			body.velocity += Vec2.up * DetPhysics.Get().gravityAccel * delta;
			position.position += body.velocity * delta;
			shape.UpdatePhysicsPositions();
		}
		// The comparison with start makes the arm sound play only on the tick where age crosses
		// 1.5.
		if (Kind == ExpansionKind.Mine && start < MineArmDelay && age >= MineArmDelay) AudioManager.Get().Play("mineArmed");
		if (Kind == ExpansionKind.Mine) UpdateMine(delta);
		else if (Kind == ExpansionKind.Fan) UpdateFan(delta);
		else if (Kind == ExpansionKind.Molotov) UpdateFire();
	}
	/// <summary>Land a flying mine on the surface it hits, and remove it once it
	/// leaves the arena.</summary>
	public override void LateUpdateSim(Fix delta)
	{
		// flightStart holds the previous position. Casting across this tick's step catches
		// surfaces the mine would otherwise pass through. A hit on a valid surface pins the mine
		// there and ends its flight.
		if (airborne)
		{
			// Cast along the path travelled during the tick.
			Vec2 move = Center - flightStart; Fix distance = Vec2.Magnitude(move);
			// Moves that are almost zero are skipped, which avoids dividing by a tiny distance.
			if (distance > new Fix(0.001))
			{
				RaycastInformation hit = DetPhysics.Get().RaycastToClosestRoundedRect(flightStart, move / distance, distance);
				StickyRoundedRectangle rounded = hit.pp.fixTrans == null ? null : hit.pp.fixTrans.GetComponent<StickyRoundedRectangle>();
				if (ValidFireSurface(rounded))
				{
					ground = rounded; ground.UpdateBounds(); localPosition = ground.LocalPlayerPosFromPos(ground.GetClosestPoint(hit.nearPos), Fix.Zero);
					airborne = false;
				}
			}
			// The next tick's cast starts from here.
			flightStart = Center;
			if (ProjectileBounds.Outside(Center)) { Updater.DestroyFix(gameObject); return; }
		}
		if (surfaceHidden) return;
		SyncPosition();
	}
	/// <summary>
	/// On plain terrain the gadget moves 5 units per second, and only the sign of direction along
	/// the tangent matters. For example, a circumference of 25 and delta 0.1 move the fraction by
	/// 0.02.
	/// </summary>
	internal void MoveLiving(Vec2 direction, Fix delta)
	{
		if (ground == null || ground.IsDestroyed) return;
		// On cake, movement goes through Slide with the input scaled by 12.
		if (CakeSurface.At(ground, localPosition)) { localPosition = CakeSurface.Slide(this, ground, localPosition, delta, direction * (Fix)12); SyncPosition(); return; }
		Fix circumference = ground.Circumference(); if (circumference <= new Fix(0.001)) return;
		Vec2 tangent = new Vec2(Normal.y, -Normal.x);
		Fix sign = Vec2.Dot(direction, tangent) < Fix.Zero ? -Fix.One : Fix.One;
		localPosition = (localPosition + sign * (Fix)5 * delta / circumference) % Fix.One;
		if (localPosition < Fix.Zero) localPosition += Fix.One; SyncPosition();
	}
	void UpdateMine(Fix delta)
	{
		// Once triggered, the mine detonates after a 0.16 s fuse and does not check for contact
		// again.
		if (detonating) { warning += delta; if (warning >= new Fix(0.16)) Detonate(); return; }
		if (age < MineArmDelay) return;
		// Triggers are a player within reach and not more than 0.6 × scale below the surface
		// plane, a drill within 3 × scale, or a spike hitbox within 0.8 × scale. The first trigger
		// found ends the scan.
		foreach (MonoUpdatable updatable in Updater.updatables)
		{
			PlayerBody player = updatable as PlayerBody; Drill drill = updatable as Drill; SpikeAttack spike = updatable as SpikeAttack;
			if (player == null && drill == null && spike == null) continue;
			if (updatable == null || updatable.IsDestroyed || !updatable.gameObject.activeInHierarchy) continue;
			IPhysicsCollider collider = player == null ? null : player.GetComponent<IPhysicsCollider>();
			Fix touchRadius = player == null ? Fix.Zero : ExpansionActors.PlayerRadius(player);
			bool touching = player != null && collider != null && collider.enabled && collider.initHasBeenCalled && Vec2.Distance(player.position, Center) <= touchRadius + ExpansionMath.MineTriggerRadius(scale) && Vec2.Dot(player.position - Center, Normal) > -new Fix(0.6) * scale;
			if (drill != null) touching |= Vec2.Distance(drill.GetComponent<PlayerBody>().position, Center) <= (Fix)3 * scale;
			if (spike != null) touching |= ExpansionActors.Touches(spike.GetHitbox(), Center, new Fix(0.8) * scale);
			if (touching) { detonating = true; AudioManager.Get().Play("mineAnticipation"); return; }
		}
	}
	void Detonate()
	{
		// Guards against a second detonation of an object that is already destroyed.
		if (IsDestroyed) return;
		if (!string.IsNullOrEmpty(ExpansionCatalog.MineExplosionSound)) AudioManager.Get().Play(ExpansionCatalog.MineExplosionSound);
		// With no explosion prefab, players within 3 × scale are killed directly and credited to
		// the owner.
		if (ExpansionCatalog.ExplosionPrefab != null)
		{
			Explosion blast = FixTransform.InstantiateFixed(ExpansionCatalog.ExplosionPrefab, Center);
			blast.gameObject.SetActive(true); blast.PlayerOwnerId = Owner;
			blast.GetComponent<IPhysicsCollider>().Scale = scale * new Fix(0.65);
		}
		else foreach (MonoUpdatable updatable in Updater.updatables) { PlayerCollision player = updatable as PlayerCollision; if (player != null && !player.IsDestroyed && player.gameObject.activeInHierarchy && Vec2.Distance(player.GetComponent<PlayerBody>().position, Center) < (Fix)3 * scale) player.killPlayer(Owner); }
		ExpansionVfx.Burst(ExpansionKind.Mine, Center, 1.2f * (float)scale);
		Updater.DestroyFix(gameObject);
	}
	void UpdateFan(Fix delta)
	{
		// Each tick the fan scans all updatables. Smoke, loose terrain, projectiles and players
		// are pushed along Direction when they are inside the fan cone and the path to them is
		// clear.
		Vec2 direction = Direction; Fix strength = ExpansionMath.FanStrength(scale);
		foreach (MonoUpdatable updatable in Updater.updatables)
		{
			FlammableSmoke smoke = updatable as FlammableSmoke;
			BoplBody body = updatable as BoplBody;
			PlayerBody player = updatable as PlayerBody;
			if (smoke == null && body == null && player == null) continue;
			if (updatable == null || updatable.IsDestroyed || !updatable.gameObject.activeInHierarchy) continue;
			if (smoke != null && !smoke.IsDestroyed && smoke.gameObject.activeInHierarchy)
			{
				DPhysicsCircle shape = smoke.GetComponent<DPhysicsCircle>(); FixTransform transform = smoke.GetComponent<FixTransform>();
				if (shape.enabled && ExpansionMath.InFan(transform.position - Center, direction, scale) && ExpansionActors.ClearPath(Center, transform.position, null))
				{
					// Smoke is moved directly at 14 × strength per second, and only if its target
					// spot is also reachable.
					Vec2 target = transform.position + direction * (Fix)14 * strength * delta;
					if (ExpansionActors.ClearPath(transform.position, target, null)) { transform.position = target; shape.UpdatePhysicsPositions(); }
				}
			}
			StickyRoundedRectangle rounded = body == null ? null : body.GetComponent<StickyRoundedRectangle>();
			bool boulder = body != null && body.GetComponent<Boulder>() != null;
			// Only movable terrain is pushed: not the host, not boulders, and only with positive
			// inverse mass.
			if (rounded != null && rounded != ground && !boulder && body.HasBeenInitialized && body.InverseMass > Fix.Zero)
			{
				Vec2 point = rounded.GetClosestPoint(Center);
				if (ExpansionMath.InFan(point - Center, direction, scale) && ExpansionActors.ClearPath(Center, point, rounded.rr))
				{
					// The push is capped so speed along the direction tops out at 3 × strength.
					// For example, strength 1, delta 0.1 and an along-speed of 2.9 give min(0.16,
					// 0.1) = 0.1. Dividing by InverseMass turns that speed change into an impulse.
					Fix push = Fix.Min(delta * new Fix(1.6) * strength, 3 * strength - Vec2.Dot(body.velocity, direction));
					if (push > Fix.Zero) body.AddForce(direction * push / body.InverseMass, ForceMode2D.Impulse);
					AnimateVelocity animation = rounded.GetComponent<AnimateVelocity>();
					// Shifts the home position of animated platforms so they don't spring back
					// against the wind.
					if (animation != null && !animation.inSuddenDeath && !animation.isBeingControlled) animation.HomePosition += direction * delta * new Fix(0.5) * strength;
				}
			}
			// Projectiles and boulders other than the host get their velocity replaced with 120 ×
			// strength along the fan, unless they are blocked or frozen.
			if (ExpansionActors.IsProjectile(body) && (rounded == null || (boulder && rounded != ground)) && ExpansionMath.InFan(body.position - Center, direction, scale))
			{
				if (!ExpansionActors.ClearPath(Center, body.position, body.GetComponent<IPhysicsCollider>())) continue;
				LivingStatus status = body.GetComponent<LivingStatus>();
				if (status != null && status.FrozenProjectile) continue;
				body.velocity = direction * (Fix)120 * strength;
			}
			if (player != null && ExpansionMath.InFan(player.position - Center, direction, scale) && ExpansionActors.ClearPath(Center, player.position, null))
			{
				// Player push is capped so along-speed reaches at most 10 × strength, adding up to
				// 16 × strength per second.
				Fix push = Fix.Min(delta * (Fix)16 * strength, (Fix)10 * strength - Vec2.Dot(player.Velocity, direction));
				if (push > Fix.Zero) player.externalVelocity += direction * push;
			}
			// A player landing on the fan from above turns its blades.
			if (player != null && !player.IsDestroyed && player.gameObject.activeInHierarchy && age - lastTurn >= new Fix(0.4))
			{
				Vec2 side = player.position - Center;
				// Counts as a landing when the player is within 1.9 × scale of a point 0.7 × scale
				// above the centre, on the open side of the surface, and moving into it faster
				// than 1.
				if (Vec2.Distance(player.position, Center + Normal * new Fix(0.7) * scale) <= new Fix(1.9) * scale
					&& Vec2.Dot(side, Normal) >= Fix.Zero && Vec2.Dot(player.Velocity, Normal) < -(Fix)1)
				{
					// Snaps the current heading to the nearest eighth of a turn, giving −4 to 4.
					int current = (int)Fix.Round(Fix.Atan2(localDirection.y, localDirection.x) / (Fix.Pi / (Fix)4));
					// Adding 8 keeps the sum positive before the modulo. For example, current −2
					// with a step of 3 gives 9 % 8 = 1, which is 45°.
					int scattered = (current + Updater.RandomInt(1, 8) + 8) % 8;
					localDirection = new Vec2(Fix.Pi / (Fix)4 * (Fix)scattered); Turns++; lastTurn = age; player.externalVelocity += Normal * (Fix)10;
					ExpansionVfx.Burst(ExpansionKind.Fan, Center, 0.45f); AbilityAudio.Play("fan-place", 0.35f, 1.3f);
				}
			}
		}
		if (Updater.SimulationTicks % 12 == 0) ExpansionVfx.Emit(ExpansionKind.Fan, Center + direction, 0.24f * (float)scale, new Fix(0.28), direction * (Fix)16, 0f, -1, this);
	}
	/// <summary>
	/// A fire lasts 4 seconds of age, and each successful melt takes 0.75 s off that.
	/// </summary>
	void UpdateFire()
	{
		if (age >= (Fix)4) { Updater.DestroyFix(gameObject); return; }
		// Fans blowing over the fire bend its flames.
		fireWind = Vec2.zero;
		foreach (PlacedGadget fan in gadgets)
		if (fan != null && !fan.IsDestroyed && fan.Kind == ExpansionKind.Fan && fan.SurfaceVisible && ExpansionMath.InFan(Center - fan.Center, fan.Direction, fan.scale) && ExpansionActors.ClearPath(fan.Center, Center, shape)) { LivingStatus status = fan.GetComponent<LivingStatus>(); if (status == null || status.FreezeRemaining <= Fix.Zero) fireWind += fan.Direction * ExpansionMath.FanStrength(fan.scale); }
		if (Vec2.Magnitude(fireWind) > Fix.One) fireWind = Vec2.NormalizedSafe(fireWind);
		// Burn glue, clean the cake and ignite smoke along the flames.
		for (int i = 0; i < 5; i += 2) { Vec2 surface, normal; FirePoint(i, out surface, out normal); GlueBlob.BurnAt(ground, surface + normal * new Fix(0.18) * scale, new Fix(0.85) * scale); CakeSurface.CleanNear(surface, new Fix(0.85) * scale); ExpansionActors.IgniteSmoke(surface + normal * new Fix(0.66) * scale + fireWind * new Fix(0.5) * scale, new Fix(1.15) * scale); }
		// Iterates a copy, so entries added or removed by calls inside the loop don't affect this
		// pass.
		foreach (MonoUpdatable updatable in Updater.updatables.ToArray())
		{
			// A melt can push age past 4 partway through the loop. The fire stops acting right
			// away and is destroyed on its next tick.
			if (age >= (Fix)4) return;
			LivingStatus status = updatable as LivingStatus; PlayerCollision player = updatable as PlayerCollision; Grenade grenade = updatable as Grenade;
			if (status == null && player == null && grenade == null) continue;
			if (updatable == null || updatable.IsDestroyed || !updatable.gameObject.activeInHierarchy) continue;
			if (status != null && status.FreezeRemaining > Fix.Zero)
			{
				IPhysicsCollider collider = status.GetComponent<IPhysicsCollider>();
				// Frozen things that touch the flames melt, and each melt shortens the fire.
				if (collider != null && collider.enabled && collider.initHasBeenCalled && TouchesFire(collider.position, ExpansionActors.Radius(collider)) && status.Melt()) age += new Fix(0.75);
			}
			if (player != null && player.enabled)
			{
				PlayerBody body = player.GetComponent<PlayerBody>(); if (body == null) continue;
				IPhysicsCollider collider = player.GetComponent<IPhysicsCollider>(); if (collider == null || collider.IsDestroyed || !collider.enabled || !collider.initHasBeenCalled) continue;
				// The drill's underground state is private.
				Fix playerRadius=ExpansionActors.PlayerRadius(body); Drill drill = player.GetComponent<Drill>(); bool underground = drill != null && (bool)AccessTools.Field(typeof(Drill), "isUnderground").GetValue(drill); LivingStatus playerStatus = player.GetComponent<LivingStatus>(); SlimeController slime = ExpansionActors.Slime(player.gameObject); if (playerStatus == null && slime != null) playerStatus = slime.GetComponent<LivingStatus>();
				// Players drilling underground are unaffected. Others in the flames melt if they
				// are frozen, and die, credited to the owner, unless FireProtected.
				if (!underground && TouchesFire(body.position, playerRadius)) { if (playerStatus != null && playerStatus.Melt()) age += new Fix(0.75); if (playerStatus == null || !playerStatus.FireProtected) player.killPlayer(Owner); }
			}
			if (grenade != null && grenade.enabled && grenade.hasBeenThrown && grenade.body != null && grenade.body.HasBeenInitialized)
			{
				IPhysicsCollider collider = grenade.GetComponent<IPhysicsCollider>(); LivingStatus grenadeStatus=grenade.GetComponent<LivingStatus>();
				// Thrown grenades that are not frozen detonate when they touch the flames.
				if (collider != null && collider.enabled && (grenadeStatus == null || grenadeStatus.FreezeRemaining<=Fix.Zero) && TouchesFire(grenade.body.position, ExpansionActors.Radius(collider))) grenade.Detonate();
			}
		}
		// Every 16 ticks a particle is emitted at one of five lanes in turn, spaced from −1.8 to
		// 1.8 × scale along the tangent.
		if (Updater.SimulationTicks % 16 == 0) { Vec2 tangent = new Vec2(Normal.y, -Normal.x); int lane = Updater.SimulationTicks / 16 % 5; Fix across = (Fix)(lane - 2) * new Fix(0.9) * scale; ExpansionVfx.Emit(ExpansionKind.Molotov, Center + tangent * across, 0.12f * (float)scale, new Fix(0.5), Normal * (Fix)4 + tangent, 70f, 3, this); }
	}
	void LateUpdate()
	{
		// Instances that Place has not set up have no frames and are skipped.
		if (frames == null) return;
		// The ambient loop plays only while the gadget is visible and not frozen. The fire sound
		// stops at 3.8 s, just before the 4 s lifetime ends.
		LivingStatus status = GetComponent<LivingStatus>(); if (ambientSound != null) ambientSound.Enabled = SurfaceVisible && (status == null || status.FreezeRemaining <= Fix.Zero) && (Kind == ExpansionKind.Fan || Kind == ExpansionKind.Molotov && age < new Fix(3.8));
		if (Kind == ExpansionKind.Molotov)
		{
			// Molotov fires hide the sprite and leave drawing to fireVisual.
			image.enabled = false; transform.localScale = Vector3.one * (0.6f * (float)shape.Scale);
			if (fireVisual != null) fireVisual.Render((float)age, SurfaceVisible);
			return;
		}
		if (Kind == ExpansionKind.Fan)
		{
			transform.localScale = Vector3.one * (0.6f * (float)shape.Scale);
			fanVisual.Render(Direction, Normal, (float)age, SurfaceVisible);
			return;
		}
		image.enabled = SurfaceVisible; if (!image.enabled) return;
		// Mine frames: 0 while unarmed, 1 once armed, and 2 and 3 alternating every tick while
		// detonating. Other gadgets cycle four frames at 12 per second.
		int frame = Kind == ExpansionKind.Mine ? (detonating ? 2 + Updater.SimulationTicks % 2 : age < MineArmDelay ? 0 : 1) : (int)(age * 12 % 4);
		// width × pop and height × (2 − pop) give a squash that keeps the sum constant. It runs at
		// 55 rad/s with ±12% while detonating, otherwise at 7 rad/s with ±2.5%.
		image.sprite = frames[frame]; float size = (Kind == ExpansionKind.Fan ? 0.6f : 0.4f) * (float)shape.Scale; float pop = 1 + Mathf.Sin((float)age * (detonating ? 55 : 7)) * (detonating ? 0.12f : 0.025f);
		transform.localScale = new Vector3(size * pop, size * (2 - pop), 1);
	}
	/// <summary>
	/// Both hooks remove the entry, and removing one that is already gone does nothing.
	/// </summary>
	public override void OnDestroyUpdatable() { gadgets.Remove(this); }
	void OnDestroy() { gadgets.Remove(this); }
	internal static void ResetForLevel()
	{
		ThrowGadgetTransfer.Clear();
		// Deactivating first hides each gadget at once, before the destroy takes effect.
		foreach (PlacedGadget gadget in gadgets.ToArray()) if (gadget != null) { gadget.gameObject.SetActive(false); UnityEngine.Object.Destroy(gadget.gameObject); }
		gadgets.Clear();
	}
	/// <summary>
	/// A fan can be duplicated only once and gives one copy. A mine gives three copies unless
	/// single is set. Non-mine copies stop once the registry holds 64.
	/// </summary>
	internal void Duplicate(bool single)
	{
		if (Kind == ExpansionKind.Fan && fanDuplicated) return;
		Player owner = PlayerHandler.Get().GetPlayer(Owner);
		if (owner == null) return;
		if (Kind == ExpansionKind.Fan)
		{
			if (gadgets.Count >= 64) return;
			fanDuplicated = true; single = true;
		}
		Vec2 tangent = new Vec2(Normal.y, -Normal.x);
		for (int index = 0; index < (single ? 1 : 3) && (Kind == ExpansionKind.Mine || gadgets.Count < 64); index++)
		{
			// Copies alternate sides. With scale 1, index 0 is +2.4, index 1 is −2.4 and index 2
			// is +4.8.
			Fix offset = new Fix(index / 2 + 1) * new Fix(2.4) * shape.Scale; if (index % 2 != 0) offset = -offset;
			PlacedGadget copy = Place(Kind, Owner, ground, Center + tangent * offset, Direction, shape.Scale, owner.Color, false);
			if (copy == null) continue;
			// Copies inherit the timers, so copies of a detonating mine also go off, and copies of
			// an airborne mine keep flying.
			copy.age = age; copy.detonating = detonating; copy.warning = warning;
			if (airborne) { copy.airborne = true; copy.flightStart = copy.Center; copy.body.velocity = body.velocity; }
			LivingStatus.CopyTo(gameObject, copy.gameObject);
			if (Kind == ExpansionKind.Fan) copy.fanVisual.SetColor(fanVisual.BladeColor);
			ExpansionVfx.Burst(ExpansionKind.Swap, copy.Center, 0.3f);
		}
	}
}
}
