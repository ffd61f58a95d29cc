/*
 * Simulates a two-faced cloak hanging from a posed body: each Step turns a 19-joint pose plus
 * motion inputs into new positions in Vertices. Step builds a shoulder frame and body colliders,
 * reshapes the rest geometry for the current run amount, chains per-node targets down 9 chains of
 * 7 nodes, moves the nodes towards them with damped springs, and then clamps link lengths. It then
 * skins every vertex from the nodes and moves the cloak out of the colliders. The collision result
 * is smoothed and spread as one offset per column, shared by the outer and inner faces. Airflow,
 * falling, node velocities and contact offsets persist between calls, so each result depends on
 * earlier Steps; the first call, and any with a large step or turn, snaps instead of integrating.
 */
using System;
using System.Numerics;

namespace Sysavan.Gartatia.Core
{
    public sealed class CloakMotion
    {
        /// <summary>
        /// Nine chains of seven nodes give 63 control nodes, indexed chain * Links + level, with
        /// level 0 as the root; JointCount is both the pose length Step requires and the number of
        /// vertex rows down the cloak.
        /// </summary>
        public const int
            Chains = 9, Links = 7, JointCount = 19;
        /// <summary>
        /// Samples across each vertex row and per face of the attachment boundary; 19 rows of 65
        /// give 1235 vertices per face, 2470 in all.
        /// </summary>
        private const int LevelCount = 65;
        /// <summary>
        /// Refilled by BuildColliders on every Step with twelve capsules and two hands, exactly the
        /// fourteen slots.
        /// </summary>
        public ClothCapsule[] Colliders { get; } =
            new ClothCapsule[14];
        /// <summary>
        /// Rebuilt on each Step that passes validation: X runs from pose joint 5 to joint 8, Z is
        /// that axis crossed with the joint 2 to 3 direction, and Y completes the frame; every
        /// chain root also uses it.
        /// </summary>
        public Quaternion DrapeRotation
        {
            get; private set;
        } = Quaternion.Identity;
        /// <summary>
        /// First half is the outer face, second half the inner face, both indexed row * LevelCount
        /// + level; i and i + half form one column and end each Step with the same offset from
        /// their skinned positions.
        /// </summary>
        public Vector3[] Vertices { get; }
        /// <summary>
        /// Magnitude of the smoothed horizontal airflow, not of the latest input velocity.
        /// </summary>
        public float Speed => airflow.Length();
        /// <summary>
        /// Counts the Steps that snapped the nodes onto their targets.
        /// </summary>
        public int ResetCount { get; private set; }
        /// <summary>
        /// rest and restNodes are private copies of the constructor geometry; shapedRest and
        /// shapedNodes are the same shapes after Unfurl for the current run; unconstrained holds
        /// skinned positions before any collision correction.
        /// </summary>
        private readonly Vector3[] rest, restNodes, unconstrained,
            shapedRest, shapedNodes;
        /// <summary>
        /// Node positions and velocities persist between Steps; targets are rebuilt on every Step.
        /// </summary>
        private readonly Vector3[] nodes = new Vector3[
            Chains * Links], velocities = new Vector3[Chains * Links],
            targets = new Vector3[Chains * Links];
        /// <summary>
        /// One entry per column: contactOffsets carries the collision correction into the next Step
        /// for temporal blending, and the other two are scratch buffers for the smoothing and
        /// spreading passes.
        /// </summary>
        private readonly Vector3[] contactOffsets,
            smoothOffsets, spatialOffsets;
        /// <summary>
        /// Null unless set; when present, chain roots and the first vertex row of both faces are
        /// placed from it instead of from the shoulders and skinning.
        /// </summary>
        private Vector3[] attachmentBoundary;
        /// <summary>
        /// Requires 130 finite samples, 65 outer then 65 inner; a rejected call throws before
        /// writing, so the previous boundary stays. Samples are copied into a reused buffer, so
        /// later changes to the caller's array have no effect.
        /// </summary>
        public void SetAttachmentBoundary(Vector3[] boundary)
        {
            if (boundary.Length != LevelCount * 2)
                throw new ArgumentException(
                    "Expected 65 outer and 65 inner shoulder samples.");
            for (int i = 0; i < boundary.Length; ++i)
                if (!Finite(boundary[i]))
                    throw new ArgumentException(
                        "Nonfinite shoulder sample.");
            if (attachmentBoundary == null)
                attachmentBoundary = new Vector3[boundary.Length];
            Array.Copy(boundary, attachmentBoundary, boundary.Length);
        }
        /// <summary>
        /// Roots and the top row go back to following the shoulders through DrapeRotation and
        /// skinning.
        /// </summary>
        public void ClearAttachmentBoundary()
        {
            attachmentBoundary = null;
        }
        /// <summary>
        /// activeFaces is scratch for ResolveSurface, one slot per whole triangle.
        /// </summary>
        private readonly int[] indices, triangles, activeFaces;
        /// <summary>
        /// Four weights per vertex, paired with indices by position and used as given, without
        /// normalisation.
        /// </summary>
        private readonly float[] weights;
        /// <summary>
        /// Rest shoulder midpoint; rigid root positions are measured from it.
        /// </summary>
        private readonly Vector3 shoulderRest;
        /// <summary>
        /// Per-node rotation used both to advect targets and to skin vertices.
        /// </summary>
        private readonly Quaternion[] frames = new Quaternion[
            Chains * Links];
        /// <summary>
        /// Yaw from the horizontal shoulder line plus a fifth of the authored pitch; lower nodes
        /// blend into it, so they ignore the shoulder line's tilt.
        /// </summary>
        private Quaternion hangingFrame = Quaternion.Identity;
        /// <summary>
        /// airflow is the smoothed horizontal velocity; lastVelocity is the previous capped input,
        /// used to derive the acceleration impulse.
        /// </summary>
        private Vector3 airflow, lastVelocity;
        /// <summary>
        /// Smoothed 0 to 1 falling amount; Step's local of the same name is the raw value.
        /// </summary>
        private float falling;
        /// <summary>
        /// Simulated time, advanced by the capped step, driving every oscillation phase.
        /// </summary>
        private double elapsed;
        /// <summary>
        /// False until the first reset, so the first Step that gets past validation always snaps.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// Validates the layout: 2470 vertices, 63 control points, four bone indices and weights
        /// per vertex, each index naming a node and each weight finite and non-negative. Inputs are
        /// cloned, so the caller may reuse its arrays. Faces are only copied; their count sizes the
        /// active-face list.
        /// </summary>
        public CloakMotion(
            Vector3[] vertices, Vector3[] controlPoints,
            int[] boneIndices, float[] boneWeights, int[] faces,
            Vector3 restShoulders)
        {
            if (vertices.Length != LevelCount * 2 * JointCount ||
                controlPoints.Length != nodes.Length ||
                boneIndices.Length != vertices.Length * 4 ||
                boneWeights.Length != boneIndices.Length)
                throw new ArgumentException(
                    "Cloak geometry/skin layout mismatch.");
            rest = (Vector3[])vertices.Clone();
            restNodes = (Vector3[])controlPoints.Clone();
            shapedRest = new Vector3[rest.Length];
            shapedNodes = new Vector3[restNodes.Length];
            indices = (int[])boneIndices.Clone();
            weights = (float[])boneWeights.Clone();
            shoulderRest = restShoulders;
            triangles = (int[])faces.Clone();
            activeFaces = new int[faces.Length / 3];
            Vertices = new Vector3[rest.Length];
            unconstrained = new Vector3[rest.Length];
            contactOffsets = new Vector3[rest.Length / 2];
            smoothOffsets = new Vector3[rest.Length / 2];
            spatialOffsets = new Vector3[rest.Length / 2];
            for (int i = 0; i < indices.Length; ++i)
                if (indices[i] < 0 || indices[i] >= restNodes.Length ||
                    !Finite(weights[i]) || weights[i] < 0f)
                    throw new ArgumentException(
                        "Invalid cloak skin weight.");
        }

