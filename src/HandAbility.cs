/*
 * Implements a hand-shaped ability that takes an enemy's ability. CreatePrefab builds a persistent
 * template by cloning a MagnetGun object and stripping it. Each cast runs OnEnterAbility, then
 * UpdateSim steps through the Phase values in order, resetting a shared elapsed timer on every
 * change. Grip calls TryGrab once, which uses FindTarget and AbilityTheft.Steal, and Return ends
 * in ExitAbility. LateUpdate copies colours onto the hand's renderers and draws a frame over the
 * chosen target's matching ability indicator. HandReach holds the reach test and a cooldown
 * helper, and IconLayout computes grid positions for icons.
 */
using System;
using BoplFixedMath;
using UnityEngine;
using HarmonyLib;

namespace BoplArsenal
{
    public sealed class HandAbility : MonoUpdatable, IAbilityComponent
    {
        /// <summary>
        /// Phases run in declaration order. Each duration is measured from the moment Change resets
        /// elapsed.
        /// </summary>
        private enum Phase
        {
            Enter,
            Aim,
            Reach,
            Grip,
            Return
        }

        public Sprite OpenSprite, ReachSprite, CurlSprite, GripSprite;
        public AnimationData FaceAnimations;

        private Ability ability;
        private PlayerBody body;
        private PlayerPhysics physics;
        private DPhysicsBox hitbox;
        private SpriteRenderer root, visual;
        private SpriteRenderer face, prize, targetWarning;
        private SlimeController warnedTarget;
        private SpriteAnimator eyes;
        private PlayerInfo info;
        private Player player;
        private Vec2 direction;
        /// <summary>
        /// elapsed restarts at zero on every phase change. normalRadius is the physics radius at
        /// scale 1, so radius can be rebuilt as normalRadius times the current scale.
        /// </summary>
        private Fix elapsed, normalRadius;
        /// <summary>
        /// grabbed limits TryGrab to one call per cast. exited makes UpdateSim and ExitAbility do
        /// nothing once the ability has left.
        /// </summary>
        private bool grabbed, stolen, exited;
        private Phase phase;
        public SlimeController Owner => info.slimeController;
        public bool HasStolen => stolen;
        public Vec2 AimDirection => direction;

