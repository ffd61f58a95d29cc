/*
 * Pulls one hostile body toward an anchor point on the server and holds it there, and draws a
 * line-based hand and gather ring on the caster's model. ReaperGatherForce takes a target through
 * Claim. Each physics step, FixedUpdate sets the victim's velocity toward the goal for up to two
 * seconds, switches to a five-second hold once the victim arrives or stalls close enough, and ends
 * through Release, which caps the leftover speed. Eligible is shared with ReaperTetherView, so
 * gather branches are drawn only to bodies the force would also accept. ReaperTetherView builds
 * renderers in Begin and SetGather, animates them in LateUpdate and destroys them in End.
 */
using System.Linq;
using RoR2;
using RoR2.Stats;
using UnityEngine;
using UnityEngine.Networking;

namespace Sysavan.Gartatia.Integration;

/// <summary>
/// Order 200 makes Unity run this component after default-order (0) scripts, so the velocity
/// written in FixedUpdate is applied after theirs in the same step.
/// </summary>
[DefaultExecutionOrder(200)]
public sealed class ReaperGatherForce : MonoBehaviour
{
    internal const float HoldDuration = 5f;
    internal const float MaximumPullDuration = 2f;
    /// <summary>
    /// pullUntil, holdUntil and holdStarted are Time.fixedTime seconds. initialDistance is
    /// goal-to-core distance when a cast starts and is later used to judge whether the pull made
    /// progress.
    /// </summary>
    CharacterBody caster, victim; Rigidbody rigid; Vector3 goal; float pullUntil, holdUntil, holdStarted, initialDistance;
    /// <summary>
    /// ownerCast is the id of the latest accepted cast. Claims with smaller ids are refused, so an
    /// older cast cannot take the target back.
    /// </summary>
    long ownerCast; bool active, holding;
    /// <summary>
    /// True only during the hold phase of an active claim made by this owner, not during the pull.
    /// </summary>
    internal bool IsHolding(CharacterBody owner) => active && holding && caster == owner;

    internal static bool Eligible(CharacterBody source, CharacterBody body)
    {
        // Rejects missing or dead bodies, the caster itself, players, bosses, champions, anything
        // with radius 3 or more and anything immune to physics forces.
        if (!source || !body || source == body || !body.healthComponent || !body.healthComponent.alive ||
            !source.teamComponent || !body.teamComponent || body.isPlayerControlled || body.isBoss || body.isChampion ||
            body.radius >= 3f || body.HasBuff(RoR2Content.Buffs.ImmuneToPhysicsForces))
            return false;
        // Only bodies on a team that is an enemy of the source's team qualify.
        if (!TeamMask.GetEnemyTeams(source.teamComponent.teamIndex).HasTeam(body.teamComponent.teamIndex)) return false;
        HurtBox hurtbox = body.mainHurtBox;
        Collider footprint = hurtbox ? hurtbox.GetComponent<Collider>() : null;
        // A body with no collider on its main hurt box skips this size test. Otherwise a box 8
        // tall, or 7 wide on either horizontal axis, is too large.
        if (footprint && (footprint.bounds.size.y >= 8f || footprint.bounds.size.x >= 7f || footprint.bounds.size.z >= 7f)) return false;
        Rigidbody bodyRigidbody = body.GetComponent<Rigidbody>();
        // The body must have something FixedUpdate can move: a character motor, or a rigidbody
        // that is not kinematic.
        return body.characterMotor || (bodyRigidbody && !bodyRigidbody.isKinematic);
    }

    internal bool Claim(CharacterBody source, CharacterBody body, Vector3 point, Vector3 normal, long id)
    {
        // The surface normal must be finite and at most unit length. The 1.01 limit on its squared
        // length allows for rounding error.
        if (!NetworkServer.active || !Eligible(source, body) || !ReaperAnchor.Finite(point) || !ReaperAnchor.Finite(normal) || normal.sqrMagnitude > 1.01f) return false;
        // Any id older than ownerCast is refused. The same id is also refused after a release, so
        // a finished cast cannot grab again.
        if (id < ownerCast || (!active && id == ownerCast)) return false;
        // A new id, or any claim while inactive, restarts the timers. Re-claiming with the active
        // id only refreshes the target and goal, keeping the running pull or hold deadline.
        bool started = !active || id != ownerCast;
        if (started)
        {
            holding = false;
            holdUntil = 0f;
            pullUntil = Time.fixedTime + MaximumPullDuration;
        }
        caster = source; victim = body; ownerCast = id; active = true;
        rigid = body.GetComponent<Rigidbody>();
        // The goal is raised off the surface so the body sits on it. For example, radius 1 and a
        // core 1.2 above the foot along an up normal give max(1, 1.2) + 0.15 = 1.35.
        float contact = Mathf.Max(body.radius, Vector3.Dot(body.corePosition - body.footPosition, normal)) + 0.15f;
        // During a hold the goal stays frozen where BeginHold put it.
        if (!holding)
            goal = point + normal * contact;
        if (started) initialDistance = Vector3.Distance(goal, body.corePosition);
        return true;
    }