        /// <summary>
        /// Advances the cloak and rewrites Vertices. Returns false with no state changed when dt is
        /// negative or non-finite, the pose is not 19 finite points, joints 5 and 8 or 2 and 3
        /// coincide, or torso is non-finite or near zero length. Non-finite velocity, yaw change or
        /// billow become zero instead. A zero dt without reset returns true and changes nothing.
        /// </summary>
        public bool Step(
            float dt, Vector3[] pose, Quaternion torso,
            Vector3 localVelocity, float yawChange,
            float billow, bool reset = false)
        {
            if (pose.Length != JointCount || !Finite(dt) || dt < 0f)
                return false;
            for (int i = 0; i < pose.Length; ++i)
                if (!Finite(pose[i]))
                    return false;
            // A degenerate external transform returns without publishing.
            if (Vector3.DistanceSquared(pose[5], pose[8]) < 0.0001f ||
                Vector3.DistanceSquared(pose[2], pose[3]) < 0.0001f)
                return false;
            if (!Finite(torso.X) || !Finite(torso.Y) ||
                !Finite(torso.Z) || !Finite(torso.W) ||
                torso.LengthSquared() < 0.1f)
                return false;
            if (!Finite(localVelocity))
                localVelocity = Vector3.Zero;
            // Downward speed maps to 0 to 1 over 0 to 12, so falling at 6 gives 0.5 and rising
            // gives 0; vertical velocity is then dropped, so airflow and impulses stay horizontal.
            float falling = Clamp(-localVelocity.Y / 12f, 0, 1);
            localVelocity.Y = 0;
            float speed = localVelocity.Length();
            // Caps horizontal speed at 35, keeping direction: a speed of 70 is halved.
            if (speed > 35)
                localVelocity *= 35 / speed;
            if (!Finite(billow))
                billow = 0;
            // billow contributes at most 0.1.
            billow = Clamp(billow, 0, 0.1f);
            if (!Finite(yawChange))
                yawChange = 0;
            // A large frame cannot be integrated safely as one step.
            // Reinitialise instead of accepting the error.
            reset |= !initialized || dt > 0.2f ||
                Math.Abs(yawChange) > 2.5f;
            // Side-effect-free probe: an unchanged pose must not reset
            // the airflow or falling accumulators.
            if (dt == 0f && !reset)
                return true;
            // Steps between 0.1 and 0.2 integrate as 0.1, so dt 0.15 advances simulated time by
            // 0.1; longer steps have already forced a reset.
            float s = Math.Min(dt, 0.1f);
            // Change in horizontal velocity since the last Step, capped at length 8; zero on reset
            // so the snap adds no kick.
            Vector3 impulse = reset ? Vector3.Zero :
                Limit(localVelocity - lastVelocity, 8);
            lastVelocity = localVelocity;
            // Exponential smoothing with a 0.16 s time constant: at s = 0.1 airflow moves 1 -
            // e^-0.625, about 47% of the way to the new velocity. Reset sets it directly.
            airflow = reset ? localVelocity : Vector3.Lerp(
                airflow, localVelocity, 1 - (float)Math.Exp(-s / .16f));
            // Same smoothing for falling with a 0.24 s time constant, about 34% at s = 0.1.
            this.falling = reset ? falling : this.falling +
                (falling - this.falling) * (1 - (float)Math.Exp(-s / .24f));
            elapsed += s;

            // Centre for the turning rotation of the nodes below and origin for rigid root
            // placement.
            Vector3 shoulders = (pose[5] + pose[8]) * .5f;
            Vector3 look = pose[3] - pose[2];
            if (look.LengthSquared() < .0001f) return false;
            look = Vector3.Normalize(look);
            // Angle of the joint 2 to 3 direction in the Y-Z plane, passed to CloakDrape.Pitch in
            // degrees and converted back to radians.
            float authored = CloakDrape.Pitch(
                (float)Math.Atan2(look.Z, look.Y) * 180f / (float)Math.PI) *
                (float)Math.PI / 180f;
            // Joints 5 and 8 were checked apart, so this normalise is defined; if the shoulder
            // line is nearly parallel to the joint 2 to 3 direction, depth falls back to world Z.
            Vector3 shoulder = Vector3.Normalize(pose[8] - pose[5]);
            Vector3 depth = Vector3.Cross(shoulder, look);
            depth = depth.LengthSquared() < .001f ? Vector3.UnitZ :
                Vector3.Normalize(depth);
            Vector3 vertical = Vector3.Normalize(
                Vector3.Cross(depth, shoulder));
            Quaternion orientation = Quaternion.CreateFromRotationMatrix(
                new Matrix4x4(
                    shoulder.X, shoulder.Y, shoulder.Z, 0,
                    vertical.X, vertical.Y, vertical.Z, 0,
                    depth.X, depth.Y, depth.Z, 0, 0, 0, 0, 1));
            DrapeRotation = orientation;
            // Yaw comes from the shoulder line flattened onto the ground.
            Vector3 hanging = shoulder;
            hanging.Y = 0;
            float yaw = (float)Math.Atan2(-hanging.Z, hanging.X);
            hangingFrame = Quaternion.CreateFromYawPitchRoll(
                yaw, authored * .2f, 0);
            BuildColliders(pose);
            // run reaches 1 at airflow 7; flutter ramps from 0 at 7 to 1 at 22, so airflow 14
            // gives run 1 and flutter about 0.47.
            float run = Clamp(airflow.Length() / 7, 0, 1);
            float flutter = Clamp((airflow.Length() - 7) / 15, 0, 1);
            // Must run before targets and skinning read shapedNodes and shapedRest.
            Unfurl(run);
            // Trailing direction, opposite the airflow, or -Z below airflow 0.05; airflow has zero
            // Y, so the cross product below is never zero.
            Vector3 flow = airflow.LengthSquared() > .0025f ?
                -Vector3.Normalize(airflow) : -Vector3.UnitZ;
            // Horizontal axis across the flow about which lower links swing back.
            Vector3 along = Vector3.Normalize(
                Vector3.Cross(flow, Vector3.UnitY));
            // Swing in radians at the hem: 1.18 at full run, up to 1.3 with full flutter.
            float trail = run * (1.18f + .12f * flutter);

            // First pass chains targets from root to hem: each level adds its rotated shaped
            // segment to the previous target, so rotations accumulate downwards.
            for (int chain = 0; chain < Chains; ++chain)
            {
                int first = chain * Links;
                // The root sits on the supplied shoulder boundary when one
                // is set, otherwise it follows the shoulders rigidly.
                targets[first] = attachmentBoundary != null ?
                    attachmentBoundary[chain * (Links + 1)] :
                    shoulders + Vector3.Transform(
                        restNodes[first] - shoulderRest,
                        DrapeRotation);
                // Root frame is the drape frame, so skinning near the collar follows the
                // shoulders.
                frames[first] = DrapeRotation;
                for (int level = 1; level < Links; ++level)
                {
                    int node = first + level;
                    // Internal divisions are advected by their own local
                    // frames.
                    float lag = level / (float)(Links - 1);
                    // Swing grows from 24% of trail just below the root to all of it at the hem.
                    var unfurling = Quaternion.CreateFromAxisAngle(
                        along, trail * (.24f + .76f * lag));
                    // Blend from drape to hanging frame is 39% at level 1 (lag 1/6) and complete
                    // from level 2 (lag 1/3) down.
                    var gravity = Quaternion.Slerp(
                        DrapeRotation, hangingFrame,
                        Clamp((lag - .08f) / .22f, 0, 1));
                    // Gravity rotation applies first, then the swing about the cross-flow axis.
                    frames[node] = Quaternion.Concatenate(
                        gravity, unfurling);
                    var advected = Vector3.Transform(
                        shapedNodes[node] - shapedNodes[node - 1],
                        frames[node]);
                    targets[node] = targets[node - 1] +
                        advected;
                    // Billow drift, a slow sideways sine with fixed lift and backward push, scaled
                    // by lag squared: at billow 0.1 the hem moves at most about 0.018 sideways.
                    targets[node] += new Vector3(
                        (float)Math.Sin(elapsed * .7 + chain * .2f),
                        .16f, -.3f) * billow * lag * lag * .18f;
                    // Falling lifts lower nodes and spreads them along their horizontal rest
                    // direction; at falling 1 the hem moves 0.2 up and 0.2 outward.
                    var hanged = Vector3.Transform(
                        Vector3.Normalize(new Vector3(
                            restNodes[node].X, 0, restNodes[node].Z +
                            .025f)),
                        hangingFrame);
                    targets[node] += (hanged * .2f + Vector3.UnitY * .2f) *
                        this.falling * lag * lag;
                }
                // Second pass adds ripples only after the whole chain is built, so they do not
                // carry down to lower levels.
                for (int level = 1; level < Links; ++level)
                {
                    int node = first + level;
                    float lag = level / (float)(Links - 1);
                    // Ripple direction is the node's horizontal rest direction, turned towards -Z
                    // as run grows, in the node frame.
                    var radial = Vector3.Transform(
                        Vector3.Normalize(Vector3.Lerp(
                            new Vector3(
                                restNodes[node].X, 0,
                                restNodes[node].Z + .025f),
                            -Vector3.UnitZ, run)),
                        frames[node]);
                    // Phase falls with lag, so crests travel down the chain over time; chains are
                    // offset by 1.1 rad.
                    double phase =
                        elapsed * 3.8 - lag * 6 + chain * 1.1;
                    // Fixed per-chain bias between -0.07 and 0.02 times run, so chains fan
                    // unevenly.
                    float wave = run * (-.025f + .045f *
                        (float)Math.Sin(chain * 2.15 + .7));
                    float swell = run * .16f * (float)Math.Sin(phase);
                    swell += this.falling * .055f *
                        (float)Math.Sin(elapsed * 3.1 -
                        lag * 5 + chain * .83);
                    targets[node] += radial * (wave + swell) * lag * lag;
                    // Small vertical ripple while running, at most 0.026 at the hem.
                    targets[node] += Vector3.UnitY * run * .026f *
                        (float)Math.Sin(elapsed * 4.1 -
                        lag * 7 + chain * .67) * lag * lag;
                }
            }

            // Snap discards motion history: nodes sit on targets with zero velocity.
            if (reset)
            {
                Array.Copy(targets, nodes, nodes.Length);
                Array.Clear(velocities, 0, velocities.Length);
                initialized = true;
                ++ResetCount;
            }
            else
            {
                // Turning rotates trailing nodes about world Y around the shoulders, opposite the
                // turn; yawChange is clamped to 0.4, so one Step turns at most 0.26 rad.
                var coriolis = Quaternion.CreateFromAxisAngle(
                    Vector3.UnitY, -Clamp(yawChange, -.4f, .4f) * .65f);
                for (int chain = 0; chain < Chains; ++chain)
                    for (int level = 0; level < Links; ++level)
                    {
                        int node = chain * Links + level;
                        float lag = level / (float)(Links - 1);
                        // Roots sit on their targets every Step and are never integrated.
                        if (level == 0)
                        {
                            nodes[node] = targets[node];
                            velocities[node] = Vector3.Zero;
                            continue;
                        }
                        // Positions take a lag-weighted share of the rotation, all of it at the
                        // hem, while velocities rotate fully.
                        var rotated = shoulders + Vector3.Transform(
                            nodes[node] - shoulders, coriolis);
                        nodes[node] = Vector3.Lerp(
                            nodes[node], rotated, lag);
                        velocities[node] = Vector3.Transform(
                            velocities[node], coriolis);
                        // Acceleration pushes lower nodes backwards: a full impulse of 8 changes
                        // hem velocity by 1.6.
                        velocities[node] -= impulse * (.2f * lag * lag);
                        // Every node is a damped second-order oscillator
                        // around its target; stiffness and damping fall
                        // towards the hem.
                        float omega = 16 - 9 * lag;
                        float damping = .72f - .12f * lag;
                        float alpha = damping * omega;
                        float omegaD = omega * (float)Math.Sqrt(
                            1 - damping * damping);
                        // Closed-form underdamped solution over s, exact for any step length. At
                        // the hem the decay rate is 0.6 * 7 = 4.2 and the damped frequency 7 * 0.8
                        // = 5.6.
                        float e = (float)Math.Exp(-alpha * s);
                        float co = (float)Math.Cos(omegaD * s);
                        float si = (float)Math.Sin(omegaD * s) / omegaD;
                        var p0 = nodes[node] - targets[node];
                        var v0 = velocities[node];
                        // Both updates use p0 and v0 captured before either is overwritten.
                        nodes[node] = targets[node] +
                            e * (p0 * co + (v0 + p0 * alpha) * si);
                        velocities[node] = e * (v0 * co -
                            (v0 * alpha + p0 * omega * omega) * si);
                    }
            }
            // Runs after integration so the published nodes respect the length bounds.
            ConstrainLinks();

            int half = rest.Length / 2;
            for (int i = 0; i < half; ++i)
            {
                var outer = Deform(i);
                var inner = Deform(i + half);
                var midpoint = (outer + inner) * .5f;
                // Both faces move by the same correction, so the gap
                // between them stays as authored.
                unconstrained[i] = outer;
                unconstrained[i + half] = inner;
                // Pinned columns get no correction; the others move the midpoint out along Outward
                // with a 0.022 gap, and the shift is capped by ContactLimit.
                var corrected = Limit(
                    (Pinned(i) ? midpoint :
                    Project(midpoint, Outward(rest[i], flow, run), .022f)) -
                    midpoint, ContactLimit(i));
                Vertices[i] = outer + corrected;
                Vertices[i + half] = inner + corrected;
            }
            // First resolve covers every column, collar included.
            ResolveSurface(flow, run, half);
            SmoothContacts(half);
            // Blends the new correction into the stored one with a 0.085 s time constant, about
            // 69% at s = 0.1, so contacts ease in; pinned columns keep zero offset.
            float amount = reset ? 1 :
                1 - (float)Math.Exp(-s / .085f);
            for (int i = 0; i < half; ++i)
            {
                var offset = Vertices[i] - unconstrained[i];
                contactOffsets[i] = Pinned(i) ? Vector3.Zero :
                    reset ? offset : Vector3.Lerp(
                        contactOffsets[i], offset, amount);
                Vertices[i] = unconstrained[i] + contactOffsets[i];
                Vertices[i + half] = unconstrained[i + half] +
                    contactOffsets[i];
            }
            // Later passes skip faces and columns with rest height above 1.4, so the collar keeps
            // its blended offsets while lower parts re-resolve after each smoothing.
            ResolveSurface(flow, run, half, true, 3);
            SmoothContacts(half);
            ResolveSurface(flow, run, half, true, 3);
            SpreadContacts(half);
            ResolveSurface(flow, run, half, true, 2);
            // Retain only the corrected separations.
            for (int i = 0; i < half; ++i)
            {
                contactOffsets[i] = Vertices[i] - unconstrained[i];
            }
            return true;
        }

