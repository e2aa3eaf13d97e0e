/*
 * Component that stores the id of the player a game object belongs to.
 */
using System;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BoplArsenal;

internal sealed class SpikeOwnership : MonoBehaviour
{
    public int PlayerId;
}