    void FixedUpdate()
    {
        if (!NetworkServer.active || !active) return;
        // The claim ends as soon as the caster dies or the victim stops passing Eligible, for
        // example by dying or gaining physics immunity.
        if (!caster || !caster.healthComponent || !caster.healthComponent.alive || !victim || !Eligible(caster, victim))
        {
            Release(ownerCast);
            return;
        }
        Vector3 delta = goal - victim.corePosition;
        float distance = delta.magnitude;
        if (holding && Time.fixedTime >= holdUntil)
        {
            Release(ownerCast);
            return;
        }
        // When the two-second pull runs out, the victim is held in place if it got at least 0.5
        // closer or is within 0.65 of the goal. Otherwise it is let go. For example, starting 6
        // away and now 5.7 away gains only 0.3, so the victim is released.
        if (!holding && Time.fixedTime >= pullUntil)
        {
            if (initialDistance - distance >= 0.5f || distance <= 0.65f)
                BeginHold(victim.corePosition, "pull ended after convergence");
            else
            {
                Release(ownerCast);
                return;
            }
            // BeginHold moved the goal onto the victim's core, so delta and distance are
            // recomputed, which here makes them zero.
            delta = goal - victim.corePosition;
            distance = delta.magnitude;
        }
        if (!holding && distance <= 0.65f) BeginHold(goal, "arrival");
        const float MaximumPullSpeed = 22f;
        // Speed is chosen so one step ends about 0.5 short of the goal, capped at 22. With dt
        // 0.02: at distance 1.0, 0.5/0.02 = 25 is capped to 22; at 0.6 it gives 5; at 0.5 or less
        // there is no pull.
        Vector3 pull = distance > 0.5f ? delta.normalized * Mathf.Min(MaximumPullSpeed, (distance - 0.5f) / Mathf.Max(0.001f, Time.fixedDeltaTime)) : Vector3.zero;
        // Sweeps a sphere, radius clamped to 0.2–0.65, along this step's travel plus 0.05 against
        // world geometry only, ignoring triggers.
        if (pull.sqrMagnitude > 0.01f && Physics.SphereCast(victim.corePosition, Mathf.Clamp(victim.radius, 0.2f, 0.65f),
                pull.normalized, out RaycastHit hit, pull.magnitude * Time.fixedDeltaTime + 0.05f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
        {
            pull = Vector3.zero;
            // If the victim is blocked but already within its radius plus 0.65 (clamped to
            // 0.65–1.5), it is held where it stopped instead of pulling on.
            if (!holding && (distance <= Mathf.Clamp(victim.radius + 0.65f, 0.65f, 1.5f))) BeginHold(victim.corePosition, "collision near anchor");
        }
        if (victim.characterMotor)
        {
            // While holding, the motor's movement input is cleared so the body's own steering
            // cannot walk it off the anchor.
            if (holding) victim.characterMotor.moveDirection = Vector3.zero;
            // An upward pull above 0.1 forces the motor off the ground, so the upward velocity set
            // next is not cancelled by ground snapping.
            if (pull.y > 0.1f) victim.characterMotor.Motor.ForceUnground();
            // Velocity is overwritten every step rather than added to, so the body's own motion
            // does not build up against the pull.
            victim.characterMotor.velocity = pull;
        }
        else if (rigid && !rigid.isKinematic) rigid.velocity = pull;
    }

    void BeginHold(Vector3 point, string reason)
    {
        // The hold pins the goal to the given point and lasts HoldDuration (5 s) from now. The
        // reason text only appears in the optional trace log.
        goal = point;
        holding = true;
        holdStarted = Time.fixedTime;
        holdUntil = holdStarted + HoldDuration;
        if (GartatiaPlugin.TraceMovementAndGrabs)
            GartatiaPlugin.Log($"Gartatia Reaper hold: cast={ownerCast} target={victim.name} start={holdStarted:F2} end={holdUntil:F2} ({reason})");
    }

    internal void Release(long id)
    {
        // Ignored unless the id matches the active cast, so a stale cast cannot end a newer claim.
        if (!active || ownerCast != id) return;
        if (holding && GartatiaPlugin.TraceMovementAndGrabs)
            GartatiaPlugin.Log($"Gartatia Reaper release: cast={ownerCast} target={(victim ? victim.name : "lost")} held={(Time.fixedTime - holdStarted):F2}s");
        active = false;
        holding = false;
        // Leftover speed is capped at 10 so the victim does not keep the full pull speed of up to
        // 22 after release.
        if (victim && victim.characterMotor) victim.characterMotor.velocity = Vector3.ClampMagnitude(victim.characterMotor.velocity, 10f);
        else if (rigid && !rigid.isKinematic) rigid.velocity = Vector3.ClampMagnitude(rigid.velocity, 10f);
    }

    /// <summary>
    /// Disabling the component ends whatever claim is active.
    /// </summary>
    void OnDisable() => Release(ownerCast);
}

/// <summary>
/// Shadow strands from a palm transform to a moving or fixed point, or a ring with branches to
/// eligible bodies once SetGather is called. Everything is visual and rebuilt by Begin.
/// </summary>
public sealed class ReaperTetherView : MonoBehaviour
{
    Transform palm, follow;
    CharacterModel model;
    Vector3 point;
    GameObject effect;
    /// <summary>
    /// Index 0 is the rim-material edge, 1 the dark arm, and 2–6 the five fingers.
    /// </summary>
    LineRenderer[] lines = System.Array.Empty<LineRenderer>();
    Material dark, rim;
    float extension, gatherRadius;
    Vector3 gatherNormal = Vector3.up;
    LineRenderer ring;
    LineRenderer[] branches = System.Array.Empty<LineRenderer>();
    /// <summary>
    /// visualTargets is refilled every frame. appeared keeps the first time each body was seen, so
    /// its branch grows only once, and is cleared only by End.
    /// </summary>
    readonly System.Collections.Generic.List<CharacterBody> visualTargets = new();
    readonly System.Collections.Generic.Dictionary<CharacterBody, float> appeared = new();

    internal void Begin(Vector3 destination, Transform following)
    {
        // Begin always tears down the previous effect first, so calling it again does not leave
        // old objects or materials behind.
        End();
        point = destination; follow = following;
        try
        {
            model = GetComponent<CharacterModel>();
            palm = GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "2ssy00t0 l hand");
            SkinnedMeshRenderer body = GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.sharedMaterial && r.sharedMaterial.name.StartsWith("GartatiaBlackStarCloth", System.StringComparison.Ordinal));
            // If the palm transform or the cloth renderer is not found, no effect is built and
            // LateUpdate draws nothing.
            if (!palm || !body) return;
            // These are new material copies owned by this component and destroyed in End.
            dark = GartatiaMaterials.OpaqueCopy(body.sharedMaterial, "GartatiaReaperShadow", new Color(0.012f, 0.005f, 0.019f));
            rim = GartatiaMaterials.OpaqueCopy(body.sharedMaterial, "GartatiaReaperEdge", new Color(0.19f, 0.08f, 0.27f));
            foreach (Material material in new[] { dark, rim })
            {
                if (material.HasProperty("_SpecularStrength")) material.SetFloat("_SpecularStrength", 0f);
                if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            }
            // The rim gets a faint purple emission through whichever emission properties its
            // shader exposes. The dark material has emission forced to black.
            if (rim.HasProperty("_EmTex")) rim.SetTexture("_EmTex", Texture2D.whiteTexture);
            if (rim.HasProperty("_EmColor")) rim.SetColor("_EmColor", new Color(0.17f, 0.065f, 0.24f));
            if (rim.HasProperty("_EmPower")) rim.SetFloat("_EmPower", 0.30f);
            if (rim.HasProperty("_EmissionMap") && rim.HasProperty("_EmissionColor"))
            {
                rim.SetTexture("_EmissionMap", Texture2D.whiteTexture);
                rim.SetColor("_EmissionColor", new Color(0.051f, 0.0195f, 0.072f));
                rim.EnableKeyword("_EMISSION");
            }
            effect = new GameObject("GartatiaHandOfTheReaper");
            effect.transform.SetParent(transform, false);
            lines = new LineRenderer[7];
            for (int i = 0; i < lines.Length; i++)
            {
                GameObject strand = new(i == 0 ? "ShadowEdge" : i == 1 ? "ShadowArm" : "ShadowFinger" + (i - 2));
                strand.transform.SetParent(effect.transform, false);
                LineRenderer line = strand.AddComponent<LineRenderer>();
                lines[i] = line;
                line.sharedMaterial = i == 0 ? rim : dark;
                line.useWorldSpace = true;
                line.generateLightingData = true;
                // The edge and arm use 16 points along the reach. Each finger uses 5.
                line.positionCount = i < 2 ? 16 : 5;
                line.startWidth = line.endWidth = i == 0 ? 0.160f : i == 1 ? 0.105f : 0.065f;
                line.numCapVertices = 3; line.numCornerVertices = 2;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
            }
            // Extension starts at 0, so the hand sits at the palm until SetExtension moves the tip
            // out.
            extension = 0f;
        }
        catch (System.Exception error) { End(); GartatiaPlugin.Warning("Hand of the Reaper visual unavailable; gameplay remains active: " + error.Message); }
    }