        // A rolled panel unfurls a little later than its tie. The amount
        // is a smooth function of run.
        private void Unfurl(float run)
        {
            // Smoothstep of t over 0.04 to 0.66, times run: at run 1, t = 0.35 gives 0.5, and t up
            // to 0.04 stays at rest.
            float Run(float t)
            {
                float u = Clamp((t - .04f) / .62f, 0, 1);
                return run * u * u * (3 - 2 * u);
            }
            // Blends towards a fixed running pose: s across the width maps x from +(0.38 + 0.5t)
            // to its negative, and t down the length lowers y from 1.635 to 0.29 and moves z from
            // -0.25 to -0.65.
            Vector3 Shape(Vector3 p, float s, float t)
            {
                var pose = new Vector3(
                    (1 - 2 * s) * (.38f + .5f * t),
                    1.635f - 1.345f * t,
                    -.25f - .4f * t);
                return Vector3.Lerp(p, pose, Run(t));
            }
            // Nodes use s = chain / 8 and t = level / 6.
            for (int chain = 0; chain < Chains; ++chain)
                for (int level = 0; level < Links; ++level)
                {
                    int i = chain * Links + level;
                    shapedNodes[i] = Shape(
                        restNodes[i], chain / (float)(Chains - 1),
                        level / (float)(Links - 1));
                }
            int half = rest.Length / 2;
            // Vertices use s = level / 64 across the row and t = row / 18 down the cloak; only
            // outer vertices are shaped directly.
            for (int row = 0; row < JointCount; ++row)
                for (int level = 0; level < LevelCount; ++level)
                {
                    int v = row * LevelCount + level;
                    float t = row / (float)(JointCount - 1);
                    float roll = Run(t);
                    shapedRest[v] = Shape(
                        rest[v], level / (float)(LevelCount - 1), t);
                    // Inner vertex is rebuilt from the shaped outer one along the rest thickness
                    // direction, blended towards -Z by the same roll, so the rest thickness is
                    // kept exactly.
                    Vector3 axis = Vector3.Normalize(Vector3.Lerp(
                        Vector3.Normalize(rest[v] - rest[v + half]),
                        -Vector3.UnitZ, roll));
                    shapedRest[v + half] = shapedRest[v] - axis *
                        Vector3.Distance(rest[v], rest[v + half]);
                }
        }

