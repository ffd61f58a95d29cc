/*
 * Runs summoned shade familiars on the server and animates them on every machine. ShadeWorld holds
 * one owner's state: a FamiliarBond that decides ritual, manifested and suspended modes, the list
 * of live shade masters, and health fractions kept across despawns. Its Tick cancels or completes
 * the summoning ritual, then spawns up to LiveLimit shades on clear ground and attaches
 * ShadeRoaming to each. ShadeRoaming writes movement input so each shade wanders near its owner
 * along capsule-probed routes. ShadeLocomotion only reads the resulting displacement to drive
 * animator parameters and model yaw, while Select, Resolve and Teleport let the owner aim at a
 * shade and jump beside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Projectile;
using KinematicCharacterController;
using Sysavan.Gartatia.Core;

namespace Sysavan.Gartatia.Integration
{
    /// <summary>
    /// Server-side steering for one shade. It keeps one horizontal goal at a time, replans when the
    /// goal is reached, blocked or not being approached, and stops the body whenever the shade or
    /// its owner is missing, dead or airborne.
    /// </summary>
    public sealed class ShadeRoaming : MonoBehaviour
    {
        /// <summary>
        /// The input vector is scaled so that body.moveSpeed times its length is at most 6. A body
        /// with moveSpeed 12 gets length 0.5, and one with moveSpeed 4 keeps length 1.
        /// </summary>
        internal const float MoveSpeed = 6f;
        CharacterMaster master, owner;
        CharacterBody body;
        /// <summary>
        /// Seed 1 is only a default. Attach reseeds per actor and slot, so shades spawned together
        /// pick different goals.
        /// </summary>
        System.Random random = new System.Random(1);
        Vector3 goal, lastProgress;
        bool hasGoal;
        /// <summary>
        /// planAt is the earliest time a new goal may be chosen, probeAt is when the route ahead is
        /// next rechecked, and progressAt is the deadline of the next progress sample.
        /// </summary>
        float planAt, probeAt, progressAt;

        /// <summary>
        /// Server only, and never for the summoner itself. An existing component is reused and its
        /// goal cleared. For example, netId 5 and slot 2 give the seed 5*397 + 2*7919 = 17823.
        /// </summary>
        internal static void Attach(CharacterMaster actor, CharacterMaster summoner, int slot)
        {
            if (!NetworkServer.active || !actor || !summoner || actor == summoner) return;
            var roam = actor.GetComponent<ShadeRoaming>() ?? actor.gameObject.AddComponent<ShadeRoaming>();
            roam.master = actor;
            roam.owner = summoner;
            roam.random = new System.Random((int)actor.netId.Value * 397 + slot * 7919);
            roam.hasGoal = false;
            roam.planAt = 0f;
        }

        void FixedUpdate() { Tick(Time.fixedDeltaTime); }

        internal void Tick(float dt)
        {
            if (!NetworkServer.active) return;
            var current = master ? master.GetBody() : null;
            // A new body (for example after a respawn) gets the old body's input cleared and a
            // fresh plan.
            if (body != current) { Stop(); body = current; hasGoal = false; planAt = 0f; }
            var ownerBody = owner ? owner.GetBody() : null;
            if (!body || !body.healthComponent || !body.healthComponent.alive || !ownerBody || !ownerBody.healthComponent || !ownerBody.healthComponent.alive || !body.inputBank || !body.characterMotor || body == ownerBody)
            { Stop(); hasGoal = false; return; }
            // Airborne ticks keep pushing planAt 0.15 s ahead, so planning resumes only after the
            // shade has stayed grounded that long.
            if (!body.characterMotor.isGrounded)
            { Stop(); hasGoal = false; planAt = Time.time + 0.15f; return; }

            var foot = body.footPosition;
            var separation = goal - foot; separation.y = 0f;
            // The goal is dropped when the shade is within 0.8 m of it (0.64 is 0.8 squared), or
            // when it has moved less than 0.2 m since the last one-second sample. Either case
            // allows an immediate replan.
            if (hasGoal && (separation.sqrMagnitude < 0.64f || Time.time >= progressAt && HorizontalDistance(foot, lastProgress) < 0.20f))
            { hasGoal = false; planAt = Time.time; }
            // The one-second deadline, not every fixed update, is the progress sample.
            if (Time.time >= progressAt) { lastProgress = foot; progressAt = Time.time + 1f; }
            // After each attempt, successful or not, the next one waits 0.4 s. probeAt of 0 forces
            // a route check on this same tick.
            if (!hasGoal && Time.time >= planAt)
            {
                hasGoal = ChooseGoal(foot, ownerBody.footPosition, out goal);
                planAt = Time.time + 0.4f; probeAt = 0f;
                // The progress baseline restarts at the new goal, so time spent before planning
                // does not count as being stuck.
                if (hasGoal) { lastProgress = foot; progressAt = Time.time + 1f; }
            }
            if (!hasGoal) { Stop(); return; }

            separation = goal - foot; separation.y = 0f;
            var direction = separation.normalized;
            // Every 0.12 s only the next 1.1 m (or less when the goal is closer) is reprobed. If
            // that stretch is blocked, the goal is dropped and a replan may follow 0.12 s later.
            if (Time.time >= probeAt)
            {
                probeAt = Time.time + 0.12f;
                if (!TryRoute(foot, foot + direction * Mathf.Min(1.1f, separation.magnitude), out _))
                { Stop(); hasGoal = false; planAt = Time.time + 0.12f; return; }
            }
            body.isSprinting = false;
            body.inputBank.moveVector = direction * Mathf.Min(1f, MoveSpeed / Mathf.Max(0.01f, body.moveSpeed));
            // The motor's moveDirection is given the same vector as the input bank.
            body.characterMotor.moveDirection = body.inputBank.moveVector;
            body.inputBank.aimDirection = direction;
            if (body.characterDirection) body.characterDirection.forward = direction;
        }

        /// <summary>
        /// Makes up to 8 tries. When the owner is more than 18 m away horizontally, each try steps
        /// 6 to 9 m from the shade toward the owner, within ±0.85 rad for the first four tries and
        /// ±2.35 rad after that. Closer in, it picks a point 4 to 15 m from the owner. When the
        /// full route fails, a 2.4 m step the same way is tried. On total failure it returns the
        /// foot position and false.
        /// </summary>
        bool ChooseGoal(Vector3 foot, Vector3 anchor, out Vector3 destination)
        {
            var outward = anchor - foot; outward.y = 0f;
            var home = outward.magnitude;
            for (int attempt = 0; attempt < 8; attempt++)
            {
                var angle = random.NextDouble() * Math.PI * 2d;
                Vector3 candidate;
                if (home > 18f)
                {
                    angle = Math.Atan2(outward.z, outward.x) + (random.NextDouble() - 0.5) * (attempt < 4 ? 1.7 : 4.7);
                    candidate = foot + new Vector3((float)Math.Cos(angle), 0f, (float)Math.Sin(angle)) * (6f + (float)random.NextDouble() * 3f);
                    // A far-mode step may not end more than 1 m farther from the owner than the
                    // shade already is.
                    if (HorizontalDistance(candidate, anchor) > home + 1f) continue;
                }
                else
                {
                    candidate = anchor + new Vector3((float)Math.Cos(angle), 0f, (float)Math.Sin(angle)) * (4f + (float)random.NextDouble() * 11f);
                    var span = candidate - foot; span.y = 0f;
                    // Points within 3 m of the shade are skipped as too close to be worth walking
                    // to.
                    if (span.sqrMagnitude < 9f) continue;
                    // Clamping to 10 m keeps the candidate under TryRoute's 10.1 m limit.
                    candidate = foot + span.normalized * Mathf.Min(10f, span.magnitude);
                }
                if (TryRoute(foot, candidate, out destination)) return true;
                var shorter = candidate - foot; shorter.y = 0f;
                if (shorter.magnitude > 3f && TryRoute(foot, foot + shorter.normalized * 2.4f, out destination)) return true;
            }
            destination = foot;
            return false;
        }

        // A straight capsule route: ground remains traversable and headroom is
        // clear at each sampled step.
        internal static bool TryRoute(Vector3 from, Vector3 target, out Vector3 destination)
        {
            // Only the horizontal part of the span is walked. Heights come from ground probes.
            var full = target - from; full.y = 0f;
            var distance = full.magnitude;
            destination = from;
            // On rejection, destination stays at from.
            if (distance < 0.05f || distance > 10.1f) return false;
            // One sample per 0.8 m or less. A 2.4 m route takes 3 samples and a 10 m route takes
            // 13.
            var steps = Math.Max(1, (int)Math.Ceiling(distance / 0.8f));
            // Ground is also sampled 0.32 m to each side of the centre line, perpendicular to
            // travel.
            var side = new Vector3(-full.z, 0f, full.x).normalized * 0.32f;
            var last = from;
            for (int step = 1; step <= steps; step++)
            {
                // Each sample starts at the previous ground height, so a chain of small steps can
                // follow a slope.
                var flat = from + full * ((float)step / steps); flat.y = last.y;
                Vector3 point;
                // A rise or drop of more than 0.65 m between consecutive samples counts as a
                // ledge.
                if (!Ground(flat, out point) || Mathf.Abs(point.y - last.y) > 0.65f) return false;
                Vector3 left, right;
                // Missing or steep ground to either side, or side ground more than 0.4 m off the
                // centre height, rejects the step, which keeps routes off narrow rims.
                if (!Ground(flat + side, out left) || !Ground(flat - side, out right) || Mathf.Abs(left.y - point.y) > 0.4f || Mathf.Abs(right.y - point.y) > 0.4f) return false;
                // Headroom: a capsule of radius 0.42 with sphere centres 0.6 and 1.6 m above the
                // ground must touch no world geometry.
                if (Physics.CheckCapsule(point + Vector3.up * 0.6f, point + Vector3.up * 1.6f, 0.42f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
                var span = point - last;
                // The sweep from the previous point catches walls lying between two samples that
                // are each clear.
                if (Physics.CapsuleCast(last + Vector3.up * 0.6f, last + Vector3.up * 1.6f, 0.42f, span.normalized, out _, span.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
                last = point;
            }
            // The result is the last grounded point, so its height follows the terrain rather than
            // the target.
            destination = last; return true;
        }
        /// <summary>
        /// Casts from 1.2 m above the probe, 2.5 m down, so ground from 1.2 m above to 1.3 m below
        /// is found. Normals below 0.7 (slopes steeper than about 45 degrees) count as no ground.
        /// </summary>
        static bool Ground(Vector3 probe, out Vector3 point)
        {
            point = probe;
            if (!Physics.Raycast(probe + Vector3.up * 1.2f, Vector3.down, out RaycastHit hit, 2.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.7f) return false;
            point = hit.point + Vector3.up * 0.1f; return true;
        }
        static float HorizontalDistance(Vector3 a, Vector3 b) { var p = a - b; p.y = 0; return p.magnitude; }
        /// <summary>
        /// Clears both the input bank and the motor direction, whichever exist.
        /// </summary>
        void Stop() { if (body && body.inputBank) body.inputBank.moveVector = Vector3.zero; if (body && body.characterMotor) body.characterMotor.moveDirection = Vector3.zero; }
        void OnDisable() { Stop(); hasGoal = false; }
    }

    // Cosmetic only. This observes the actual displacement and drives the
    // animator parameters from it.
    [DefaultExecutionOrder(10000)]
    public sealed class ShadeLocomotion : MonoBehaviour
    {
        /// <summary>
        /// Parameter hashes are computed once and shared by every instance.
        /// </summary>
        static readonly int Moving = Animator.StringToHash("isMoving");
        static readonly int Sprinting = Animator.StringToHash("isSprinting");
        static readonly int Grounded = Animator.StringToHash("isGrounded");
        static readonly int Speed = Animator.StringToHash("walkSpeed");
        static readonly int Forward = Animator.StringToHash("forwardSpeed");
        static readonly int Right = Animator.StringToHash("rightSpeed");
        CharacterBody body;
        ModelLocator locator;
        Transform model;
        Animator animator;
        Vector3 previousPosition, velocity, facing;
        float stationaryTime;
        bool sampled, moving;

        /// <summary>
        /// The body and locator are taken from this same GameObject only once, at Awake.
        /// </summary>
        void Awake() { body = GetComponent<CharacterBody>(); locator = GetComponent<ModelLocator>(); }
        void OnDisable() { sampled = false; }

        /// <summary>
        /// Measures the body's real frame-to-frame displacement, smooths it into a velocity, and
        /// derives the moving flag and facing from it.
        /// </summary>
        void Update()
        {
            if (!locator || !body || !body.healthComponent || !body.healthComponent.alive || !body.characterMotor)
            { sampled = false; return; }
            var modelTransform = locator.modelTransform;
            // A replaced model clears sampled, so the first frame on the new animator does not use
            // a stale previous position.
            if (model != modelTransform || !animator)
            {
                model = modelTransform;
                animator = modelTransform ? modelTransform.GetComponent<Animator>() : null;
                sampled = false;
            }
            if (!animator || !animator.isActiveAndEnabled || !animator.isInitialized) { sampled = false; return; }
            var dt = Time.deltaTime;
            // Frames with no elapsed time return before previousPosition is updated.
            if (dt <= 0f) return;
            var position = body.transform.position;
            var raw = position - previousPosition;
            previousPosition = position;
            // The first sample, frames longer than 0.5 s, and jumps above max(2.5 m, 20 m/s × dt)
            // reset the state instead of feeding a spike into the velocity. At dt 0.02 the limit
            // is 2.5 m.
            if (!sampled || dt > 0.5f || raw.magnitude > Mathf.Max(2.5f, 20f * dt))
            { velocity = Vector3.zero; facing = Vector3.zero; stationaryTime = 0f; moving = false; sampled = true; }
            else
            {
                raw.y = 0f;
                // Stillness time grows only while horizontal motion is below 1e-5 m per frame and
                // restarts on any motion.
                stationaryTime = raw.sqrMagnitude < 1e-10f ? stationaryTime + dt : 0f;
                // Exponential smoothing with a 0.07 s time constant. At dt = 1/60 the factor is 1
                // - exp(-0.238), about 0.21, so velocity covers about 21% of the gap each frame.
                velocity += (raw / dt - velocity) * (1f - Mathf.Exp(-dt / 0.07f));
                // After 0.14 s without motion the velocity snaps to zero instead of slowly
                // decaying, which ends the walk cycle promptly.
                if (stationaryTime >= 0.14f) velocity = Vector3.zero;
            }
            var grounded = body.characterMotor.isGrounded;
            var speed = velocity.magnitude;
            // Stopping needs a lower speed than starting, so poses do not flicker at the threshold.
            moving = grounded && speed > (moving ? 0.10f : 0.22f);
            // While stopped, the facing keeps the last direction of travel.
            if (moving && raw.sqrMagnitude > 1e-6f) facing = raw.normalized;
            animator.SetBool(Grounded, grounded);
            // Sprint is always reported off, as ShadeRoaming always clears isSprinting.
            animator.SetBool(Sprinting, false);
            animator.SetBool(Moving, moving);
            animator.SetFloat(Speed, moving ? Mathf.Min(speed, 20f) : 0f);
            animator.SetFloat(Forward, moving ? 1f : 0f);
            animator.SetFloat(Right, 0f);
        }

        /// <summary>
        /// Turns the model about world up to face the direction of travel after animation has run.
        /// It skips when the model is the body transform itself, so the physical body is never
        /// rotated here.
        /// </summary>
        void LateUpdate()
        {
            if (!sampled || !model || !locator || !body || model != locator.modelTransform || model == body.transform || facing.sqrMagnitude == 0f) return;
            var forward = model.forward; forward.y = 0f;
            if (forward.sqrMagnitude <= 1e-6f) return;
            model.Rotate(Vector3.up, Vector3.SignedAngle(forward, facing, Vector3.up), Space.World);
        }
    }

    /// <summary>
    /// One owner's shade state. Mode transitions and counts come from Bond, and this class only
    /// spawns, destroys and moves bodies according to its answers.
    /// </summary>
    internal sealed class ShadeWorld
    {
        internal readonly FamiliarBond Bond = new FamiliarBond(FamiliarKind.Shade);
        internal readonly List<CharacterMaster> Actors = new List<CharacterMaster>();
        /// <summary>
        /// Health fractions of despawned shades, consumed first-in first-out by the next spawns.
        /// </summary>
        readonly List<float> healthReserve = new List<float>();
        /// <summary>
        /// Health fractions for spawned masters whose body did not exist yet, applied once it does.
        /// </summary>
        readonly Dictionary<CharacterMaster, float> pendingHealth = new Dictionary<CharacterMaster, float>();
        /// <summary>
        /// stage starts at -1, so the first Tick sees a stage change. spawnRetry limits spawn
        /// attempts to one per second.
        /// </summary>
        int stage = -1; internal const int LiveLimit = 4; internal Vector3 RitualOrigin; CharacterBody ritualBody; float spawnRetry;
        internal bool Contains(CharacterBody body) { return body && body.master && Actors.Contains(body.master); }

        /// <summary>
        /// Server only, and needs a live owner, the loaded prefab and the Shade ability. Summon
        /// during a ritual cancels it. Otherwise Summon needs grounding and gold and starts the
        /// ritual, and all other commands are decided by Bond.
        /// </summary>
        internal bool Command(GartatiaProgressionRuntime.PlayerState owner, FamiliarCommand command)
        {
            if (!NetworkServer.active) return false;
            var body = owner.Master.GetBody(); var snapshot = owner.Progress.Snapshot();
            if (!body || !body.healthComponent || !body.healthComponent.alive) return false;
            if (!ShadeContent.MasterPrefab) { owner.Notice = "Shade is unavailable in this session"; return false; }
            if (!snapshot.Has(AbilityId.Shade)) { owner.Notice = "Shade is not unlocked"; return false; }
            var level = snapshot.Tier(Essence.Dark).Value;
            if (command == FamiliarCommand.Summon)
            {
                if (Bond.Mode == FamiliarMode.Ritual) { Cancel(owner, "Shade ritual cancelled"); return true; }
                if (!body.characterMotor || !body.characterMotor.isGrounded) { owner.Notice = "Stand on the ground to summon Shade"; return false; }
                // Begin reports the gold to reserve. The failure notice depends on whether the
                // current Dark rank is already usable.
                if (!Bond.Begin(level, true, owner.Master.money, out uint reservation)) { owner.Notice = Bond.Usable(level) ? "Shade is already summoned" : "Shade ritual requires $" + FamiliarBond.Price(level); return false; }
                // Stores the stage so a transition cancels the ritual, takes the gold, removes any
                // live shades while keeping their health, and records where the ritual must be
                // held.
                stage = Run.instance.stageClearCount; owner.Master.money -= reservation; Despawn(true); RitualOrigin = body.footPosition; ritualBody = body;
                owner.Notice = "Shadow of the Reaper — summoning Shade (20s)";
                return true;
            }
            if (!Bond.Command(command, level)) { owner.Notice = "Shade needs a ritual at your current Dark rank"; return false; }
            if (command == FamiliarCommand.Withdraw) Despawn(true);
            owner.Notice = command == FamiliarCommand.Withdraw ? "Shade withdrawn" : "Shade manifested"; return true;
        }

        /// <summary>
        /// Order matters: stage change first, then the ritual, then usability, pruning, deferred
        /// health, and finally spawning.
        /// </summary>
        internal void Tick(GartatiaProgressionRuntime.PlayerState owner, float dt)
        {
            if (!NetworkServer.active || !Run.instance) return;
            var body = owner.Master ? owner.Master.GetBody() : null;
            var alive = body && body.healthComponent && body.healthComponent.alive;
            if (stage != Run.instance.stageClearCount)
            { stage = Run.instance.stageClearCount; if (Bond.Mode == FamiliarMode.Ritual) Cancel(owner, "Ritual interrupted by stage transition"); Despawn(true); Bond.Suspend(); }
            // A missing Dark tier becomes rank -1 instead of throwing.
            var grade = owner.Progress.Snapshot().Tier(Essence.Dark) ?? unchecked((Rank)(-1));
            if (Bond.Mode == FamiliarMode.Ritual)
            {
                // The ritual holds only for the same living, grounded body within 1.25 m of where
                // it started.
                var maintained = alive && body == ritualBody && body.characterMotor && body.characterMotor.isGrounded && Vector3.Distance(body.footPosition, RitualOrigin) <= 1.25f;
                var step = Bond.Tick(dt, maintained, grade);
                if (step == RitualStep.Cancelled) { Cancel(owner, "Shade ritual interrupted; gold returned"); return; }
                // A completed ritual drops remembered health, so new shades start at full health.
                if (step == RitualStep.Completed) { healthReserve.Clear(); owner.Notice = "Shade summoned"; }
                return;
            }
            if (!alive || !Bond.Usable(grade)) { Despawn(true); Bond.Suspend(); return; }
            Bond.Regrow(dt, true);
            // Removes masters Unity has already destroyed.
            Actors.RemoveAll(a => !a);
            // Keys are copied because entries are removed inside the loop.
            foreach (var actor in pendingHealth.Keys.ToArray())
            {
                if (!actor) { pendingHealth.Remove(actor); continue; }
                var actorBody = actor.GetBody();
                // Stored fractions can only lower health, never raise it.
                if (actorBody && actorBody.healthComponent) { var live = actorBody.healthComponent; live.health = Mathf.Min(live.health, live.fullHealth * pendingHealth[actor]); pendingHealth.Remove(actor); }
            }
            if (Bond.Mode != FamiliarMode.Manifested) return;
            if (Time.time < spawnRetry) return;
            spawnRetry = Time.time + 1f;
            // For example, with 2 remaining the loop stops at 2 actors even though LiveLimit is 4.
            var need = Math.Min(LiveLimit, Bond.Remaining);
            while (Actors.Count < need)
            {
                // The slot is the actor's index. It rotates FindGround's offsets and varies the
                // roaming seed.
                var slot = Actors.Count;
                // When no ground is found, the remaining spawns wait for the next one-second
                // retry.
                if (!FindGround(body, slot, out Vector3 where)) { owner.Notice = "Shade: no clear ground nearby"; return; }
                var summon = new MasterSummon
                {
                    masterPrefab = ShadeContent.MasterPrefab, position = where, rotation = body.transform.rotation,
                    summonerBodyObject = body.gameObject, teamIndexOverride = body.teamComponent.teamIndex,
                    ignoreTeamMemberLimit = true, useAmbientLevel = false, inventoryToCopy = null
                };
                var actor = summon.Perform();
                if (!actor) { owner.Notice = "Shade could not manifest; withdraw and retry"; return; }
                Actors.Add(actor); ShadeRoaming.Attach(actor, owner.Master, slot);
                if (healthReserve.Count > 0)
                {
                    var fraction = healthReserve[0]; healthReserve.RemoveAt(0);
                    var actorBody = actor.GetBody();
                    if (actorBody && actorBody.healthComponent) { actorBody.healthComponent.health = Mathf.Min(actorBody.healthComponent.health, actorBody.healthComponent.fullHealth * fraction); }
                    else pendingHealth[actor] = fraction; // applied on a later tick once its body exists
                }
            }
        }

        /// <summary>
        /// Server only, and only for this owner's shades. The dead shade is forgotten, counted
        /// against the bond, and its master destroyed.
        /// </summary>
        internal void Died(CharacterBody body)
        {
            if (!NetworkServer.active || !Contains(body)) return;
            Actors.Remove(body.master); pendingHealth.Remove(body.master);
            Bond.LoseBody();
            if (body.master) NetworkServer.Destroy(body.master.gameObject);
        }

        internal void Cancel(GartatiaProgressionRuntime.PlayerState owner, string reason)
        {
            // Only a positive refund is paid back, and only while the owner's master exists.
            var refund = Bond.Cancel(); if (refund > 0 && owner.Master) owner.Master.GiveMoney(refund, true);
            ritualBody = null; owner.Notice = reason;
        }

        /// <summary>
        /// With rememberHealth, a pending fraction takes precedence over the body's value, since it
        /// was never applied. Body health is clamped to 0.01–1: 150 of 300 stores 0.5, and 0 stores
        /// 0.01. Max(1, fullHealth) guards the division.
        /// </summary>
        internal void Despawn(bool rememberHealth)
        {
            var array = Actors.ToArray(); Actors.Clear();
            foreach (var actor in array)
            {
                if (!actor) continue;
                var body = actor.GetBody(); float fraction;
                if (rememberHealth && pendingHealth.TryGetValue(actor, out fraction)) healthReserve.Add(fraction);
                else if (body && body.healthComponent && rememberHealth) healthReserve.Add(Mathf.Clamp(body.healthComponent.health / Mathf.Max(1f, body.healthComponent.fullHealth), 0.01f, 1f));
                if (body) NetworkServer.Destroy(body.gameObject); NetworkServer.Destroy(actor.gameObject);
            }
            // Pending entries for listed actors were moved into the reserve above.
            pendingHealth.Clear();
        }

        /// <summary>
        /// Four fixed offsets are turned by the owner's facing, and the slot picks which comes
        /// first. For example, slot 2 tries offsets 2, 3, 0, 1, then the same four at 1.6 times the
        /// distance.
        /// </summary>
        bool FindGround(CharacterBody owner, int slot, out Vector3 point)
        {
            var offsets = new Vector3[] { new Vector3(-3, 0, 4), new Vector3(4, 0, 2), new Vector3(1, 0, -5), new Vector3(-5, 0, -2) };
            point = default(Vector3);
            for (int i = 0; i < 8; i++)
            {
                var offset = offsets[(slot + i) % 4] * (i < 4 ? 1f : 1.6f);
                // Casts from 4 m above the offset point, 12 m down, and accepts slopes with normal
                // y of at least 0.5.
                if (Physics.Raycast(owner.footPosition + owner.transform.TransformDirection(offset) + Vector3.up * 4f, Vector3.down, out RaycastHit hit, 12f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && hit.normal.y >= 0.5f)
                {
                    point = hit.point + Vector3.up * 0.1f;
                    var candidate = point;
                    // A point within 1.7 m of a live shade is skipped, so spawns do not overlap.
                    if (Actors.Any(a => a && a.GetBody() && Vector3.Distance(a.GetBody().footPosition, candidate) < 1.7f)) continue;
                    if (!Physics.CheckCapsule(point + Vector3.up * 0.6f, point + Vector3.up * 1.7f, 0.45f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Id 0 means none. The object is looked up in the server's or the client's table,
        /// whichever is active.
        /// </summary>
        internal static CharacterMaster Resolve(uint id)
        {
            if (id == 0) return null;
            var go = NetworkServer.active ? NetworkServer.FindLocalObject(new NetworkInstanceId(id)) : ClientScene.FindLocalObject(new NetworkInstanceId(id));
            return go ? go.GetComponent<CharacterMaster>() : null;
        }

        /// <summary>
        /// Picks from the owner's progression view the living shade closest to the crosshair. It
        /// must be within a 0.96 dot (about 16 degrees), between 1 and 60 m away (3600 is 60
        /// squared), and not behind world geometry. It returns that shade's netId, or 0 when none
        /// qualifies.
        /// </summary>
        internal static uint Select(CharacterBody owner)
        {
            var progression = GartatiaProgressionRuntime.Instance;
            if (progression == null || !owner || !owner.master || !progression.Views.TryGetValue(owner.master.netId.Value, out ProgressionPacket view) || !view.Snapshot().Has(AbilityId.PathOfShadows)) return 0;
            var aim = owner.inputBank.GetAimRay(); uint best = 0; float score = 0.96f;
            foreach (var id in view.ShadeActors)
            {
                var master = Resolve(id);
                var body = master ? master.GetBody() : null; if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                var span = body.corePosition - aim.origin; if (span.sqrMagnitude > 3600f || span.sqrMagnitude < 1f) continue;
                var alignment = Vector3.Dot(aim.direction.normalized, span.normalized);
                if (alignment > score && !Physics.Linecast(aim.origin, body.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) { best = id; score = alignment; }
            }
            return best;
        }

        /// <summary>
        /// Server-side check of a selected target. Here the cone is 0.94 (about 20 degrees) instead
        /// of Select's 0.96, and the range and line of sight are checked again. Listed weapon and
        /// body states also block it, as does the 5 s cooldown it sets on success.
        /// </summary>
        internal bool Teleport(GartatiaProgressionRuntime.PlayerState owner, uint target)
        {
            if (!NetworkServer.active || !owner.Progress.Snapshot().Has(AbilityId.PathOfShadows)) return false;
            var body = owner.Master.GetBody(); if (!body || !body.healthComponent || !body.healthComponent.alive || !body.characterMotor) return false;
            var shade = Actors.FirstOrDefault(a => a && a.netId.Value == target); var shadeBody = shade ? shade.GetBody() : null;
            if (!shadeBody || !shadeBody.healthComponent || !shadeBody.healthComponent.alive || !Bond.Usable(owner.Progress.Snapshot().Tier(Essence.Dark).Value)) return false;
            if (Time.time < owner.ReadyAt[(int)AbilityId.PathOfShadows]) return false;
            var weapon = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon"); var locomotion = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            if (weapon && (weapon.state is HandOfReaperState || weapon.state is ReaperTravelState || weapon.state is ReaperGatherState) || locomotion && (locomotion.state is DoomPlungeState || locomotion.state is DoomPlungeLandState)) return false;
            var aim = body.inputBank.GetAimRay(); var span = shadeBody.corePosition - aim.origin;
            if (span.sqrMagnitude > 3600f || Vector3.Dot(aim.direction.normalized, span.normalized) < 0.94f || Physics.Linecast(aim.origin, shadeBody.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
            // The landing spot is 1.4 m from the shade toward the owner. When both stand at the
            // same spot, world right is used instead.
            var direction = body.footPosition - shadeBody.footPosition; direction.y = 0; direction = direction.sqrMagnitude > 0.01f ? direction.normalized : Vector3.right;
            var probe = shadeBody.footPosition + direction * 1.4f;
            // The spot must have ground with normal y of at least 0.5 within 3 m below it, and a
            // clear capsule above.
            if (!Physics.Raycast(probe + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.5f) return false;
            probe = hit.point + Vector3.up * 0.1f;
            if (Physics.CheckCapsule(probe + Vector3.up * 0.6f, probe + Vector3.up * 1.7f, 0.45f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
            // Velocity is cleared so the owner does not arrive still carrying its old momentum.
            body.characterMotor.velocity = Vector3.zero;
            TeleportHelper.TeleportBody(body, probe, false);
            owner.ReadyAt[(int)AbilityId.PathOfShadows] = Time.time + 5f;
            owner.Notice = "Path of Shadows"; return true;
        }
    }
}