        /// <summary>
        /// The clone is made under an inactive staging object, so the copy is never active while
        /// its MagnetGun and children are removed and HandAbility is added.
        /// </summary>
        internal static GameObject CreatePrefab(MagnetGun source, Sprite open, Sprite reach, Sprite curl, Sprite grip, AnimationData faces)
        {
            GameObject staging = new GameObject("Hand template staging");
            staging.SetActive(false);
            GameObject ability = UnityEngine.Object.Instantiate(source.gameObject, staging.transform);
            ability.SetActive(false);
            UnityEngine.Object.DestroyImmediate(ability.GetComponent<MagnetGun>());
            // Walks backwards because DestroyImmediate removes each child at once, which would
            // shift the later indices.
            for (int i = ability.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(ability.transform.GetChild(i).gameObject);
            ability.GetComponent<SpriteAnimator>().enabled = false;
            AbilityAirControl.Configure(ability.GetComponent<PlayerPhysics>());
            Ability component = ability.GetComponent<Ability>();
            component.Cooldown = (Fix)5L;
            component.OnlyCastableOnGround = false;
            component.KillPlayersOnContact = false;
            component.cooldownStoppedDuringTimeStop = true;
            HandAbility actor = ability.AddComponent<HandAbility>();
            actor.HierarchyNumber = source.HierarchyNumber;
            actor.OpenSprite = open; actor.ReachSprite = reach; actor.CurlSprite = curl; actor.GripSprite = grip; actor.FaceAnimations = faces;
            ability.name = "Bopl stealing hand ability";
            // Detaches the template to the scene root while keeping its local transform, then
            // keeps it across scene loads. Only the empty staging holder is destroyed after this.
            ability.transform.SetParent(null, false); UnityEngine.Object.DontDestroyOnLoad(ability); ability.hideFlags = HideFlags.DontSave;
            UnityEngine.Object.Destroy(staging);
            return ability;
        }
        private void Awake()
        {
            // Registration with Updater is what makes UpdateSim run. root has to be assigned
            // before Child is called, because Child copies root's sorting layer.
            Updater.RegisterUpdatable(this); ability = GetComponent<Ability>(); body = GetComponent<PlayerBody>(); physics = GetComponent<PlayerPhysics>(); hitbox = GetComponent<DPhysicsBox>(); root = GetComponent<SpriteRenderer>();
            // The body sits at root's sorting order, with the eyes one above it and the stolen
            // icon two above.
            visual = Child("Hand animated body", transform, root.sortingOrder); face = Child("Hand animated eyes", visual.transform, root.sortingOrder + 1);
            eyes = face.gameObject.AddComponent<SpriteAnimator>(); eyes.HierarchyNumber = HierarchyNumber + 1; eyes.AlwaysStopDuringTimeStop = true;
            // The icon gets its own material instance, which OnDestroy frees.
            prize = Child("Hand stolen ability", visual.transform, root.sortingOrder + 2); prize.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
        }
        /// <summary>
        /// Creates a child renderer on root's sorting layer at the given order. UpdateTargetWarning
        /// also uses it to attach the frame under another player's indicator.
        /// </summary>
        private SpriteRenderer Child(string name, Transform parent, int order)
        {
            GameObject child = new GameObject(name); child.transform.SetParent(parent, false);
            SpriteRenderer renderer = child.AddComponent<SpriteRenderer>(); renderer.sortingLayerID = root.sortingLayerID; renderer.sortingOrder = order; return renderer;
        }
        public override void Init() { }
        public void OnScaleChanged(Fix multiplier) { }
        public void OnEnterAbility()
        {
            // Looks up the casting player and syncs the physics state to it before any size is
            // derived.
            info = ability.GetPlayerInfo(); player = PlayerHandler.Get().GetPlayer(info.playerId); physics.SyncPhysicsTo(info); AbilityAirControl.Enter(physics, body, info);
            // Divides out the current scale to store the base radius, then applies the scale
            // again. For example, radius 2 at scale 2 gives normalRadius 1.
            normalRadius = physics.radius / player.Scale; physics.radius = normalRadius * player.Scale; GetComponent<FixTransform>().offset = Vec2.zero;
            // The hitbox is 2 by 1.3, scaled. The root sprite is hidden because the child
            // renderers draw the hand.
            hitbox.SetExtents(new Vec2((Fix)2L, (Fix)1.3m) * player.Scale); root.enabled = false;
            visual.sharedMaterial = face.sharedMaterial = info.playerMaterial;
            visual.transform.localPosition = Vector3.zero; visual.transform.localScale = Vector3.one;
            visual.sprite = OpenSprite; face.enabled = true; eyes.beginAnimation(FaceAnimations.GetAnimation("WidthLoop"));
            // Scales the eyes so their sprite is 2.7 units wide. For example, a sprite 0.9 wide
            // gets a scale of 3.
            face.transform.localScale = Vector3.one * (2.7f / face.sprite.bounds.size.x); face.transform.localPosition = new Vector3(-0.85f, 0f, -0.01f);
            prize.enabled = false;
            // A zero forward vector falls back to aiming right, so direction always has a usable
            // length.
            direction = info.forwardsVector == Vec2.zero ? Vec2.right : Vec2.NormalizedSafe(info.forwardsVector);
            phase = Phase.Enter; elapsed = Fix.Zero; grabbed = stolen = exited = false;
            AudioManager.Get().Play("transform3");
        }
        public override void UpdateSim(Fix simDeltaTime)
        {
            if (exited) return;
            // A zero or negative per-player delta skips the whole step, including the phase
            // timers.
            Fix delta = GameTime.FixedDeltaTime(info.playerId, simDeltaTime); if (delta <= Fix.Zero) return;
            elapsed += delta;
            if (phase == Phase.Enter || phase == Phase.Aim)
            {
                // Aim can only change in Enter and Aim. Input inside the deadzone keeps the
                // previous direction.
                Vec2 input = player.AimVector(); if (Vec2.Magnitude(input) > Constants.DEADZONE) direction = Vec2.NormalizedSafe(input);
            }
            AbilityAirControl.Step(physics, body, simDeltaTime, phase == Phase.Enter || phase == Phase.Aim);
            // up is the aim direction turned a quarter turn counterclockwise. For example, aim
            // (1,0) gives up (0,1). Hitbox positions are refreshed after the rotation.
            body.up = new Vec2(-direction.y, direction.x); hitbox.UpdatePhysicsPositions();
            if (phase == Phase.Enter)
            {
                // Enter lasts 0.12 s and plays the transition forwards from 0 to 1.
                AnimateTransition((float)(elapsed / (Fix)0.12m));
                if (elapsed >= (Fix)0.12m) Change(Phase.Aim);
            }
            else if (phase == Phase.Aim)
            {
                // The wobble squashes one axis while stretching the other, by up to 0.035.
                visual.sprite = OpenSprite; float wobble = Mathf.Sin((float)elapsed * 9f) * 0.035f; visual.transform.localScale = new Vector3(1f + wobble, 1f - wobble, 1f);
                // Aim has no time limit. Releasing the ability button starts the reach.
                if (!player.AbilityButtonIsDown(info.AbilityButtonUsedIndex012)) Change(Phase.Reach);
            }
            else if (phase == Phase.Reach)
            {
                float t = Mathf.Clamp01((float)(elapsed / (Fix)0.12m));
                // Over the 0.12 s reach, the hand is open for the first 0.03 s, reaching until
                // about 0.096 s, then curled.
                visual.sprite = t < 0.25f ? OpenSprite : t < 0.8f ? ReachSprite : CurlSprite;
                // The hand slides out to 2 local units and widens to 1.4 times its size.
                visual.transform.localPosition = new Vector3(t * 2f, 0f, 0f); visual.transform.localScale = new Vector3(1f + 0.4f * t, 1f - 0.12f * t, 1f);
                if (elapsed >= (Fix)0.12m) Change(Phase.Grip);
            }
            else if (phase == Phase.Grip)
            {
                visual.sprite = elapsed < (Fix)0.04m ? CurlSprite : GripSprite;
                // The grab fires once, 0.04 s into Grip, and Grip lasts 0.18 s in total.
                if (!grabbed && elapsed >= (Fix)0.04m) { grabbed = true; TryGrab(); }
                if (elapsed >= (Fix)0.18m) Change(Phase.Return);
            }
            else
            {
                // Return lasts 0.16 s and slides the hand back from 2 to 0.
                float t = Mathf.Clamp01((float)(elapsed / (Fix)0.16m)); visual.transform.localPosition = new Vector3((1f - t) * 2f, 0f, 0f);
                visual.sprite = t < 0.35f ? GripSprite : t < 0.65f ? CurlSprite : ReachSprite;
                // In the last 35% of Return, the transition plays backwards. At t = 0.825 the
                // value reaches 0.5, and the player's entry sprite comes back.
                if (t > 0.65f) AnimateTransition((1f - t) / 0.35f);
                // The stolen icon shrinks from 1.1 to 0 over the return.
                prize.transform.localScale = Vector3.one * (1.1f * (1f - t));
                // Passes an empty exit info, which ExitAbility fills in.
                if (elapsed >= (Fix)0.16m) ExitAbility(default(AbilityExitInfo));
            }
            face.flipY = direction.x < Fix.Zero;
        }
        private void Change(Phase next)
        {
            phase = next; elapsed = Fix.Zero;
            // Grip switches the eyes to the exit animation. Return switches them back to the width
            // loop.
            if (next == Phase.Grip) eyes.beginAnimation(FaceAnimations.GetAnimation("ToExit"));
            if (next == Phase.Return) eyes.beginAnimation(FaceAnimations.GetAnimation("WidthLoop"));
        }
        private void AnimateTransition(float t)
        {
            // Below 0.5 the player's entry sprite shows with the eyes hidden. From 0.5 up, the
            // open hand and eyes show.
            t = Mathf.Clamp01(t); visual.sprite = t < 0.5f ? info.EntrySprite : OpenSprite; face.enabled = t >= 0.5f;
            // squeeze is 1 at either end and 0 in the middle. At t = 0.5 the scale is (0.35, 1.2),
            // and at t = 1 it is (1, 1).
            float squeeze = Mathf.Abs(t * 2f - 1f); visual.transform.localScale = new Vector3(0.35f + 0.65f * squeeze, 1.2f - 0.2f * squeeze, 1f);
        }
        /// <summary>
        /// Returns the nearest enemy inside the reach strip that holds a skill in the same button
        /// slot and has no obstacle in between. It returns null if there is none.
        /// </summary>
        private SlimeController FindTarget()
        {
            SlimeController best = null; Fix bestDistance = Fix.MaxValue;
            foreach (MonoUpdatable updatable in Updater.updatables)
            {
                SlimeController target = updatable as SlimeController;
                // Skips the caster, destroyed controllers, and players with no object in that
                // skill slot.
                if (target == null || target.IsDestroyed || target.playerNumber == info.playerId || AbilityTheft.FindSkill(target, info.AbilityButtonUsedIndex012).associatedGameObject == null) continue;
                Player targetPlayer = PlayerHandler.Get().GetPlayer(target.playerNumber);
                if (targetPlayer == null || !targetPlayer.IsAlive || targetPlayer.Team == player.Team) continue;
                // If the player's own object is inactive, the collider of the first active ability
                // object is used instead.
                IPhysicsCollider collider = target.gameObject.activeSelf ? target.GetComponent<IPhysicsCollider>() : null;
                if (collider == null) foreach (AbilityMonoBehaviour otherAbility in target.abilities) { if (otherAbility != null && !otherAbility.IsDestroyed && otherAbility.gameObject.activeSelf) { collider = otherAbility.GetComponent<IPhysicsCollider>(); break; } }
                if (collider == null || collider.IsDestroyed || !collider.enabled) continue;
                Vec2 offset = collider.position - body.position;
                // The strip is 6.2 units long and 1.6 units to each side of the aim line, both
                // scaled by the caster's size.
                Fix radius = target.GetComponent<PlayerPhysics>().radius; Fix halfWidth = (Fix)1.6m * player.Scale;
                Fix distance;
                if (!HandReach.Hit(offset, direction, radius, (Fix)6.2m * player.Scale, halfWidth, out distance)) continue;
                if (distance >= bestDistance) continue;
                Fix offsetLength = Vec2.Magnitude(offset);
                // A raycast hit between the hand and the target counts as a block. Offsets under
                // 0.01 skip the ray, which also avoids dividing by a near-zero length.
                if (offsetLength > (Fix)0.01m && (bool)DetPhysics.Get().RaycastToClosestRoundedRect(body.position, offset / offsetLength, offsetLength)) continue;
                best = target; bestDistance = distance;
            }
            return best;
        }
        private void TryGrab()
        {
            // The grab sound plays whether or not anything is caught.
            AbilityAudio.Play("hand-grab", 0.5f, 1f);
            SlimeController target = FindTarget(); if (target == null) return;
            // The icon is read before Steal, so it shows the target's skill as it was at grab
            // time.
            Sprite sprite = AbilityTheft.FindSkill(target, info.AbilityButtonUsedIndex012).sprite;
            stolen = AbilityTheft.Steal(this, target, info.AbilityButtonUsedIndex012); if (!stolen) return;
            prize.sprite = sprite; prize.transform.localPosition = new Vector3(0.6f, 0f, -0.02f); prize.transform.localScale = Vector3.one * 0.45f; prize.enabled = true;
        }
        private void LateUpdate()
        {
            // visual is null only until Awake has run.
            if (visual == null) return;
            UpdateTargetWarning();
            // root stays hidden, and its colour is copied to the three child renderers every
            // frame.
            root.enabled = false; visual.color = face.color = prize.color = root.color;
            Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(player, visual); Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(player, face); Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(player, prize);
        }
        private void UpdateTargetWarning()
        {
            // Repeats the target search every frame until a steal happens or Return starts.
            SlimeController target = !exited && !stolen && phase != Phase.Return ? FindTarget() : null;
            if (target != warnedTarget)
            {
                // When the target changes, the old frame is destroyed and a new one is made on
                // demand below.
                if (targetWarning) Destroy(targetWarning.gameObject); targetWarning = null; warnedTarget = target;
            }
            // Guards against targets without indicators, or with fewer slots than the button
            // index.
            if (target == null || target.AbilityReadyIndicators == null || info.AbilityButtonUsedIndex012 >= target.AbilityReadyIndicators.Length) return;
            AbilityReadyIndicator indicator = target.AbilityReadyIndicators[info.AbilityButtonUsedIndex012];
            if (!indicator || Plugin.FrameSprite == null) return;
            SpriteRenderer sourceRenderer = indicator.GetSpriteRen();
            if (targetWarning == null)
            {
                targetWarning = Child("Steal target slot", indicator.transform, sourceRenderer.sortingOrder + 2);
                targetWarning.sprite = Plugin.FrameSprite;
                targetWarning.sharedMaterial = ExpansionCatalog.SpriteMaterial;
            }
            // The frame shows only while the indicator shows and neither player is invisible.
            targetWarning.enabled = sourceRenderer.enabled && PlayerHandler.Get().GetPlayer(target.playerNumber) is Player targetPlayer && !targetPlayer.isInvisible && !player.isInvisible;
            targetWarning.color = new Color(1f, 0.85f, 0.35f, 0.65f);
            // Pulses by 0.08 around 2.25 on unscaled time, so the pulse ignores time scaling.
            float size = 2.25f + Mathf.Sin(Time.unscaledTime * 7f) * 0.08f;
            // Sets the scale so the frame's width equals size.
            targetWarning.transform.localScale = Vector3.one * (size / targetWarning.sprite.bounds.size.x);
        }
        private void OnDisable()
        {
            if (targetWarning) Destroy(targetWarning.gameObject);
            targetWarning = null; warnedTarget = null;
        }
        /// <summary>
        /// Also frees the material instance made for the icon in Awake.
        /// </summary>
        private void OnDestroy()
        {
            OnDisable();
            if (prize && prize.sharedMaterial) Destroy(prize.sharedMaterial);
        }
        public void ExitAbility(AbilityExitInfo exitInfo)
        {
            // Restores gravity and the scaled radius before the exit state is captured from
            // physics.
            if (exited) return; exited = true; AbilityAirControl.PrepareExit(physics, body); physics.gravity_modifier = Fix.One; physics.radius = normalRadius * player.Scale;
            exitInfo.groundedSpeed = physics.groundedSpeed; exitInfo.isGrounded = physics.IsGrounded();
            // An x of exactly zero counts as facing right.
            exitInfo.isFacingRight = direction.x >= Fix.Zero; exitInfo.position = body.position;
            exitInfo.selfImposedVelocity = body.selfImposedVelocity; exitInfo.externalVelocity = body.externalVelocity;
            exitInfo.currentlyAttachedGround = physics.getAttachedGround(); exitInfo.lastSprite = info.EntrySprite;
            exitInfo.groundedLocalPosition = physics.LocalPlatformPos; exitInfo.radius = physics.radius;
            ability.ExitAbility(exitInfo);
            // After a successful steal, this hand object is destroyed once it has handed control
            // back.
            if (stolen) Updater.DestroyFix(gameObject);
        }
    }
    public static class HandReach
    {
        /// <summary>
        /// center is the distance along the aim line. sideGap is how far the target lies outside
        /// the half-width band. For direction (1,0), offset (4,2), half-width 1.6 and radius 1: the
        /// gap is 0.4, and the distance is 4 − √0.84 ≈ 3.08. Targets behind the hand fail, and
        /// overlapping targets get distance 0.
        /// </summary>
        public static bool Hit(Vec2 offset, Vec2 direction, Fix radius, Fix reach, Fix halfWidth, out Fix distance)
        {
            Fix center = Vec2.Dot(offset, direction), sideGap = Fix.Max(Fix.Zero, Fix.Abs(Vec2.Dot(offset, new Vec2(-direction.y, direction.x))) - halfWidth);
            distance = Fix.MaxValue;
            if (sideGap > radius || center < Fix.Zero) return false;
            distance = Fix.Max(Fix.Zero, center - Fix.Sqrt(radius * radius - sideGap * sideGap));
            return distance <= reach;
        }