        // Keeps every link between 55% and 110% of its rest length.
        private void ConstrainLinks()
        {
            // Eight passes, alternating root-to-hem and hem-to-root, each correcting links in
            // place.
            for (int pass = 0; pass < 8; ++pass)
                for (int chain = 0; chain < Chains; ++chain)
                    for (int step = 1; step < Links; ++step)
                    {
                        // Alternate traversal direction each pass.
                        int level = pass % 2 == 0 ? step : Links - step;
                        int a = chain * Links + level, b = a - 1;
                        var delta = nodes[a] - nodes[b];
                        float len = delta.Length();
                        float rest = Vector3.Distance(
                            restNodes[a], restNodes[b]);
                        // Example: rest 0.1 and length 0.12 give allowed 0.11, so the link shrinks
                        // by 0.01.
                        float allowed = Clamp(len, rest * .55f, rest * 1.1f);
                        if (len < .0001f || Math.Abs(len - allowed) < .0001f)
                            continue;
                        var correction = delta * ((len - allowed) / len);
                        // A link to the root moves only the child, keeping roots on their targets;
                        // elsewhere the parent takes 40% and the child 60%.
                        float rootMass = level == 1 ? 0 : .4f;
                        nodes[b] += correction * rootMass;
                        nodes[a] -= correction * (1 - rootMass);
                        // Each applied correction damps both velocities by 10%, compounding across
                        // passes.
                        velocities[b] *= .9f;
                        velocities[a] *= .9f;
                    }
        }

