/*
 * Slows a Gartatia player's fall to a capped glide speed while jump is held, provided Cloak of
 * Night is unlocked. The cap depends on the Dark tier. Each FixedUpdate on the authority first
 * yields to gold flight, then checks eligibility and unlock state. It then clamps a faster fall
 * down to the cap and remembers the fastest fall it cut short. When the glide ends without
 * anything pushing the body upward, ReleaseDescent gives back that stored fall speed, so gliding
 * only pauses momentum. Observed and HeightAboveGround are static queries for other code.
 */
using System;
using RoR2;
using RoR2.CharacterAI;
using Sysavan.Gartatia.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace Sysavan.Gartatia.Integration
{
    /// <summary>Caps the fall speed to a rank-scaled glide while jump is held. Authority-owned.</summary>
    [DefaultExecutionOrder(100)]
    public sealed class GartatiaCloakGlide : MonoBehaviour
    {
        private CharacterBody body;
        private EntityStateMachine[] machines = Array.Empty<EntityStateMachine>();
        /// <summary>
        /// True once this component has overwritten the fall speed and still owes the stored speed
        /// back on release.
        /// </summary>
        private bool ownsDescent;
        /// <summary>
        /// The most negative fall speed cut off during the current glide.
        /// </summary>
        private float interruptedFallSpeed;
        private float lastGlideSpeed;

        internal bool Active { get; private set; }
        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            machines = GetComponents<EntityStateMachine>();
        }
        /// <summary>
        /// The server reads live player state. Clients trust a replicated packet only if it is
        /// tagged with the current run's netId, so data from an earlier run is ignored. This needs
        /// Cloak of Night, and returns true even when there is no Dark tier, with rank Unranked.
        /// </summary>
        internal static bool Unlocked(CharacterBody b, out Rank rank)
        {
            rank = Rank.Unranked;
            var runtime = GartatiaProgressionRuntime.Instance;
            if (!runtime || !b || !b.master || !GartatiaProgressionRuntime.IsGartatia(b)) { return false; }
            EssenceSnapshot progress = null;
            GartatiaProgressionRuntime.PlayerState state;
            // The server owns the live progression, so it reads the player's state directly.
            // Everyone else goes through the replicated view.
            if (NetworkServer.active && runtime.Players.TryGetValue(b.master.netId.Value, out state)) { progress = state.Progress.Snapshot(); }
            else { ProgressionPacket packet; if (runtime.Views.TryGetValue(b.master.netId.Value, out packet) && Run.instance && packet.RunNetwork == Run.instance.netId.Value) { progress = packet.Snapshot(); } }
            if (progress == null || !progress.Has(AbilityId.CloakOfNight)) { return false; }
            rank = progress.Tier(Essence.Dark) ?? Rank.Unranked;
            return true;
        }
        private static bool CanControlFall(CharacterBody b, EntityStateMachine[] states)
        {
            // Only a downward, finite velocity on a living, airborne, player-controlled body
            // counts, and only while the run clock is running.
            if (!Run.instance || Run.instance.isRunStopwatchPaused || !b || !b.isPlayerControlled || !b.healthComponent || !b.healthComponent.alive || !b.characterMotor || b.characterMotor.isGrounded || !b.inputBank || !ReaperAnchor.Finite(b.characterMotor.velocity) || b.characterMotor.velocity.y >= 0f) { return false; }
            // Any listed Reaper or Doom state on any of the body's state machines takes over the
            // motion, so the glide stands aside.
            foreach (var machine in states) { if (machine && (machine.state is DoomPlungeState || machine.state is DoomPlungeLandState || machine.state is HandOfReaperState || machine.state is ReaperTravelState || machine.state is ReaperGatherState)) { return false; } }
            return true;
        }
        internal static bool Eligible(CharacterBody b, EntityStateMachine[] states) => CanControlFall(b, states) && b.inputBank.jump.down;
        private void FixedUpdate()
        {
            Active = false;
            if (!body || !body.hasEffectiveAuthority) { ForgetDescent(); return; }
            // Gold flight takes over, and the stored speed is dropped instead of restored so it
            // cannot be applied to the flight.
            if (GartatiaGoldFlight.TryFly(body, machines)) { ForgetDescent(); return; }
            Rank rank;
            if (!Eligible(body, machines) || !Unlocked(body, out rank)) { ReleaseDescent(); return; }
            var velocity = body.characterMotor.velocity;
            // Something raised the vertical speed more than 0.05 above the glide speed, such as a
            // jump or knockback. The stored fall speed is dropped so releasing will not pull the
            // body back down.
            if (ownsDescent && velocity.y > lastGlideSpeed + 0.05f) { ForgetDescent(); }
            // Higher ranks glide slower: (int)rank 0 gives 4.15, 2 gives 3.45, and from 5 upward
            // the floor of 2.5 applies.
            float speed = Mathf.Max(2.5f, 4.5f - 0.35f * ((int)rank + 1));
            if (velocity.y < -speed)
            {
                // Keeps the fastest interrupted speed across the glide, e.g. a first clamp at -12
                // and a later one at -9 leave -12.
                interruptedFallSpeed = ownsDescent ? Mathf.Min(interruptedFallSpeed, velocity.y) : velocity.y;
                ownsDescent = true;
                velocity.y = lastGlideSpeed = -speed;
                body.characterMotor.velocity = velocity;
            }
            // Active also reports true when the body already falls slower than the cap and nothing
            // was changed.
            Active = true;
        }
        private void ReleaseDescent()
        {
            if (ownsDescent && body && body.hasEffectiveAuthority && CanControlFall(body, machines))
            {
                var velocity = body.characterMotor.velocity;
                // Only restores if nothing has lifted the body since the last clamp; min keeps
                // whichever fall is faster, e.g. -3.45 becomes -20.
                if (velocity.y <= lastGlideSpeed + 0.05f) { velocity.y = Mathf.Min(velocity.y, interruptedFallSpeed); body.characterMotor.velocity = velocity; }
            }
            ForgetDescent();
        }
        private void ForgetDescent()
        {
            Active = ownsDescent = false;
            interruptedFallSpeed = lastGlideSpeed = 0f;
        }

        internal static bool Observed(CharacterBody b)
        {
            var glide = b ? b.GetComponent<GartatiaCloakGlide>() : null;
            // The -5 test passes only for a body falling at or below a glide pace, e.g. one held
            // at a cap under 5.
            return glide && Eligible(b, glide.machines) && Unlocked(b, out _) && b.characterMotor.velocity.y >= -5f;
        }
        internal static float HeightAboveGround(CharacterBody b)
        {
            RaycastHit hit;
            // The ray starts 0.1 above the feet and that offset is taken off again. Nothing within
            // 200 units of world geometry also returns 0, the same as standing on the ground.
            return !Physics.Raycast(b.footPosition + Vector3.up * 0.1f, Vector3.down, out hit, 200f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? 0f : Mathf.Max(0f, hit.distance - 0.1f);
        }
        /// <summary>
        /// Disabling mid-glide hands the stored fall speed back instead of leaving the body slowed.
        /// </summary>
        private void OnDisable() { ReleaseDescent(); }
    }
}
