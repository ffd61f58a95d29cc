/*
 * Three entity states make up a tap-or-hold secondary skill that shares one ReaperAnchor and one
 * ReaperTetherView. HandOfReaperState chooses the anchor on the authority and grows the tether.
 * Releasing the button moves on to ReaperTravelState, while holding it for 0.3 seconds moves on to
 * ReaperGatherState. Each hand-off copies the anchor into the next state, and each state
 * serializes it so other copies act on the same point. Travel drives the caster's velocity toward
 * the anchor, and Gather, on the server only, makes bodies near the anchor claim a
 * ReaperGatherForce and applies NecroticAffliction once to each. Entry leaves the tether running
 * on a hand-off, and each successor begins it again and ends it on exit.
 */
namespace Sysavan.Gartatia.Integration;

using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

public sealed class HandOfReaperState : BaseSkillState
{
    internal const float HoldThreshold = 0.3f;
    internal const float Cooldown = 4f;
    internal ReaperAnchor anchor;
    private float elapsed;
    /// <summary>
    /// Set on a hand-off so OnExit leaves the tether running for the next state.
    /// </summary>
    private bool handedOff;
    private bool valid;
    private ReaperTetherView tether;

    public override void OnEnter()
    {
        base.OnEnter();
        EntityStateMachine body = EntityStateMachine.FindByCustomName(this.gameObject, "Body");
        // Using the skill during a plunge ends it at once; valid stays false, so OnExit also
        // returns the stock.
        if (body && body.state is DoomPlungeState or DoomPlungeLandState)
        {
            if (this.isAuthority)
            {
                this.outer.SetNextStateToMain();
            }
            return;
        }
        if (this.isAuthority)
        {
            // Only the authority selects; other copies use the anchor they received through
            // OnDeserialize.
            this.anchor = ReaperAnchor.Select(this.GetAimRay(), this.gameObject, this.GetTeam());
        }
        // Computed on every copy; false also makes OnExit refund one secondary stock on the
        // authority.
        this.valid = this.characterBody && this.characterMotor && this.healthComponent && this.healthComponent.alive && this.anchor.Reachable(this.characterBody, false);
        if (!this.valid)
        {
            if (this.isAuthority)
            {
                this.outer.SetNextStateToMain();
            }
            return;
        }
        TakaBodyView view = TakaBodyView.Find(this.characterBody);
        this.tether = view ? view.GetComponent<ReaperTetherView>() : null;
        if (this.tether)
        {
            this.tether.Begin(this.anchor.Point, null);
        }
        this.StartAimMode(2f, false);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!this.valid)
        {
            return;
        }
        this.elapsed += Time.fixedDeltaTime;
        if (this.tether)
        {
            // The tether reaches full length after 0.12 seconds, for example half length at 0.06
            // seconds.
            this.tether.SetExtension(Mathf.Clamp01(this.elapsed / 0.12f));
        }
        if (!this.isAuthority)
        {
            return;
        }
        // Order matters: losing health or reach ends the skill first, then a release goes to
        // travel before the hold time is tested, so a release on the 0.3-second tick still
        // travels. A missing input bank counts as a release.
        if (!this.healthComponent || !this.healthComponent.alive || !this.anchor.Reachable(this.characterBody, false))
        {
            this.outer.SetNextStateToMain();
        }
        else if (!this.inputBank || !this.inputBank.skill2.down)
        {
            this.handedOff = true;
            this.outer.SetNextState(new ReaperTravelState { anchor = this.anchor });
        }
        else if (this.elapsed >= HoldThreshold)
        {
            this.handedOff = true;
            this.outer.SetNextState(new ReaperGatherState { anchor = this.anchor });
        }
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

    public override void OnExit()
    {
        if (!this.handedOff && this.tether)
        {
            this.tether.End();
        }
        // The refund covers only an entry that failed validation, not a skill that ran and was
        // then interrupted.
        if (this.isAuthority && !this.valid && this.skillLocator && this.skillLocator.secondary)
        {
            this.skillLocator.secondary.AddOneStock();
        }
        base.OnExit();
    }

    public override void OnSerialize(NetworkWriter w)
    {
        base.OnSerialize(w);
        // Lets remote copies run on the authority's anchor.
        this.anchor.Write(w);
    }

    public override void OnDeserialize(NetworkReader r)
    {
        base.OnDeserialize(r);
        this.anchor.Read(r);
    }
}

public sealed class ReaperTravelState : BaseSkillState
{
    internal ReaperAnchor anchor;
    private ReaperTetherView tether;
    private bool valid;
    /// <summary>
    /// Set once velocity has been applied; stall detection and the exit speed clamp apply only
    /// after that.
    /// </summary>
    private bool moved;
    private float elapsed;
    /// <summary>
    /// Time accumulated while the core moves less than 0.008 per tick, reset by any larger step.
    /// </summary>
    private float stalled;
    private Vector3 lastPosition;