        // Limits how much a contact offset may exceed its neighbours',
        // so isolated corrections spread across the surface.
        private void SpreadContacts(int half)
        {
            // Starts from the offsets currently applied to Vertices.
            for (int i = 0; i < half; ++i)
                spatialOffsets[i] = Vertices[i] - unconstrained[i];
            for (int pass = 0; pass < 5; ++pass)
            {
                // Each pass reads the previous pass's offsets, so a correction spreads about one
                // grid step per pass, five at most; row 0 is copied through unchanged.
                Array.Copy(spatialOffsets, smoothOffsets, half);
                for (int row = 1; row < JointCount; ++row)
                    for (int level = 0; level < LevelCount; ++level)
                    {
                        int i = row * LevelCount + level;
                        var offset = spatialOffsets[i];
                        float length = offset.Length();
                        // Raises this offset to at least the neighbour's length minus max(0.012,
                        // 0.55 times their unconstrained distance): neighbour 0.1 at distance 0.02
                        // gives 0.088, so an own 0.03 becomes 0.088. Keeps its own direction
                        // unless shorter than 0.005, then takes the neighbour's; skips neighbours
                        // pointing against it.
                        void Soften(int n)
                        {
                            var other = spatialOffsets[n];
                            float allowed = other.Length();
                            float restDistance = Vector3.Distance(
                                unconstrained[i], unconstrained[n]);
                            float differenceLimit = allowed - Math.Max(
                                .012f, restDistance * .55f);
                            if (differenceLimit <= length) return;
                            var direction = length > .005f ?
                                offset / length : other / allowed;
                            if (Vector3.Dot(direction, other) < 0) return;
                            offset = direction * differenceLimit;
                            length = differenceLimit;
                        }
                        // Row 0 is never visited, so the row above always exists.
                        Soften(i - LevelCount);
                        if (row + 1 < JointCount) Soften(i + LevelCount);
                        if (level > 0) Soften(i - 1);
                        if (level + 1 < LevelCount) Soften(i + 1);
                        smoothOffsets[i] = offset;
                    }
                Array.Copy(smoothOffsets, spatialOffsets, half);
            }
            for (int i = 0; i < half; ++i)
            {
                Vertices[i] = unconstrained[i] + spatialOffsets[i];
                Vertices[i + half] = unconstrained[i + half] +
                    spatialOffsets[i];
            }
        }

