/*
 * Defines an ability that does nothing. It registers with the updater on Awake and has empty
 * lifecycle and cooldown methods. It reports a cooldown of one, counts as instant and pauses its
 * cooldown during time stop.
 */
using System;
using BoplFixedMath;
using UnityEngine;

namespace BoplArsenal
{
    public sealed class EmptyAbility : AbilityMonoBehaviour
    {
        private void Awake()
        {
            Updater.RegisterUpdatable(this);
        }

        public override void Init()
        {
        }

        public override void UpdateSim(Fix delta)
        {
        }

        public override bool IsRope
        {
            get { return false; }
        }

        public override bool CooldownStoppedDuringTimeStop
        {
            get { return true; }
        }

        public override bool IgnoreNextCooldown
        {
            get { return false; }
        }

        public override Fix GetCooldown()
        {
            return Fix.One;
        }

        public override bool IsInstant()
        {
            return true;
        }

        public override bool IsCastable(Player player)
        {
            // Reports the ability as not castable for any player.
            return false;
        }

        public override void UpdateCooldowns(PlayerBody body)
        {
        }

        public override PlayerCollision GetPlayerCollision()
        {
            // No collision or slime controller is linked, so both getters return null.
            return null;
        }

        public override SlimeController GetSlimeController()
        {
            return null;
        }

        public override void EnterAbility(PlayerInfo info, Action<AbilityExitInfo> exit)
        {
        }

        public override void ExitAbility(AbilityExitInfo info)
        {
        }
    }
}
