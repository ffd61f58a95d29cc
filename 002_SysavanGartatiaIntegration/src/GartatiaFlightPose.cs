/*
 * Drives a character's Animator during flight. It holds the Body layer in its idle state and leans
 * the hips forward in proportion to forward speed. Callers must call BeforeAnimation before the
 * animator updates and AfterAnimation after it. Every change made here is undone at the start of
 * the next call: the three locomotion bools are written back and the hips' local rotation is
 * restored. This way the game's own values are read each frame and the lean never piles up. The
 * authority measures forward speed from its velocity. Other machines rebuild it from smoothed
 * position changes. The lean fades out during melee or combat overrides and while landing.
 */
using UnityEngine;

namespace Sysavan.Gartatia.Integration
{
    /// <summary>Holds the idle pose during flight and leans the pelvis forward with forward speed.</summary>
    internal sealed class GartatiaFlightPose
    {
        /// <summary>
        /// The greatest hips lean in degrees, reached at full move speed.
        /// </summary>
        internal const float MaxLean = 12f;
        private static readonly int Idle = Animator.StringToHash("Body.Idle");
        private static readonly int Grounded = Animator.StringToHash("isGrounded");
        private static readonly int Moving = Animator.StringToHash("isMoving");
        private static readonly int Sprinting = Animator.StringToHash("isSprinting");
        private static readonly int Empty = Animator.StringToHash("FullBody, Override.BufferEmpty");

        private readonly Animator animator;
        private readonly Transform facing;
        private readonly Transform hips;
        private readonly int layer;
        private readonly int combatLayer;
        private readonly GartatiaJumpSample jump;
        private bool melee;
        private bool inFlight;
        private bool savedInputs;
        private bool savedTilt;
        private bool grounded;
        private bool moving;
        private bool sprinting;
        private Quaternion rotation;
        private float lean;
        private float observedSpeed;
        private Vector3 previousPosition;
        private bool sampled;

        /// <summary>
        /// Reports a lean in progress even when LocomotionWeight currently suppresses it.
        /// </summary>
        internal bool HasVisualPose { get { return lean > 0f; } }

        private GartatiaFlightPose(Animator animator, Transform facing, Transform hips, int layer)
        {
            this.animator = animator;
            this.facing = facing;
            this.hips = hips;
            this.layer = layer;
            // Can be -1 when the rig has no combat layer; LocomotionWeight then decides from the
            // melee flag alone.
            combatLayer = animator.GetLayerIndex("FullBody, Override");
            jump = new GartatiaJumpSample(facing);
        }

        internal static GartatiaFlightPose Bind(Transform model)
        {
            Animator animator = model.GetComponent<Animator>();
            // Returns null when the model has no usable animator, no Body layer with an idle
            // state, or no hips bone at the fixed path, so callers must check for null.
            if (!animator || !animator.isInitialized) { return null; }
            int layer = animator.GetLayerIndex("Body");
            Transform hips = model.Find("2ssybod1/2ssy00t0 trall/2ssy00t0");
            return layer < 0 || !animator.HasState(layer, Idle) || !hips ? null : new GartatiaFlightPose(animator, model, hips, layer);
        }