        /// <summary>
        /// Eight Jacobi iterations moving each offset 70% towards a weighted average, self weight 2
        /// and each grid neighbour 1 (total 6 inside the grid); row 0 is forced to zero, anchoring
        /// the top. Results are written back onto both faces.
        /// </summary>
        private void SmoothContacts(int half)
        {
            for (int i = 0; i < half; ++i)
                spatialOffsets[i] = Vertices[i] - unconstrained[i];
            for (int iteration = 0; iteration < 8; ++iteration)
            {
                for (int row = 0; row < JointCount; ++row)
                    for (int level = 0; level < LevelCount; ++level)
                    {
                        int i = row * LevelCount + level;
                        if (row == 0)
                        {
                            smoothOffsets[i] = Vector3.Zero;
                            continue;
                        }
                        var sum = spatialOffsets[i] * 2;
                        float weight = 2;
                        if (level > 0) { sum += spatialOffsets[i - 1]; ++weight; }
                        if (level + 1 < LevelCount)
                        {
                            sum += spatialOffsets[i + 1]; ++weight;
                        }
                        sum += spatialOffsets[i - LevelCount];
                        ++weight;
                        if (row + 1 < JointCount)
                        {
                            sum += spatialOffsets[i + LevelCount]; ++weight;
                        }
                        smoothOffsets[i] = Vector3.Lerp(
                            spatialOffsets[i], sum / weight, .7f);
                    }
                Array.Copy(smoothOffsets, spatialOffsets, half);
            }
            for (int i = 0; i < half; ++i)
            {
                Vertices[i] = unconstrained[i] + spatialOffsets[i];
                Vertices[i + half] = unconstrained[i + half] +
                    spatialOffsets[i];
            }
        }