    /// <summary>
    /// 0 puts the tip at the palm and 1 puts it at the target. Values outside that range are
    /// clamped.
    /// </summary>
    internal void SetExtension(float value) => extension = Mathf.Clamp01(value);

    internal void SetGather(float radius, Vector3 normal)
    {
        // Does nothing unless Begin built the effect and both materials.
        if (!effect || !rim || !dark) return;
        gatherRadius = radius;
        gatherNormal = normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up;
        GameObject ringObject = new("ShadowGatherPoint");
        ringObject.transform.SetParent(effect.transform, false);
        ring = ringObject.AddComponent<LineRenderer>();
        // 41 points: the last one repeats the first angle to close the loop.
        ring.sharedMaterial = rim; ring.useWorldSpace = true; ring.positionCount = 41;
        ring.generateLightingData = true; ring.startWidth = ring.endWidth = 0.035f;
        ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // 32 renderers form 16 pairs, one rim and one dark in each, drawn over the same points.
        // They start disabled until DrawGather assigns targets.
        branches = new LineRenderer[32];
        for (int i = 0; i < branches.Length; i++)
        {
            GameObject branchObject = new("GatherHand" + i);
            branchObject.transform.SetParent(effect.transform, false);
            LineRenderer branch = branchObject.AddComponent<LineRenderer>();
            branches[i] = branch;
            branch.sharedMaterial = i % 2 == 0 ? rim : dark;
            branch.useWorldSpace = true; branch.generateLightingData = true;
            branch.positionCount = 14;
            branch.startWidth = branch.endWidth = i % 2 == 0 ? 0.18f : 0.12f;
            branch.numCapVertices = 3; branch.numCornerVertices = 2; branch.enabled = false;
            branch.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; branch.receiveShadows = false;
        }
    }