        public static Fix StolenCooldown(Fix elapsed, Fix originalCooldown, Fix newCooldown)
        {
            // The result is never positive. It is zero unless the original cooldown still has more
            // left than newCooldown. For example, original 10, elapsed 2 and new 3 give remaining
            // 8 and a result of −5.
            Fix remaining = Fix.Max(newCooldown, Fix.Max(Fix.Zero, originalCooldown - elapsed));
            return newCooldown - remaining;
        }
    }
    public struct IconLayout
    {
        public int Rows; public float Cell, EntrySize, Left, Top, RowSpacing;
        /// <summary>
        /// Rows is the ceiling of count over columns. Side margins are 12% each, the bottom margin
        /// is 13% and the top margin is 4.5%. For 7 icons in 3 columns on a 10×10 area: 3 rows, and
        /// the cell is min(7.6/3, 8.25/3) ≈ 2.53. Left ≈ −3.8 and Top = 3.7.
        /// </summary>
        public static IconLayout Fit(int count, int columns, float width, float height, float largestScale)
        {
            // Zero or negative inputs throw rather than produce a division by zero.
            if (count < 1 || columns < 1 || width <= 0f || height <= 0f || largestScale <= 0f) throw new ArgumentOutOfRangeException("Grid dimensions must be positive.");
            IconLayout layout = new IconLayout(); layout.Rows = (count + columns - 1) / columns;
            float side = width * 0.12f, bottom = height * 0.13f, top = height * 0.045f, availableHeight = height - bottom - top;
            layout.Cell = Math.Min((width - 2f * side) / columns, availableHeight / layout.Rows); layout.RowSpacing = layout.Cell;
            layout.EntrySize = layout.Cell * 0.88f / largestScale; layout.Left = -columns * layout.Cell / 2f; layout.Top = height / 2f - bottom;
            return layout;
        }
        public static IconLayout Page(float width, float height, float largestScale)
        {
            // Lays out a fixed grid of 18 entries in 3 columns. Top is set to 35% of the height,
            // and 69% of the height is split over 6 rows. For height 10, the spacing is 1.15.
            IconLayout layout = Fit(18, 3, width, height, largestScale); layout.Top = height * 0.35f; layout.RowSpacing = height * 0.69f / 6f;
            layout.Cell = Math.Min(width * 0.86f / 3f, layout.RowSpacing); layout.EntrySize = layout.Cell * 0.96f / largestScale; layout.Left = -3f * layout.Cell / 2f;
            return layout;
        }
    }
}