        // Pushes vertices, face centres and edge midpoints out of the
        // colliders. With freeOnly the upper collar is left untouched.
        private void ResolveSurface(
            Vector3 flow, float run, int half,
            bool freeOnly = false, int passes = 4)
        {
            // vertex % half maps an inner-face index to its column; pinned corners are not moved.
            void Move(int vertex, Vector3 delta)
            {
                if (Pinned(vertex)) return;
                MovePair(vertex % half, delta, half);
            }
            // Collar test by rest height, applied only with freeOnly.
            bool Upper(int vertex) => rest[vertex].Y > 1.4f;
            // Box overlap between a triangle's bounds and any collider's bounds grown by margin.
            bool Near(Vector3 min, Vector3 max, float margin)
            {
                foreach (var collider in Colliders)
                {
                    var low = collider.BoundsMin - new Vector3(margin);
                    var high = collider.BoundsMax + new Vector3(margin);
                    if (min.X <= high.X && max.X >= low.X &&
                        min.Y <= high.Y && max.Y >= low.Y &&
                        min.Z <= high.Z && max.Z >= low.Z)
                        return true;
                }
                return false;
            }

            // Broad phase once per call with margin 0.04; faces are rechecked with the tighter
            // 0.018 margin as they move during passes.
            int count = 0;
            for (int face = 0; face < triangles.Length; face += 3)
            {
                if (freeOnly && (Upper(triangles[face]) ||
                    Upper(triangles[face + 1]) || Upper(triangles[face + 2])))
                    continue;
                var pa = Vertices[triangles[face]];
                var pb = Vertices[triangles[face + 1]];
                var pc = Vertices[triangles[face + 2]];
                if (Near(Vector3.Min(pa, Vector3.Min(pb, pc)),
                    Vector3.Max(pa, Vector3.Max(pb, pc)), .04f))
                    activeFaces[count++] = face;
            }

            // Each pass handles column midpoints with gap 0.016, then faces; it stops early after
            // a pass that moves nothing.
            for (int pass = 0; pass < passes; ++pass)
            {
                bool touched = false;
                for (int i = 0; i < half; ++i)
                {
                    if (Pinned(i) || freeOnly && Upper(i))
                        continue;
                    var mid = (Vertices[i] + Vertices[i + half]) * .5f;
                    var change = Project(
                        mid, Outward(rest[i], flow, run), .016f) - mid;
                    if (change.LengthSquared() < 1e-10f)
                        continue;
                    MovePair(i, change, half);
                    touched = true;
                }
                for (int f = 0; f < count; ++f)
                {
                    // Face order reverses on odd passes, so neither end of the list always
                    // corrects last.
                    int face = activeFaces[
                        pass % 2 == 0 ? f : count - 1 - f];
                    int a = triangles[face], b = triangles[face + 1],
                        c = triangles[face + 2];
                    Vector3 direction;
                    // Moves a sample out with gap 0.012, caps the push at 0.08 and applies it once
                    // per distinct column of the triangle; a fully pinned face is skipped.
                    void Correct(Vector3 sample)
                    {
                        var correction =
                            Project(sample, direction, .012f) - sample;
                        if (correction.LengthSquared() < 1e-10f) return;
                        if (Pinned(a) && Pinned(b) && Pinned(c)) return;
                        correction = Limit(correction, .08f);
                        Move(a, correction);
                        if (b % half != a % half)
                            Move(b, correction);
                        if (c % half != a % half && c % half != b % half)
                            Move(c, correction);
                        touched = true;
                    }
                    Vector3 pa = Vertices[a], pb = Vertices[b],
                        pc = Vertices[c];
                    if (!Near(Vector3.Min(pa, Vector3.Min(pb, pc)),
                        Vector3.Max(pa, Vector3.Max(pb, pc)), .018f))
                        continue;
                    direction = Outward(
                        (rest[a] + rest[b] + rest[c]) / 3, flow, run);
                    Correct((pa + pb + pc) / 3);
                    // Edge midpoints read Vertices afresh, so they include the centroid
                    // correction.
                    Correct((Vertices[a] + Vertices[b]) * .5f);
                    Correct((Vertices[b] + Vertices[c]) * .5f);
                    Correct((Vertices[c] + Vertices[a]) * .5f);
                }
                if (!touched)
                    break;
            }
        }