    void LateUpdate()
    {
        if (!effect || !palm) return;
        bool visible = model && model.visibility == VisibilityLevel.Visible;
        // The hand strands show only when the model is visible and no gather ring is set. Gather
        // mode replaces the hand.
        foreach (LineRenderer strand in lines) strand.enabled = visible && gatherRadius == 0f;
        if (ring) ring.enabled = visible;
        if (gatherRadius > 0f)
        {
            DrawGather(visible);
            return;
        }
        if (!visible)
            return;
        Vector3 source = palm.position;
        // With no follow transform, the tip moves toward the fixed point passed to Begin.
        Vector3 tip = Vector3.Lerp(source, follow ? follow.position : point, extension);
        Vector3 direction = tip - source;
        Vector3 side = Vector3.Cross(direction.normalized, Vector3.up);
        // When the reach is nearly vertical, the cross product with up vanishes, so a fixed right
        // vector is used instead.
        if (side.sqrMagnitude < 0.01f) side = Vector3.right; else side.Normalize();
        Vector3 vertical = Vector3.Cross(side, direction.normalized);
        for (int i = 0; i < 16; i++)
        {
            float t = i / 15f;
            // The wave travels with time, and sin(t·π) pins both ends to zero. The edge and arm
            // share points, so the wider rim line shows as an outline around the arm.
            Vector3 p = Vector3.Lerp(source, tip, t) + side * (Mathf.Sin(t * 15f - Time.time * 9f) * Mathf.Sin(t * Mathf.PI) * 0.055f);
            lines[0].SetPosition(i, p);
            lines[1].SetPosition(i, p);
        }
        for (int finger = 0; finger < 5; finger++)
            for (int i = 0; i < 5; i++)
            {
                float t = i / 4f;
                // Finger spread runs from −0.23 to 0.23 across the five fingers.
                float spread = (finger - 2) * 0.115f;
                // Each finger arches up to 0.24 off the reach line and ends 0.32 past the tip
                // along the reach.
                Vector3 p = tip + side * (spread * Mathf.Sin(t * Mathf.PI * .75f)) + vertical * (Mathf.Sin(t * Mathf.PI) * .24f) + direction.normalized * (t * .32f);
                lines[2 + finger].SetPosition(i, p);
            }
    }


