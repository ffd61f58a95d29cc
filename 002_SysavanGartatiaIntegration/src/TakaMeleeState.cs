namespace Sysavan.Gartatia.Integration;

using System.Linq;
using EntityStates;
using RoR2;
using Sysavan.Gartatia.Core;
using UnityEngine;

/// <summary>
/// The two melee hitboxes, in world units relative to the model root: the narrow thrust ahead and
/// the wide sweep for the finisher and the air swings.
/// </summary>
internal static class TakaMeleeGeometry
{
    internal static Vector3 Center(bool wide) => wide ? new Vector3(0f, 1f, 1.6f) : new Vector3(0f, 1f, 1.4f);
    internal static Vector3 Size(bool wide) => wide ? new Vector3(4.4f, 2.6f, 3.2f) : new Vector3(1.8f, 2.2f, 2.8f);
}

/// <summary>
/// One swing of the primary on the "Weapon" machine. The step comes from TakaBodyView: ground steps
/// 0 to 3, air steps 4 and 5. Airborne with the Blade of Doom and aiming down, the swing becomes the
/// Doom plunge on the "Body" machine instead.
/// </summary>
public sealed class TakaMeleeState : BaseSkillState
{
    const float BaseDuration = 0.6f, HitStart = 0.2f, HitEnd = 0.35f;
    internal byte index;
    float duration;
    int seed;
    bool wide, plunged;
    TakaBodyView view;
    OverlapAttack attack;
    AttackWindowClock window;
    CloakStrikeCue cue;

    public override void OnEnter()
    {
        base.OnEnter();
        view = TakaBodyView.Find(characterBody);
        bool grounded = !characterMotor || characterMotor.isGrounded;
        var plunge = view ? view.GetComponent<DoomPlungeView>() : null;
        var locomotion = EntityStateMachine.FindByCustomName(gameObject, "Body");
        if (isAuthority && plunge && locomotion && characterBody.HasBuff(GartatiaGear.DoomBlade) &&
            DoomPlunge.CanStart(grounded, plunge.UsedInAir, plunge.Active, GetAimRay().direction.y))
        {
            plunged = true; index = 4; locomotion.SetNextState(new DoomPlungeState()); outer.SetNextStateToMain(); return;
        }
        index = (byte)(view ? view.BeginStep(grounded) : 0);
        // The finisher and the air swings sweep wide; the first three ground steps thrust.
        wide = index >= 3;
        if (index >= 4 && view) view.BeginAttack();
        duration = BaseDuration / Mathf.Max(0.1f, attackSpeedStat);
        float scale = duration / BaseDuration;
        window = new AttackWindowClock(new[] { (HitStart * scale, HitEnd * scale) });
        seed = CloakCuts.NewSeed();
        attack = Attack();
        StartAimMode(duration + 1f, false);
        PlayCrossfade("FullBody, Override", "Attack" + (index + 1), "Slash.playbackRate", duration, 0.05f);
    }

    /// <summary>A new attack each call: GartatiaGear's postfix scales it and queues the cloak hands' extra swings.</summary>
    internal OverlapAttack Attack()
    {
        var model = view ? view.transform : null;
        return new OverlapAttack
        {
            attacker = gameObject, inflictor = gameObject, teamIndex = GetTeam(),
            damage = (wide ? 2.6f : 2f) * damageStat, procCoefficient = 1f, isCrit = RollCrit(),
            damageType = DamageTypeCombo.GenericPrimary,
            hitBoxGroup = model ? model.GetComponents<HitBoxGroup>().FirstOrDefault(g => g.groupName == (wide ? "GartatiaTakaWide" : "GartatiaTakaNarrow")) : null,
        };
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (plunged || window == null) return;
        // Every sample crossed in the hit window sweeps the hitbox; each target is struck once.
        if (window.Advance(fixedAge).Count > 0 && isAuthority && attack.hitBoxGroup) attack.Fire(null);
        if ((cue.Take(fixedAge, HitStart * duration / BaseDuration, -1f) & 1) != 0)
            CloakCuts.Play(characterBody, characterBody.GetBuffCount(GartatiaGear.Hands), seed);
        if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => fixedAge < duration ? InterruptPriority.Skill : InterruptPriority.Any;

    public override void OnExit()
    {
        window?.Cancel();
        if (index >= 4 && view && !plunged) view.ReleaseAirAttack();
        base.OnExit();
    }
}