        /// <summary>
        /// Adds change to the column's existing offset and caps the total at ContactLimit, so
        /// repeated pushes cannot build past it; both faces get the same offset.
        /// </summary>
        private void MovePair(int i, Vector3 change, int half)
        {
            var offset = Limit(
                Vertices[i] + change - unconstrained[i], ContactLimit(i));
            Vertices[i] = unconstrained[i] + offset;
            Vertices[i + half] = unconstrained[i + half] + offset;
        }

        /// <summary>
        /// Shortens value to length maximum when longer; the negated comparison also returns a
        /// vector with NaN length unchanged.
        /// </summary>
        private static Vector3 Limit(Vector3 value, float maximum)
        {
            float length = value.Length();
            if (!(length > maximum))
                return value;
            return value * (maximum / length);
        }

        // Lower vertices may be displaced further than the collar.
        private float ContactLimit(int vertex)
        {
            // 0.4 for rest height 1 and above, rising to 0.55 at 0.5 and below; height 0.75 gives
            // 0.475.
            return .4f + .15f * Clamp((1 - rest[vertex].Y) / .5f, 0, 1);
        }

        /// <summary>
        /// With a boundary set, row-0 vertices copy the sample for their face. Otherwise each of
        /// four bones adds its node position plus the vertex's shaped offset from that node rotated
        /// by the node frame, times the weight.
        /// </summary>
        private Vector3 Deform(int vertex)
        {
            if (attachmentBoundary != null)
            {
                int half = rest.Length / 2;
                int column = vertex % half;
                if (column < LevelCount)
                    return attachmentBoundary[
                        column + (vertex >= half ? LevelCount : 0)];
            }
            var result = Vector3.Zero;
            int first = vertex * 4;
            for (int k = 0; k < 4; ++k)
            {
                int bone = indices[first + k];
                result += (nodes[bone] + Vector3.Transform(
                    shapedRest[vertex] - shapedNodes[bone], frames[bone])) *
                    weights[first + k];
            }
            return result;
        }

        // A vertex is pinned when it is weighted only to chain roots.
        private bool Pinned(int vertex)
        {
            // Weights up to 1e-5 are ignored; a node is a root when its index is a multiple of
            // Links.
            int first = vertex * 4;
            for (int k = 0; k < 4; ++k)
                if (weights[first + k] > 1e-05f &&
                    indices[first + k] % Links != 0)
                    return false;
            return true;
        }

        /// <summary>
        /// Horizontal direction from the vertical axis to the rest point in hangingFrame, tilted
        /// along the flow by 0.35 times run, then normalised.
        /// </summary>
        private Vector3 Outward(Vector3 restPoint, Vector3 flow, float run)
        {
            return Vector3.Normalize(Vector3.Transform(
                Vector3.Normalize(new Vector3(
                    restPoint.X, 0, restPoint.Z + .025f)),
                hangingFrame) + flow * run * .35f);
        }

        /// <summary>
        /// Up to four sweeps over all colliders, pushing p out of any it may touch whose clearance
        /// is below gap or NaN; stops after a sweep with no move and otherwise returns the position
        /// after the fourth.
        /// </summary>
        private Vector3 Project(Vector3 p, Vector3 preferred, float gap)
        {
            for (int iteration = 0; iteration < 4; ++iteration)
            {
                bool moved = false;
                for (int i = 0; i < Colliders.Length; ++i)
                {
                    var collider = Colliders[i];
                    if (collider.MayTouch(p, gap) &&
                        !(collider.Clearance(p) >= gap))
                    {
                        p = collider.PushOut(p, preferred, gap);
                        moved = true;
                    }
                }
                if (!moved)
                    break;
            }
            return p;
        }

        /// <summary>
        /// Refills all 14 slots each call: twelve joint-to-joint capsules with width and depth,
        /// then hands at joints 7 and 10.
        /// </summary>
        private void BuildColliders(Vector3[] p)
        {
            int n = 0;
            void Add(int a, int b, float width, float depth)
            {
                Colliders[n++] = new ClothCapsule(
                    p[a], p[b], width, depth);
            }
            Add(0, 2, .39f, .25f);    // upper torso
            Add(2, 3, .48f, .26f);    // lower body / hips
            Add(5, 6, .17f, .17f);    // arms and hands
            Add(6, 7, .13f, .13f);
            Add(8, 9, .17f, .17f);
            Add(9, 10, .13f, .13f);
            Add(11, 12, .24f, .24f);  // legs and feet
            Add(12, 13, .19f, .19f);
            Add(15, 16, .24f, .24f);
            Add(16, 17, .19f, .19f);
            Add(13, 14, .16f, .16f);
            Add(17, 18, .16f, .16f);
            Colliders[n++] = ClothCapsule.Hand(p[7]);
            Colliders[n++] = ClothCapsule.Hand(p[10]);
        }

        private static float Clamp(float f, float min, float max)
        {
            return Math.Max(min, Math.Min(max, f));
        }

        /// <summary>
        /// False for NaN and both infinities.
        /// </summary>
        private static bool Finite(float f)
        {
            return !float.IsNaN(f) && !float.IsInfinity(f);
        }
        private static bool Finite(Vector3 v)
        {
            return Finite(v.X) && Finite(v.Y) && Finite(v.Z);
        }
    }
}