    void DrawGather(bool visible)
    {
        // When the model is hidden, every branch is switched off and the ring stays disabled by
        // LateUpdate.
        if (!visible) { foreach (LineRenderer branch in branches) branch.enabled = false; return; }
        Vector3 side = Vector3.Cross(gatherNormal, Vector3.up);
        if (side.sqrMagnitude < 0.01f) side = Vector3.right; else side.Normalize();
        Vector3 vertical = Vector3.Cross(gatherNormal, side);
        for (int i = 0; i <= 40; i++)
        {
            float angle = i / 40f * Mathf.PI * 2f;
            // The ring lies in the plane perpendicular to gatherNormal, raised 0.05 above the
            // point.
            ring.SetPosition(i, point + gatherNormal * 0.05f + (side * Mathf.Cos(angle) + vertical * Mathf.Sin(angle)) * gatherRadius);
        }
        visualTargets.Clear();
        CharacterBody source = model ? model.body : null;
        foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
        {
            // At most one target per branch pair, which is 16.
            if (visualTargets.Count >= branches.Length / 2) break;
            // A target must pass Eligible against the model's body, lie within the radius, and
            // have clear world line of sight from a spot 0.15 off the surface.
            if (!source || !ReaperGatherForce.Eligible(source, body) || (body.corePosition - point).sqrMagnitude > gatherRadius * gatherRadius ||
                Physics.Linecast(point + gatherNormal * 0.15f, body.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
            visualTargets.Add(body);
            if (!appeared.ContainsKey(body)) appeared.Add(body, Time.time);
        }
        for (int pair = 0; pair < branches.Length / 2; pair++)
        {
            bool show = pair < visualTargets.Count;
            branches[pair * 2].enabled = branches[pair * 2 + 1].enabled = show;
            if (!show) continue;
            CharacterBody target = visualTargets[pair];
            // Each branch grows from the point to its target over 0.12 s from the target's first
            // appearance.
            float progress = Mathf.Clamp01((Time.time - appeared[target]) / 0.12f);
            Vector3 end = Vector3.Lerp(point, target.corePosition, progress);
            Vector3 branchSide = Vector3.Cross((end - point).normalized, Vector3.up);
            if (branchSide.sqrMagnitude < 0.01f) branchSide = Vector3.right; else branchSide.Normalize();
            for (int i = 0; i < 14; i++)
            {
                float t = i / 13f;
                // Adding the pair index shifts each branch's wave phase so neighbouring branches
                // do not move in step.
                Vector3 position = Vector3.Lerp(point, end, t) + branchSide * (Mathf.Sin(t * 17f - Time.time * 10f + pair) * Mathf.Sin(t * Mathf.PI) * 0.12f);
                branches[pair * 2].SetPosition(i, position);
                branches[pair * 2 + 1].SetPosition(i, position);
            }
        }
    }

    internal void End()
    {
        // The effect is deactivated first because Destroy only takes effect at the end of the
        // frame.
        if (effect) { effect.SetActive(false); Destroy(effect); }
        effect = null;
        if (dark) Destroy(dark);
        if (rim) Destroy(rim);
        dark = rim = null;
        // The arrays are reset to empty so LateUpdate loops never touch destroyed renderers.
        lines = branches = System.Array.Empty<LineRenderer>();
        follow = null;
        ring = null;
        gatherRadius = 0f;
        visualTargets.Clear();
        appeared.Clear();
    }
    void OnDisable() => End();
    void OnDestroy() => End();
}