    public override void OnEnter()
    {
        base.OnEnter();
        // The tether handed over by the entry state is taken first, so OnExit ends it even when
        // travel ends at once.
        TakaBodyView view = TakaBodyView.Find(this.characterBody);
        this.tether = view ? view.GetComponent<ReaperTetherView>() : null;
        // Following the enemy means an anchor enemy that died, turned friendly or left range ends
        // travel immediately.
        if (!this.characterMotor || !this.healthComponent || !this.healthComponent.alive || !this.anchor.Reachable(this.characterBody, true))
        {
            this.Finish();
            return;
        }
        this.valid = true;
        this.lastPosition = this.characterBody.corePosition;
        HurtBox hurt = this.anchor.HurtBox;
        if (this.tether)
        {
            this.tether.Begin(this.anchor.Point, hurt ? hurt.transform : null);
            this.tether.SetExtension(1f);
        }
        // Applied once, on the server, at the start of travel toward an enemy anchor.
        if (NetworkServer.active && hurt)
        {
            NecroticAffliction.ApplyOne(hurt.healthComponent, this.characterBody);
        }
        this.StartAimMode(2f, false);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!this.valid)
        {
            return;
        }
        this.elapsed += Time.fixedDeltaTime;
        // Checked on every copy; travel also stops after 2 seconds.
        if (!this.healthComponent || !this.healthComponent.alive || !this.characterMotor || !this.anchor.Reachable(this.characterBody, true) || this.elapsed >= 2f)
        {
            this.Finish();
            return;
        }
        if (!this.isAuthority)
        {
            return;
        }
        // Jump cancels travel on the authority.
        if (this.inputBank && this.inputBank.jump.justPressed)
        {
            this.Finish();
            return;
        }
        Vector3 current = this.characterBody.corePosition;
        Vector3 target = this.anchor.Point;
        HurtBox hurt = this.anchor.HurtBox;
        if (hurt)
        {
            Collider collider = hurt.GetComponent<Collider>();
            // Aiming at the nearest point of the enemy's collider measures the stop distance from
            // its surface rather than from its centre.
            target = collider ? collider.ClosestPoint(current) : hurt.transform.position;
        }
        Vector3 offset = target - current;
        float distance = offset.magnitude;
        // Example: a body radius of 1 gives a stop distance of 1.75, and radii below 0.5 still
        // stop at 1.25.
        float desired = Mathf.Max(1.25f, this.characterBody.radius + 0.75f);
        if (!ReaperAnchor.Finite(offset) || distance <= desired)
        {
            this.Finish();
            return;
        }
        if (this.moved)
        {
            this.stalled = Vector3.Distance(current, this.lastPosition) < 0.008f ? this.stalled + Time.fixedDeltaTime : 0f;
            // Travel ends after 0.2 seconds of near-zero progress, such as when pressed against
            // something the sweep missed.
            if (this.stalled >= 0.2f)
            {
                this.Finish();
                return;
            }
        }
        this.lastPosition = current;
        Vector3 direction = offset / distance;
        // Four times move speed clamped to 38 to 90, but never more than closes the remaining gap
        // in one tick. Example: move speed 7 gives 38; with 0.25 left over the stop distance and a
        // 0.02-second tick the cap is 12.5.
        float speed = Mathf.Min(Mathf.Clamp(this.moveSpeedStat * 4f, 38f, 90f), (distance - desired) / Mathf.Max(0.001f, Time.fixedDeltaTime));
        // Sweeps one tick ahead plus 0.08 against world geometry; any hit ends travel instead of
        // sliding along the obstruction.
        if (Physics.SphereCast(current, Mathf.Clamp(this.characterBody.radius, 0.2f, 0.65f), direction,
            out RaycastHit obstruction, speed * Time.fixedDeltaTime + 0.08f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
        {
            this.Finish();
            return;
        }
        // Upward motion beyond a slight slope forces the motor off the ground so it does not cling
        // to the floor.
        if (direction.y > 0.05f)
        {
            this.characterMotor.Motor.ForceUnground(0.1f);
        }
        this.characterMotor.velocity = direction * speed;
        this.moved = true;
        // Faces the horizontal travel direction, leaving facing unchanged when moving almost
        // straight up or down.
        if (this.characterDirection)
        {
            Vector3 horizontal = direction;
            horizontal.y = 0f;
            if (horizontal.sqrMagnitude > 0.001f)
            {
                this.characterDirection.forward = horizontal.normalized;
            }
        }
    }

    /// <summary>
    /// Only the authority requests the transition; on other copies the call does nothing.
    /// </summary>
    private void Finish()
    {
        if (this.isAuthority)
        {
            this.outer.SetNextStateToMain();
        }
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

    public override void OnExit()
    {
        if (this.tether)
        {
            this.tether.End();
        }
        if (this.isAuthority && this.characterMotor && this.moved)
        {
            // The dash speed carried out of travel is capped at the higher of move speed and 10.
            this.characterMotor.velocity = Vector3.ClampMagnitude(this.characterMotor.velocity, Mathf.Max(this.moveSpeedStat, 10f));
        }
        this.valid = false;
        base.OnExit();
    }

    public override void OnSerialize(NetworkWriter w)
    {
        base.OnSerialize(w);
        this.anchor.Write(w);
    }

    public override void OnDeserialize(NetworkReader r)
    {
        base.OnDeserialize(r);
        this.anchor.Read(r);
    }
}

public sealed class ReaperGatherState : BaseSkillState
{
    internal const float Radius = 16f;
    internal const float MaximumDuration = 2f;
    internal ReaperAnchor anchor;
    /// <summary>
    /// Bodies already afflicted during this cast, so the affliction lands once per body.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<HealthComponent> marked = new System.Collections.Generic.HashSet<HealthComponent>();
    /// <summary>
    /// Elapsed time at which each body first qualified; it is never reset during the cast, so
    /// leaving and re-entering does not restart the delay.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<HealthComponent, float> firstSeen = new System.Collections.Generic.Dictionary<HealthComponent, float>();
    private float elapsed;
    private bool valid;
    /// <summary>
    /// Taken from a static counter that increments on the server each cast and is passed to every
    /// Claim; on clients it stays 0.
    /// </summary>
    private long castId;
    private static long nextCastId;
    private ReaperTetherView tether;

    public override void OnEnter()
    {
        base.OnEnter();
        // Gather uses the stored point without following the enemy, so a dead anchor enemy does
        // not end it.
        this.valid = this.characterBody && this.healthComponent && this.healthComponent.alive && this.anchor.Reachable(this.characterBody, false);
        if (!this.valid)
        {
            this.Finish();
            return;
        }
        if (NetworkServer.active)
        {
            this.castId = ++nextCastId;
        }
        TakaBodyView view = TakaBodyView.Find(this.characterBody);
        this.tether = view ? view.GetComponent<ReaperTetherView>() : null;
        if (this.tether)
        {
            this.tether.Begin(this.anchor.Point, null);
            this.tether.SetExtension(1f);
            this.tether.SetGather(Radius, this.anchor.Normal);
        }
        this.StartAimMode(2f, false);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!this.valid)
        {
            return;
        }
        this.elapsed += Time.fixedDeltaTime;
        if (!this.healthComponent || !this.healthComponent.alive || this.elapsed >= MaximumDuration || !this.anchor.Reachable(this.characterBody, false))
        {
            this.Finish();
            return;
        }
        // On the authority, releasing the button or pressing jump ends the gather.
        if (this.isAuthority && (!this.inputBank || !this.inputBank.skill2.down || this.inputBank.jump.justPressed))
        {
            this.Finish();
            return;
        }
        // Pulling and affliction run only on the server.
        if (!NetworkServer.active)
        {
            return;
        }
        foreach (CharacterBody target in CharacterBody.readOnlyInstancesList)
        {
            // The distance test compares squared values, so Radius 16 admits bodies whose squared
            // distance is up to 256.
            if (!ReaperGatherForce.Eligible(this.characterBody, target) || (target.corePosition - this.anchor.Point).sqrMagnitude > Radius * Radius)
            {
                continue;
            }
            // The line starts 0.15 off the surface along its normal so the anchored surface itself
            // does not block it.
            Vector3 from = this.anchor.Point + this.anchor.Normal * 0.15f;
            Vector3 to = target.corePosition;
            if (Physics.Linecast(from, to, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                continue;
            }
            // The first qualifying tick only records the time, and pulling starts 0.12 seconds
            // later: first seen at 0.50 means claimed from 0.62 on.
            if (!this.firstSeen.TryGetValue(target.healthComponent, out float since))
            {
                this.firstSeen.Add(target.healthComponent, this.elapsed);
                continue;
            }
            if (this.elapsed - since < 0.12f)
            {
                continue;
            }
            // The force component is added once per body and reused; Claim is called on every
            // qualifying tick.
            ReaperGatherForce force = target.GetComponent<ReaperGatherForce>();
            if (!force)
            {
                force = target.gameObject.AddComponent<ReaperGatherForce>();
            }
            force.Claim(this.characterBody, target, this.anchor.Point, this.anchor.Normal, this.castId);
            // HashSet.Add returns true only the first time, which limits the affliction to once
            // per body per cast.
            if (this.marked.Add(target.healthComponent))
            {
                NecroticAffliction.ApplyOne(target.healthComponent, this.characterBody);
            }
        }
    }

    private void Finish()
    {
        if (this.isAuthority)
        {
            this.outer.SetNextStateToMain();
        }
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

    public override void OnExit()
    {
        // Clearing both sets on exit resets the per-cast bookkeeping.
        this.marked.Clear();
        this.firstSeen.Clear();
        if (this.tether)
        {
            this.tether.End();
        }
        this.valid = false;
        base.OnExit();
    }

    public override void OnSerialize(NetworkWriter w)
    {
        base.OnSerialize(w);
        this.anchor.Write(w);
    }

    public override void OnDeserialize(NetworkReader r)
    {
        base.OnDeserialize(r);
        this.anchor.Read(r);
    }
}
