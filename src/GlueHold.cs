/*
 * Two static classes implement the glue effects, sharing the `bindings` list and the `remaining`
 * timer map. GlueHold pins movable, non-composite bodies to a sticky surface. Attach stores each
 * body's pose in the ground body's frame and sets its inverse mass to zero. The Simulate prefix
 * moves each pinned body to that pose before every physics step, and Release puts the stored mass
 * back. GluePlayer runs per-player slow timers on the simulation clock and scales movement and
 * jumping through prefix/finalizer pairs that restore the original fields. It also lets a drilling
 * player leave a blob at a free spot found by FindExit.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Timers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using Steamworks;
using Steamworks.Data;
using BoplFixedMath;
using Object = UnityEngine.Object;


namespace BoplArsenal;

/// <summary>
/// While bound, a body has zero inverse mass, which is the same state Attach treats as immovable;
/// its real inverse mass is kept only in its Binding until Release writes it back.
/// </summary>
internal static class GlueHold {
	// one entry per body that currently rides a blob: remembered so they can
	// be pulled off and so each frame can move them with the blob
    private sealed class Binding {
        internal BoplBody Item;
        internal StickyRoundedRectangle Ground;
        internal Vec2 Offset; // position relative to the ground, in its frame
        internal Fix Angle;
        internal Fix Mass;
        internal Fix Scale; // collider scale seen at the last check
    }

	/// <summary>
	/// Shared by Attach, Release, the Follow prefix and the Duplicate patch; Attach never adds a
	/// second entry for the same body.
	/// </summary>
	private static readonly List<Binding> bindings = new();

	internal static bool Held(BoplBody item) => bindings.Exists(x => x.Item == item);

	// starts the hold
	internal static void Attach(BoplBody item, StickyRoundedRectangle surface) {
		// Refusing an already held body matters: its inverse mass is already zero, so a second
		// binding would store zero as the mass to restore.
		if (item == null || Held(item) || !item.HasBeenInitialized
			|| !GlueRigid.Valid(surface) || item.IsBeingHeld()) return;
		var collider = item.GetComponent<IPhysicsCollider>();
		// frozen or immovable bodies stay out of the glue
		var status = item.GetComponent<LivingStatus>();
		// A body whose inverse mass is already zero or below is immovable and is skipped; a frozen
		// body is also left out.
		if (collider == null || collider.IsComposite() || item.InverseMass <= Fix.Zero
			|| status != null && status.FreezeRemaining > Fix.Zero) return;
		// The offset is complex-multiplied by a vector built from the negated ground rotation;
		// Follow multiplies it back by ground.right, so the body keeps its place on the ground as
		// the ground turns.
		var ground = surface.GetGroundBody();
		// binds the body to the ground body of the blob
		bindings.Add(new Binding {
			Item = item,
			Ground = surface,
			Offset = Vec2.ComplexMul(item.position - ground.position,
				new Vec2(-ground.rotation)),
			Angle = item.rotation - ground.rotation,
			Mass = item.InverseMass,
			Scale = collider.Scale
		});
		// The mass and velocities are cleared only after the Binding has captured the real inverse
		// mass.
		item.InverseMass = Fix.Zero;
		item.velocity = Vec2.zero;
		item.angularVelocity = Fix.Zero;
	}

	/// <summary>
	/// The binding is always removed, even when the body is gone; a frozen body gets its mass
	/// through ReleaseGlueMass instead of a direct write.
	/// </summary>
	private static void Release(Binding binding) {
		var item = binding.Item;
		if (item != null && !item.IsDestroyed && item.HasBeenInitialized) {
			var status = item.GetComponent<LivingStatus>();
			if (status != null && status.FreezeRemaining > Fix.Zero)
				status.ReleaseGlueMass(binding.Mass);
			else
				item.InverseMass = binding.Mass;
		}
		bindings.Remove(binding);
	}

	/// <summary>
	/// Does nothing for a body that has no binding.
	/// </summary>
	internal static void Detach(BoplBody item) {
		var binding = bindings.Find(x => x.Item == item);
		if (binding != null) Release(binding);
	}

	internal static void Reset() {
		// Iterates over a copy because Release removes entries from the list.
		foreach (var binding in bindings.ToArray()) Release(binding);
	}

	[HarmonyPatch(typeof(DetPhysics), nameof(DetPhysics.Simulate))]
	private static class Follow {
		// runs before each physics step
		private static void Prefix() {
			// Walks backwards so a Release at index k, which shifts only later entries, does not
			// skip any binding.
			for (var k = bindings.Count - 1; k >= 0; k--) {
				var binding = bindings[k];
				var item = binding.Item;
				// The hold ends when the body or its blob is destroyed or inactive, the blob's
				// rounded rectangle is disabled, or the body has been picked up.
				if (item == null || item.IsDestroyed
					|| !item.gameObject.activeInHierarchy
					|| !GlueRigid.Valid(binding.Ground)
					|| !binding.Ground.gameObject.activeInHierarchy
					|| !binding.Ground.rr.enabled || item.IsBeingHeld()) {
					Release(binding);
					continue;
				}
				var collider = item.GetComponent<IPhysicsCollider>();
				var scale = collider.Scale;
				// keeps the stored mass in step with any change in size
				binding.Mass = ExpansionMath.RescaleMass(binding.Mass, binding.Scale, scale);
				binding.Scale = scale;

				var ground = binding.Ground.GetGroundBody();
				var position = ground.position + Vec2.ComplexMul(ground.right, binding.Offset);
				// Once the blob no longer covers the body's radius at the target spot, the body is
				// let go instead of being moved there.
				if (!GlueBlob.Covers(binding.Ground, position, ExpansionActors.Radius(collider))) {
					Release(binding);
					continue;
				}
				// Set again on every step so the body stays immovable even if its mass was written
				// elsewhere since the last step.
				item.InverseMass = Fix.Zero;
				item.position = position;
				// Angle is kept relative to the ground: a body at 30 degrees on ground at 10
				// stores 20, and when the ground reaches 50 the body is set to 70.
				item.rotation = ground.rotation + binding.Angle;
				item.velocity = Vec2.zero;
				item.angularVelocity = Fix.Zero;
				// The collider is synced after the direct pose writes, so the coming step uses the
				// new position.
				collider.UpdatePhysicsPositions();
			}
		}
	}

	// the real mass is restored while a held body is copied, so the copy is not glued in place
	[HarmonyPatch(typeof(ShootDuplicator), nameof(ShootDuplicator.DuplicateObject))]
	private static class Duplicate {
		/// <summary>
		/// Runs first so later prefixes and the copy see the real inverse mass; __state hands the
		/// original body to the Finalizer.
		/// </summary>
		[HarmonyPriority(Priority.First)]
		private static void Prefix(GameObject obj, out BoplBody __state) {
			__state = null;
			var item = obj.GetComponent<BoplBody>();
			var binding = bindings.Find(x => x.Item == item);
			if (binding == null) return;
			__state = item;
			var status = item.GetComponent<LivingStatus>();
			if (status != null && status.FreezeRemaining > Fix.Zero)
				status.ReleaseGlueMass(binding.Mass);
			item.InverseMass = binding.Mass;
		}

		/// <summary>
		/// Runs even if DuplicateObject throws, setting the original back to zero inverse mass, and
		/// returns the exception unchanged so it still propagates.
		/// </summary>
		private static Exception Finalizer(BoplBody __state, Exception __exception) {
			if (__state != null && !__state.IsDestroyed && __state.HasBeenInitialized)
				__state.InverseMass = Fix.Zero;
			return __exception;
		}
	}
}

internal static class GluePlayer {
	// how long each player stays slowed
	private static readonly Dictionary<int, Fix> remaining = new();
	/// <summary>
	/// A reusable hit buffer for the circle casts in FindExit, passed by reference.
	/// </summary>
	private static PhysicsParent[] exitHits = new PhysicsParent[16];

	// tries the closest spot on the ground first, then alternately further each way
	private static bool FindExit(StickyRoundedRectangle ground, Vec2 at, Fix radius,
			out Vec2 exit) {
		ground.UpdateBounds();
		// Positions along the ground are handled as a local coordinate that wraps in [0, 1).
		var around = ground.LocalPlayerPosFromPos(ground.GetClosestPoint(at), Fix.Zero);
		for (var k = 0; k < 17; k++) {
			var step = k == 0 ? Fix.Zero
				: (Fix)((k + 1) / 2) / (Fix)16 * (k % 2 == 0 ? -Fix.One : Fix.One);
			// Adding One before the modulo keeps the value non-negative: around 0.05 with a step
			// of -2/16 gives 0.925.
			var local = (around + step + Fix.One) % Fix.One;
			var position = ground.PositionFromLocalPlayerPos(local,
				radius + (Fix)0.12m);
			// A candidate is rejected if it lies outside the scene, fails the water clearance, or
			// the circle cast reports any hit.
			if (!SceneBounds.IsInSceneBounds(position)
				|| !ExpansionMath.ClearsWater(position.y, radius,
					SceneBounds.WaterHeight, Constants.isSpaceLevel)
				|| DetPhysics.Get().circleCastRoundedRect(position, radius,
					ref exitHits) != 0)
				continue;
			exit = position;
			return true;
		}
		// On failure, exit is the input point and the caller must check the return value.
		exit = at;
		return false;
	}

	// slows the slime at once and starts its timer
	internal static void Apply(SlimeController slime) {
		// Setting the timer to 2 restarts it; repeated hits do not stack.
		remaining[slime.playerNumber] = (Fix)2;
		var physics = slime.GetComponent<PlayerPhysics>();
		physics.groundedSpeed = Fix.Zero;
		var body = slime.GetComponent<PlayerBody>();
		body.selfImposedVelocity = body.externalVelocity = Vec2.zero;
	}

	/// <summary>
	/// The factor grows from 0 to 1 as the timer runs out: 2 seconds left gives 0, 0.5 left gives
	/// 0.75, and no entry gives 1.
	/// </summary>
	internal static Fix Factor(int player) =>
		remaining.TryGetValue(player, out var time)
			? Fix.Clamp01(Fix.One - time / (Fix)2) : Fix.One;

	internal static void Reset() => remaining.Clear();

	// runs the timers on the game's own clock
	[HarmonyPatch(typeof(Updater), nameof(Updater.TickSimulation))]
	private static class Clock {
		private static readonly List<int> players = new();

		private static void Postfix(Fix deltaTime) {
			players.Clear();
			// The keys are copied into a reused list because the loop removes entries from and
			// writes into the dictionary.
			players.AddRange(remaining.Keys);
			foreach (var player in players) {
				var left = remaining[player]
					- GameTime.FixedDeltaTime(player, deltaTime);
				if (left <= Fix.Zero) remaining.Remove(player);
				else remaining[player] = left;
			}
		}
	}

	// slows movement while the timer runs
	[HarmonyPatch(typeof(PlayerPhysics), nameof(PlayerPhysics.Move))]
	private static class Slow {
		private static void Prefix(PlayerPhysics __instance,
				ref Vec2 inputVector, out Fix __state) {
			// The original Speed is saved here and restored by the Finalizer, so the reduced speed
			// lasts only for this Move call.
			__state = __instance.Speed;
			// bodies without a player id are left alone
			var holder = __instance.GetComponent<IPlayerIdHolder>();
			if (holder == null) return;
			var factor = Factor(holder.GetPlayerId());
			// and slows further while standing in a blob
			if (__instance.IsGrounded() && GlueBlob.Covers(
					__instance.getAttachedGround(),
					__instance.GetComponent<PlayerBody>().position, __instance.radius))
				factor = Fix.Min(factor, (Fix)0.4m);
			if (factor == Fix.One) return;

			__instance.Speed *= factor;
			// groundedSpeed and the horizontal self-imposed velocity are clamped to the reduced
			// speed and are not restored afterwards.
			__instance.groundedSpeed = Fix.Clamp(
				__instance.groundedSpeed, -__instance.Speed, __instance.Speed);
			inputVector = inputVector * factor;
			var body = __instance.GetComponent<PlayerBody>();
			body.selfImposedVelocity = new Vec2(
				Fix.Clamp(body.selfImposedVelocity.x, -__instance.Speed,
					__instance.Speed),
				body.selfImposedVelocity.y);
		}

		private static Exception Finalizer(PlayerPhysics __instance, Fix __state,
				Exception __exception) {
			__instance.Speed = __state;
			return __exception;
		}
	}

	// while standing in the blob, the jump is weaker
	[HarmonyPatch(typeof(PlayerPhysics), nameof(PlayerPhysics.Jump))]
	private static class StickyJump {
		private static void Prefix(PlayerPhysics __instance, out Fix __state) {
			// jumpStrength is scaled to 0.35 only when grounded inside a blob, and the Finalizer
			// always restores it.
			__state = __instance.jumpStrength;
			if (!__instance.IsGrounded() || !GlueBlob.Covers(
					__instance.getAttachedGround(),
					__instance.GetComponent<PlayerBody>().position, __instance.radius))
				return;
			__instance.jumpStrength *= (Fix)0.35m;
		}

		private static Exception Finalizer(PlayerPhysics __instance, Fix __state,
				Exception __exception) {
			__instance.jumpStrength = __state;
			return __exception;
		}
	}

	// drilling in the blob opens the way out toward a free spot
	[HarmonyPatch(typeof(Drill), nameof(Drill.UpdateSim))]
	private static class StickyDrill {
		/// <summary>
		/// Returning true runs the original UpdateSim; returning false replaces it for this tick.
		/// </summary>
		private static bool Prefix(Drill __instance, Fix SimDeltaTime,
				StickyRoundedRectangle ___currentPlatform, Ability ___ability,
				PlayerBody ___body, PlayerInfo ___playerInfo) {
			if (GlueBlob.Active.Count == 0 || ___ability == null || ___body == null) return true;
			// When the player's scaled time step is zero or below, the original runs unchanged.
			if (GameTime.FixedDeltaTime(___ability.GetPlayerId(), SimDeltaTime) <= Fix.Zero) return true;

			var support = ___currentPlatform;
			// The current platform is tested first and the attached ground second, each with a
			// radius of 1.5 around the drill body.
			if (!GlueBlob.Covers(support, ___body.position, (Fix)1.5m)) {
				support = ___playerInfo.currentlyAttachedGround;
				if (!GlueBlob.Covers(support, ___body.position, (Fix)1.5m)) return true;
			}
			var slime = ___playerInfo.slimeController;
			if (slime == null || slime.IsDestroyed) return true;
			var physics = slime.GetComponent<PlayerPhysics>();
			if (physics == null) return true;
			var radius = physics.radius;
			if (!FindExit(support, ___body.position, radius, out var exit)) return true;

			// The exit spot is passed to ExitAbility, and the slime body is then also placed
			// there, with its velocities cleared and its collider synced, before being attached to
			// the blob's ground.
			__instance.ExitAbility(new AbilityExitInfo {
				position = exit, isGrounded = false, radius = radius
			});
			// The original is skipped even when the slime cannot be moved, because the ability has
			// already been exited.
			if (!slime.gameObject.activeInHierarchy) return false;
			var body = slime.GetComponent<PlayerBody>();
			if (body == null) return false;
			body.position = exit;
			body.selfImposedVelocity = body.externalVelocity = Vec2.zero;
			var movable = body.GetComponent<IPhysicsCollider>();
			if (movable != null) movable.UpdatePhysicsPositions();
			physics.AttachToGround(support, exit);
			return false;
		}
	}
}