        /// <summary>Captures the forward speed and overrides the locomotion inputs before the animator runs.</summary>
        internal void BeforeAnimation(bool flying, bool attacking, bool authority, Vector3 position,
            Vector3 velocity, float moveSpeed, float dt)
        {
            // Undoing last frame's hips rotation and inputs first means the bools read below are
            // the game's own values, not the overrides written last time.
            RestoreTilt();
            jump.Restore();
            RestoreInputs();
            melee = attacking;
            if (!animator || !animator.isActiveAndEnabled || !hips) { Reset(); return; }
            if (!flying)
            {
                inFlight = false;
                sampled = false;
                observedSpeed = 0f;
                // Fades at 120 degrees per second, so a full 12-degree lean clears in 0.1 s.
                lean = Mathf.MoveTowards(lean, 0f, 120f * dt);
                return;
            }
            grounded = animator.GetBool(Grounded);
            moving = animator.GetBool(Moving);
            sprinting = animator.GetBool(Sprinting);
            savedInputs = true;
            // Reporting grounded, still and not sprinting keeps the locomotion graph on idle
            // instead of fall or run clips.
            animator.SetBool(Grounded, true);
            animator.SetBool(Moving, false);
            animator.SetBool(Sprinting, false);
            // The crossfade into idle starts only on the first flying frame; repeating it would
            // restart the blend every frame.
            if (!inFlight) { animator.CrossFadeInFixedTime(Idle, 0.14f, layer); }
            inFlight = true;
            Vector3 direction = facing.forward;
            direction.y = 0f;
            // Flattened to the horizontal plane; a facing straight up or down normalizes to zero
            // and gives no forward speed.
            direction = direction.normalized;
            float forward = Vector3.Dot(velocity, direction);
            if (!authority)
            {
                // Clients reconstruct the same forward component from authoritative position deltas.
                Vector3 delta = position - previousPosition;
                delta.y = 0f;
                // Resets after a long gap over 0.35 s, on the first sample, or on a jump bigger
                // than max(2.5, three frames of travel), e.g. at move speed 7 and dt 0.02 the
                // limit is 2.5.
                if (!sampled || dt > 0.35f || delta.magnitude > Mathf.Max(2.5f, moveSpeed * dt * 3f))
                {
                    observedSpeed = 0f;
                }
                else if (dt > 0f)
                {
                    // Exponential smoothing with a 0.08 s time constant: at dt 0.02 each sample
                    // moves the value about 22% of the way to the new reading.
                    observedSpeed = Mathf.Lerp(observedSpeed, Vector3.Dot(delta, direction) / dt,
                        1f - Mathf.Exp(-dt / 0.08f));
                }
                forward = observedSpeed;
            }
            previousPosition = position;
            sampled = true;
            // Moving backward clamps to 0. At move speed 8 and a forward speed of 4, speed is 0.5
            // and the target lean is 6 degrees.
            float speed = Mathf.Clamp01(forward / Mathf.Max(0.1f, moveSpeed));
            float target = speed < 0.035f ? 0f : MaxLean * speed;
            // Eases at 72 degrees per second; during an attack the lean is held where it is
            // instead of moving.
            if (!attacking) { lean = Mathf.MoveTowards(lean, target, 72f * dt); }
        }

        /// <summary>Applies the pelvis lean after the animator has run.</summary>
        internal void AfterAnimation()
        {
            // The inputs only have to last through the animator update, so they are handed back as
            // soon as it has run.
            RestoreInputs();
            if (lean <= 0f || !hips || !facing || !animator || !animator.isActiveAndEnabled) { return; }
            float amount = lean * LocomotionWeight();
            if (amount <= 0f) { return; }
            jump.Apply(amount / MaxLean);
            rotation = hips.localRotation;
            // The tilt is applied in world space about the character's right axis, on top of the
            // pose the animator just wrote.
            hips.rotation = Quaternion.AngleAxis(amount, facing.right) * hips.rotation;
            // Marks the tilt so the next BeforeAnimation or Reset puts the stored local rotation
            // back.
            savedTilt = true;
        }

        private float LocomotionWeight()
        {
            // Returns 1 while the combat override layer sits in its empty buffer state, 0 while it
            // plays something, and a blend during a transition between the two.
            if (combatLayer < 0) { return melee ? 0f : 1f; }
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(combatLayer);
            bool current = state.fullPathHash == Empty;
            if (!animator.IsInTransition(combatLayer)) { return current && !melee ? 1f : 0f; }
            AnimatorStateInfo next = animator.GetNextAnimatorStateInfo(combatLayer);
            bool target = next.fullPathHash == Empty;
            if (current == target) { return current && !melee ? 1f : 0f; }
            float progress = Mathf.Clamp01(animator.GetAnimatorTransitionInfo(combatLayer).normalizedTime);
            // e.g. a transition into the empty state at 0.25 of the way gives 0.25; one leaving it
            // gives 0.75.
            return target ? progress : 1f - progress;
        }

        private void RestoreInputs()
        {
            if (!savedInputs) { return; }
            // The flag is cleared even when the animator is gone, so stale values are never
            // written later.
            savedInputs = false;
            if (!animator) { return; }
            animator.SetBool(Grounded, grounded);
            animator.SetBool(Moving, moving);
            animator.SetBool(Sprinting, sprinting);
        }
        private void RestoreTilt() { if (!savedTilt) { return; } savedTilt = false; if (hips) { hips.localRotation = rotation; } }

        /// <summary>
        /// Puts back all inputs and the hips rotation and clears the flight state, so the next
        /// flying frame starts a fresh crossfade and sampling.
        /// </summary>
        internal void Reset()
        {
            RestoreInputs();
            RestoreTilt();
            jump.Restore();
            inFlight = sampled = melee = false;
            lean = observedSpeed = 0f;
        }
    }
}
