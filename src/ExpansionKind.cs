/*
 * Names each expansion effect; the ice platform passes the Ice value when it plays its spawn
 * burst.
 */
using BoplFixedMath;
using HarmonyLib;
using PhysicsEngine;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoplArsenal
{
    public enum ExpansionKind { Baseball, Golf, Swap, Mine, Fan, Ice, Molotov, Life, Balloon, Traverse, Chameleon, Glue, Cake, Roulette, GravityFlip, ZeroGravity }
}
