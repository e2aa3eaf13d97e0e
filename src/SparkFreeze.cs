/*
 * Freezes spark chains wherever a node, its child or its parent has freeze time left. A Harmony
 * prefix on SimpleSparkNode.UpdateSim runs RefreshOne each simulation step and skips the original
 * update while the node is frozen. On the first frozen step, the node's layer, lightning line and
 * orb animation are saved in a static dictionary; the line is then hidden, the animation stopped
 * and the node moved to NonLethalTerrain. Once no neighbour is frozen, the saved state is restored
 * and the entry removed.
 */
using System.Reflection;
using HarmonyLib;
using BoplFixedMath;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BoplArsenal
{
	internal static class SparkFreeze
	{
		private static readonly FieldInfo parentField = AccessTools.Field(typeof(SimpleSparkNode), "parentNode");
		private static readonly FieldInfo lineField = AccessTools.Field(typeof(SimpleSparkNode), "lightningLine");
		/// <summary>
		/// An entry exists only while its node is suspended, and it holds the pre-freeze values to
		/// restore.
		/// </summary>
		private static readonly Dictionary<SimpleSparkNode, Suspended> suspended = new Dictionary<SimpleSparkNode, Suspended>();

		private sealed class Suspended
		{
			internal int Layer;
			internal DPhysicsBox Line;
			internal bool LineActive;
			internal bool AnimationEnabled;
		}

		private static bool Frozen(SimpleSparkNode node)
		{
			if (node == null || node.IsDestroyed) return false;
			LivingStatus status = node.GetComponent<LivingStatus>();
			return status != null && status.FreezeRemaining > Fix.Zero;
		}

		private static bool RefreshOne(SimpleSparkNode node)
		{
			if (node == null || node.IsDestroyed) return false;
			SimpleSparkNode parent = (SimpleSparkNode)parentField.GetValue(node);
			// One frozen node also suspends its immediate neighbours, so the links on both sides
			// of it stop.
			bool freeze = Frozen(node) || Frozen(node.childNode) || Frozen(parent);
			if (freeze)
			{
				Suspended state;
				// State is captured only on the first frozen step, so later steps don't overwrite
				// the original values with frozen ones.
				if (!suspended.TryGetValue(node, out state))
				{
					state = new Suspended { Layer = node.gameObject.layer, Line = (DPhysicsBox)lineField.GetValue(node), AnimationEnabled = node.OrbAnimation && node.OrbAnimation.enabled };
					state.LineActive = state.Line && state.Line.gameObject.activeSelf;
					suspended[node] = state;
				}
				if (state.Line && !state.Line.IsDestroyed) state.Line.gameObject.SetActive(false);
				if (node.OrbAnimation) node.OrbAnimation.enabled = false;
				node.gameObject.layer = LayerMask.NameToLayer("NonLethalTerrain");
				node.GetComponent<DPhysicsCircle>().UpdateLayer();
			}
			else if (suspended.TryGetValue(node, out Suspended state))
			{
				suspended.Remove(node);
				node.gameObject.layer = state.Layer;
				node.GetComponent<DPhysicsCircle>().UpdateLayer();
				if (node.OrbAnimation) node.OrbAnimation.enabled = state.AnimationEnabled;
				if (state.Line && !state.Line.IsDestroyed) state.Line.gameObject.SetActive(state.LineActive);
			}
			return freeze;
		}

		internal static void Refresh(SimpleSparkNode node)
		{
			if (node == null || node.IsDestroyed) return;
			RefreshOne(node);
			RefreshOne(node.childNode);
			RefreshOne((SimpleSparkNode)parentField.GetValue(node));
		}

		/// <summary>
		/// With restoreFrozen false, the saved layer and animation are put back without removing
		/// the entry or touching the line; with true, the freeze check simply runs again.
		/// </summary>
		internal static void PrepareClone(SimpleSparkNode node, bool restoreFrozen)
		{
			if (node == null || node.IsDestroyed || !suspended.TryGetValue(node, out Suspended state)) return;
			if (restoreFrozen)
			{
				RefreshOne(node);
			}
			else
			{
				node.gameObject.layer = state.Layer;
				node.GetComponent<DPhysicsCircle>().UpdateLayer();
				if (node.OrbAnimation) node.OrbAnimation.enabled = state.AnimationEnabled;
			}
		}

		internal static void Clear()
		{
			// Iterates over a copy because RefreshOne removes entries; nodes that are still frozen
			// keep theirs, hence the final Clear.
			foreach (SimpleSparkNode node in new List<SimpleSparkNode>(suspended.Keys)) RefreshOne(node);
			suspended.Clear();
		}

		[HarmonyPatch(typeof(SimpleSparkNode), "UpdateSim")]
		private static class UpdateCircuit
		{
			/// <summary>
			/// Returning false skips the original UpdateSim while the node is frozen.
			/// </summary>
			private static bool Prefix(SimpleSparkNode __instance) => !RefreshOne(__instance);
		}
	}
}
