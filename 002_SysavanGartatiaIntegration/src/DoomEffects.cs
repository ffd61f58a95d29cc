/*
 * Runs the Doom debuffs and abilities on the server, and drives a plunge-attack move. DoomEffects
 * registers seven debuffs and records which players have claimed which victims in
 * DoomVictimEffects. Tick and OnHit claim victims, and melee BladeOfDoom hits add stacks by rank.
 * Activate resolves the aimed Verdict and Punition casts, which damage a target and any targets
 * around it and may drop item rewards. DoomPlungeState drives the dive, hands off to
 * DoomPlungeLandState for the landing blast, and both states use DoomPlungeView. DoomPlungeView
 * swaps weapon renderers and bends the right arm toward the dive in LateUpdate, then restores that
 * pose in the next Update.
 */
using EntityStates;
using RoR2;
using RoR2.Orbs;
using R2API;
using Sysavan.Gartatia.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Sysavan.Gartatia.Integration;

/// <summary>
/// Static state shared across the run; Reset clears the victim records, the reward set and the
/// tracking timer together.
/// </summary>
internal static class DoomEffects
{
    /// <summary>
    /// These stay null until Register runs, so Buffs yields nulls before registration.
    /// </summary>
    internal static BuffDef Vulnerable, Spirit, Blood, Flesh, Penitence, Sanction, Price;
    /// <summary>
    /// Earliest Time.time at which Tick may scan again, which limits scans to once per second.
    /// </summary>
    static float nextTrack;

    internal static IEnumerable<BuffDef> Buffs => [Vulnerable, Spirit, Blood, Flesh, Penitence, Sanction, Price];
    internal static bool Ready => SinEffects.Ready;

    /// <summary>
    /// For each owner holding InexorableDoom, scans every body and claims each eligible target that
    /// has the Necrotic buff and at least one Necrotic stack owned by that player. The cost grows
    /// as owners times bodies.
    /// </summary>
    internal static void Tick(IEnumerable<GartatiaProgressionRuntime.PlayerState> owners)
    {
        if (!Ready || !NetworkServer.active || Time.time < nextTrack) return;
        // The next time is set from now, not from the previous schedule; a scan at 10.2 allows the
        // next at 11.2 or later, whatever the frame rate.
        nextTrack = Time.time + 1;
        foreach (var owner in owners)
        {
            if (!owner.Master || !DoomRules.TryAbility(owner.Progress.Snapshot(), AbilityId.InexorableDoom, out _)) continue;
            var player = owner.Master.GetBody();
            foreach (var target in CharacterBody.readOnlyInstancesList)
            {
                // A destroyed body passes null instead of having its health component read.
                if (!SinEffects.Eligible(player, target ? target.healthComponent : null) || !target.HasBuff(ReaperContent.Necrotic))
                    continue;
                // With no NecroticAffliction component the null-conditional gives null, and null >
                // 0 is false, so that target is skipped.
                if (target.healthComponent.GetComponent<NecroticAffliction>()?.OwnedStacks(player) > 0)
                    DoomVictimEffects.Get(target.healthComponent).Own(owner, player);
            }
        }
    }

    internal static void Register()
    {
        // Vulnerable, Spirit, Blood, Flesh and Price can stack; Penitence and Sanction cannot.
        Vulnerable = Buff("Vulnerable", true); Spirit = Buff("RuinationSpirit"); Blood = Buff("RuinationBlood");
        Flesh = Buff("RuinationFlesh"); Penitence = Buff("Penitence", false); Sanction = Buff("Sanction", false); Price = Buff("PriceInBlood");
    }
    /// <summary>
    /// Throws if R2API rejects the buff, so Register stops and the remaining fields stay null.
    /// </summary>
    static BuffDef Buff(string name, bool stack = true)
    {
        var b = ScriptableObject.CreateInstance<BuffDef>();
        // The name is prefixed, so "Vulnerable" is registered as "SysavanGartatiaVulnerable".
        b.name = "SysavanGartatia" + name; b.isDebuff = true; b.canStack = stack;
        b.buffColor = new Color(.45f, .13f, .72f); b.iconSprite = ReaperContent.Icon;
        return ContentAddition.AddBuffDef(b) ? b : throw new InvalidOperationException(name + " registration rejected");
    }

    /// <summary>
    /// Only these two ids can be activated; Activate refuses any other id, even when the player
    /// owns it.
    /// </summary>
    internal static bool IsActive(AbilityId id) => id is AbilityId.Verdict or AbilityId.Punition;
    internal static void OnHit(GartatiaProgressionRuntime.PlayerState owner, HealthComponent victim, bool melee)
    {
        if (!Ready || !NetworkServer.active || !owner.Master) return;
        var player = owner.Master.GetBody();
        if (!SinEffects.Eligible(player, victim)) return;
        // Either ability is enough to claim the victim and publish. Stacks below are added only on
        // melee hits with BladeOfDoom that the victim does not resist.
        if (!DoomRules.TryAbility(owner.Progress.Snapshot(), AbilityId.InexorableDoom, out _) &&
            !DoomRules.TryAbility(owner.Progress.Snapshot(), AbilityId.BladeOfDoom, out _)) return;
        // Get returns the victim's shared record, and Own returns this owner's entry inside it,
        // claiming the victim when it is new.
        var target = DoomVictimEffects.Get(victim);
        var entry = target.Own(owner, player);
        if (melee && DoomRules.TryAbility(owner.Progress.Snapshot(), AbilityId.BladeOfDoom, out var sting) &&
            !SinEffects.TryResistAffliction(victim))
        {
            // The total before the hit lets Applied receive only the real increase, so a stack
            // that ClampStacks leaves unchanged adds nothing.
            int before = entry.Vulnerable + entry.Spirit + entry.Blood + entry.Flesh + entry.Price;
            entry.Vulnerable = SinRules.ClampStacks(entry.Vulnerable, 1, SinRules.MaxStacks);
            // Rank gates the stacks: below Bronze only Vulnerable; Bronze adds Spirit, Blood and
            // Flesh; Silver also adds Price, up to five kinds in one hit.
            if (sting.Rank >= Rank.Bronze)
            {
                entry.Spirit = SinRules.ClampStacks(entry.Spirit, 1, SinRules.MaxStacks);
                entry.Blood = SinRules.ClampStacks(entry.Blood, 1, SinRules.MaxStacks);
                entry.Flesh = SinRules.ClampStacks(entry.Flesh, 1, SinRules.MaxStacks);
            }
            if (sting.Rank >= Rank.Silver)
                entry.Price = SinRules.ClampStacks(entry.Price, 1, SinRules.MaxStacks);
            GartatiaProgressionRuntime.Instance?.Applied(player,
                entry.Vulnerable + entry.Spirit + entry.Blood + entry.Flesh + entry.Price - before);
        }
        // Publish runs even for ranged or resisted hits, because the victim has already been
        // claimed above.
        target.Publish();
    }

    /// <summary>
    /// Every failure returns false with a message and zero cooldown. Success returns the
    /// per-ability cooldown and a summary of targets, damage and rewards.
    /// </summary>
    internal static bool Activate(GartatiaProgressionRuntime.PlayerState owner, AbilityId id, out string outcome, out float cooldown)
    {
        outcome = "Doom effects unavailable"; cooldown = 0;
        // TryAbility also supplies power, which holds the range, radii, coefficients and cooldowns
        // used below.
        if (!Ready || !NetworkServer.active || !owner.Master ||
            !DoomRules.TryAbility(owner.Progress.Snapshot(), id, out var power) || !IsActive(id)) return false;
        var player = owner.Master.GetBody();
        if (!player || !player.healthComponent || !player.healthComponent.alive || !player.inputBank) return false;
        var ray = player.inputBank.GetAimRay();
        // Hits world and precise entity layers, triggers included; the first collider along the
        // ray wins, so terrain in front of an enemy stops the cast.
        if (!Physics.Raycast(ray, out var hit, power.Range, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
        { outcome = AbilityCatalog.Get(id).Name + ": aim at an enemy within 60m"; return false; }
        // A world collider has no HurtBox, which leaves primary null.
        var selected = hit.collider.GetComponent<HurtBox>();
        var primary = selected ? selected.healthComponent : null;
        if (!SinEffects.Eligible(player, primary)) { outcome = AbilityCatalog.Get(id).Name + ": no eligible enemy"; return false; }
        var center = primary.body.corePosition;
        // A radius of 0 makes the cast single-target.
        float radius = id == AbilityId.Verdict ? power.VerdictRadius : power.PunitionRadius;
        var targets = new List<HealthComponent> { primary };
        // Extra targets must be eligible, within radius of the primary's core and not hidden
        // behind world geometry. With radius 8, a body 7m away behind a wall is left out.
        if (radius > 0)
            foreach (var candidate in CharacterBody.readOnlyInstancesList)
                if (candidate && candidate.healthComponent != primary && SinEffects.Eligible(player, candidate.healthComponent) &&
                    Vector3.Distance(center, candidate.corePosition) <= radius &&
                    !Physics.Linecast(center, candidate.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    targets.Add(candidate.healthComponent);
        int awarded = 0; float dealt = 0; int hits = 0;
        foreach (var victim in targets)
        {
            // Checked again because an earlier victim's damage in this same loop may have changed
            // this one.
            if (!SinEffects.Eligible(player, victim)) continue;
            rewardedBodies.Remove(victim);
            var body = victim.body;
            // Combined health includes barrier, so the reported damage covers barrier lost as well
            // as health.
            float before = victim.combinedHealth;
            var target = DoomVictimEffects.Get(victim);
            var record = target.Own(owner, player);
            float multiplier;
            if (id == AbilityId.Punition)
            {
                // Punition needs at least one condition from this owner; a victim with none takes
                // no damage and counts as no hit.
                int conditions = target.ConditionCount(owner);
                if (conditions == 0) continue;
                multiplier = power.PunitionCoefficient(conditions) * SinEffects.NecroticMultiplier(player, victim);
                if (power.Rank >= Rank.Bronze)
                {
                    // Credit is given only when Penitence had lapsed. With PenitenceUntil 20 at
                    // time 18 there is no credit, and the timer becomes 33.
                    if (record.PenitenceUntil <= Time.time) GartatiaProgressionRuntime.Instance?.Applied(player, 1);
                    record.PenitenceUntil = Time.time + 15;
                }
            }
            else
            {
                // Legacy is 0 when the victim has no SinVictimEffects or no record for this owner.
                int legacy = victim.GetComponent<SinVictimEffects>()?.Find(owner)?.Legacy ?? 0;
                // The health fraction leaves out barrier, and the floor of 1 on fullHealth avoids
                // dividing by zero.
                multiplier = power.VerdictCoefficient(victim.health / MathF.Max(1, victim.fullHealth), legacy);
                if (power.Rank >= Rank.Bronze)
                    SinVictimEffects.Get(victim).AddPenance(owner, player, 2 + power.Step);
                if (power.Rank >= Rank.Silver)
                {
                    // Same refresh rule as Penitence: credit only if Sanction had expired, then 15
                    // seconds from now.
                    if (record.SanctionUntil <= Time.time) GartatiaProgressionRuntime.Instance?.Applied(player, 1);
                    record.SanctionUntil = Time.time + 15;
                }
            }
            target.Publish();
            // The visual plays before damage, so it shows even when Deal reports no hit.
            DoomCastVisual.Emit(id == AbilityId.Verdict, player.corePosition, body.corePosition);
            if (SinEffects.Deal(player, victim, player.damage * multiplier, false))
            {
                // If the victim was destroyed or its body changed during the hit, it is skipped
                // without counting.
                if (!victim || !body || victim.body != body || body.healthComponent != victim) continue;
                // Clamped at zero so healing between the two reads cannot reduce the total.
                dealt += MathF.Max(0, before - victim.combinedHealth);
                hits++;
                // Only Verdict kills advance the trial and roll a reward, at most once per victim
                // entry in rewardedBodies.
                if (id == AbilityId.Verdict && !victim.alive && !rewardedBodies.Contains(victim))
                {
                    rewardedBodies.Add(victim);
                    GartatiaProgressionRuntime.Instance?.Advance(owner, TrialKind.Verdict, 1);
                    if (Reward(body.corePosition)) awarded++;
                }
            }
        }
        // With no confirmed hit the cast fails with no cooldown, even though records, stacks or
        // penance above may already have changed.
        if (hits == 0) { outcome = id == AbilityId.Verdict ? "Verdict: no confirmed hit" : "Punition: no confirmed hit on an afflicted target"; return false; }
        cooldown = id == AbilityId.Verdict ? power.VerdictCooldown : power.PunitionCooldown;
        outcome = (id == AbilityId.Verdict ? "Verdict" : "Punition") + ": " + hits + " targets · " +
            dealt.ToString("F0") + " damage" + (awarded > 0 ? " · " + awarded + " items awarded" : "");
        return true;
    }

    /// <summary>
    /// Rolls a tier and drops a random item from that tier's list. If that list is missing or holds
    /// no items, it picks from all three tiers pooled.
    /// </summary>
    static bool Reward(Vector3 point)
    {
        // Keeps only pickups that RewardItems resolves to an item definition.
        bool IsItem(PickupIndex pickup) => RewardItems.Resolve(pickup).Definition;
        if (!Run.instance) return false;
        float roll = UnityEngine.Random.value;
        // Random.value can return exactly 1, so it is pulled just below 1 before choosing the
        // tier.
        int tier = DoomRules.RewardTier(roll >= 1f ? .999999f : roll);
        var list = tier == 3 ? Run.instance.availableTier3DropList :
            tier == 2 ? Run.instance.availableTier2DropList : Run.instance.availableTier1DropList;
        var pickups = list?.Where(IsItem).ToArray();
        if (pickups == null || pickups.Length == 0) pickups = (new[] { Run.instance.availableTier1DropList, Run.instance.availableTier2DropList, Run.instance.availableTier3DropList })
            .Where(pool => pool != null).SelectMany(pool => pool).Where(IsItem).ToArray();
        if (pickups.Length == 0) return false;
        // The droplet starts one unit above the point and is launched straight up at speed 12.
        PickupDropletController.CreatePickupDroplet(new UniquePickup(pickups[UnityEngine.Random.Range(0, pickups.Length)]), point + Vector3.up, Vector3.up * 12f, false, false);
        return true;
    }

    /// <summary>
    /// Returns 0 when the body, its health component or its DoomVictimEffects is missing.
    /// </summary>
    internal static int Cleanse(CharacterBody body, bool ally)
        => body && body.healthComponent ? body.healthComponent.GetComponent<DoomVictimEffects>()?.Cleanse(ally) ?? 0 : 0;
    internal static float DamageMultiplier(CharacterBody source, HealthComponent victim)
        => DoomVictimEffects.DamageMultiplier(source, victim);
    internal static float HealingMultiplier(HealthComponent victim)
        => victim ? victim.GetComponent<DoomVictimEffects>()?.HealingMultiplier() ?? 1 : 1;
    /// <summary>
    /// Each Vulnerable stack counts 0.5, with the count capped at MaxStacks; 4 stacks give 2 when
    /// MaxStacks is at least 4.
    /// </summary>
    internal static float ArmorPenalty(CharacterBody body) => Math.Min(SinRules.MaxStacks, body.GetBuffCount(Vulnerable)) * .5f;

    internal static void Reset() { DoomVictimEffects.ClearAll(); rewardedBodies.Clear(); nextTrack = 0; }
    /// <summary>
    /// Victims already rewarded for a Verdict kill; Activate removes each victim's entry before
    /// handling it.
    /// </summary>
    static readonly HashSet<HealthComponent> rewardedBodies = [];
}

    /// <summary>
    /// Order 120 runs this after default-order scripts, so the arm pose set in LateUpdate comes
    /// after theirs.
    /// </summary>
    [DefaultExecutionOrder(120)]
    public sealed class DoomPlungeView : MonoBehaviour
    {
        Transform upper, fore, hand, weapon;
        /// <summary>
        /// Local rotations saved just before the solve so RestorePose can undo it.
        /// </summary>
        Quaternion upperBefore, foreBefore, handBefore;
        bool poseApplied, initialized;
        /// <summary>
        /// Start empty so the SetWeapons loops do nothing until Awake fills them.
        /// </summary>
        SkinnedMeshRenderer[] sword = [], dagger = [];
        Vector3 direction;
        float blend;
        internal bool Active { get; private set; }
        internal bool UsedInAir { get; private set; }
        /// <summary>
        /// True only when all four bones, exactly one sword renderer and exactly two dagger
        /// renderers were found.
        /// </summary>
        internal bool Ready => initialized;

        void Awake()
        {
            // ToDictionary throws on duplicate names, so two child transforms with the same name
            // make Awake fail.
            var bones = GetComponentsInChildren<Transform>(true).ToDictionary(t => t.name, StringComparer.Ordinal);
            initialized = bones.TryGetValue("2ssy00t0 r upperarm", out upper) &&
                bones.TryGetValue("2ssy00t0 r forearm", out fore) &&
                bones.TryGetValue("2ssy00t0 r hand", out hand) && bones.TryGetValue("ksng2_top", out weapon);
            var renderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            sword = renderers.Where(r => r.name == "SasukeGear").ToArray();
            dagger = renderers.Where(r => r.name is "GartatiaDoomDagger" or "GartatiaDoomCrystal").ToArray();
            initialized &= sword.Length == 1 && dagger.Length == 2;
            SetWeapons(false);
        }

        /// <summary>
        /// UsedInAir stays true from Begin until a FixedUpdate finds the body grounded while no
        /// plunge is active.
        /// </summary>
        void FixedUpdate()
        {
            var model = GetComponent<CharacterModel>();
            var body = model ? model.body : null;
            if (!Active && body && body.characterMotor && body.characterMotor.isGrounded)
                UsedInAir = false;
        }
        internal bool Begin(Vector3 value)
        {
            if (!initialized) return false;
            // When not initialized it returns false and changes nothing.
            Active = true; UsedInAir = true; direction = value.normalized; blend = 0; SetWeapons(true); return true;
        }
        internal void SetBlend(float value) => blend = Mathf.Clamp01(value);
        internal void End()
        {
            RestorePose();
            Active = false; blend = 0; SetWeapons(false);
        }
        void SetWeapons(bool useDagger)
        {
            foreach (var renderer in sword) if (renderer) renderer.forceRenderingOff = useDagger;
            foreach (var renderer in dagger) if (renderer) renderer.forceRenderingOff = !useDagger;
        }
        /// <summary>
        /// Undoes the previous LateUpdate before animation runs, so the solved rotations do not
        /// build up from frame to frame.
        /// </summary>
        void Update() => RestorePose();
        void LateUpdate()
        {
            if (!Active || !initialized) return;
            // Reapplied every frame so the dagger stays shown and the sword hidden while active.
            SetWeapons(true);
            upperBefore = upper.localRotation; foreBefore = fore.localRotation; handBefore = hand.localRotation;
            poseApplied = true;
            var shoulder = upper.position; var elbow = fore.position; var wrist = hand.position;
            float upperLength = Vector3.Distance(shoulder, elbow), foreLength = Vector3.Distance(elbow, wrist);
            // With a near-zero bone length the pose is marked as saved but left unchanged.
            if (upperLength < .001f || foreLength < .001f) return;
            // The wrist target sits at 91% of the full arm length along the dive direction, so the
            // arm is never asked to straighten fully.
            var solvedWrist = shoulder + direction * (upperLength + foreLength) * .91f;
            var solved = ToUnity(DoomPlunge.Elbow(Numeric(shoulder), Numeric(solvedWrist), Numeric(elbow), Numeric(transform.right), upperLength, foreLength));
            // Parents are rotated first, and hand and forearm positions are read again after that,
            // so each later step uses moved positions. Blend 0 keeps the animated pose and blend 1
            // uses the fully solved one.
            Quaternion target = Quaternion.FromToRotation(elbow - shoulder, solved - shoulder) * upper.rotation;
            upper.rotation = Quaternion.Slerp(upper.rotation, target, blend);
            target = Quaternion.FromToRotation(hand.position - fore.position, solvedWrist - fore.position) * fore.rotation;
            fore.rotation = Quaternion.Slerp(fore.rotation, target, blend);
            // Turns the hand so the weapon's forward axis points along the dive.
            target = Quaternion.FromToRotation(weapon.forward, direction) * hand.rotation;
            hand.rotation = Quaternion.Slerp(hand.rotation, target, blend);
        }
        void RestorePose()
        {
            if (!poseApplied) return;
            if (upper) upper.localRotation = upperBefore;
            if (fore) fore.localRotation = foreBefore;
            if (hand) hand.localRotation = handBefore;
            poseApplied = false;
        }
        /// <summary>
        /// Disabling or destroying the view restores the arm and shows the sword again.
        /// </summary>
        void OnDisable() => End();
        void OnDestroy() => End();
        static System.Numerics.Vector3 Numeric(Vector3 v) => new(v.x, v.y, v.z);
        static Vector3 ToUnity(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
    }
/// <summary>
/// The airborne dive: windup, then forced descent, then either a landing state or a cancel.
/// </summary>
public sealed class DoomPlungeState : BaseSkillState
{
    /// <summary>
    /// The authority sets this from its aim; other instances get it from OnDeserialize.
    /// </summary>
    internal Vector3 direction;
    TakaBodyView view; DoomPlungeView plunge;
    /// <summary>
    /// valid becomes true only after every check in OnEnter passes; FixedUpdate and the cleanup in
    /// OnExit depend on it.
    /// </summary>
    bool valid, descending, hadFallProtection;
    float elapsed, stalled; Vector3 lastPosition;
    public override void OnEnter()
    {
        base.OnEnter(); view = TakaBodyView.Find(characterBody);
        plunge = view ? view.GetComponent<DoomPlungeView>() : null;
        // On any missing piece, the authority returns to the main state and valid stays false.
        if (!characterMotor || !view || !plunge || !plunge.Ready) { if (isAuthority) outer.SetNextStateToMain(); return; }
        if (isAuthority) direction = GetAimRay().direction;
        var planned = DoomPlunge.Direction(new(direction.x, direction.y, direction.z));
        direction = new(planned.X, planned.Y, planned.Z);
        var animator = view.Animator;
        // The dive needs all three states on this layer; a missing one cancels it.
        int layer = animator ? animator.GetLayerIndex("FullBody, Override") : -1;
        if (layer < 0 || !animator.HasState(layer, UnityEngine.Animator.StringToHash("DiveStart")) ||
            !animator.HasState(layer, UnityEngine.Animator.StringToHash("DiveFall")) ||
            !animator.HasState(layer, UnityEngine.Animator.StringToHash("DiveLand")))
        { if (isAuthority) outer.SetNextStateToMain(); return; }
        if (!plunge.Begin(direction)) { if (isAuthority) outer.SetNextStateToMain(); return; }
        if (characterDirection)
        {
            var aim = direction; aim.y = 0;
            if (aim.sqrMagnitude > .001f) characterDirection.forward = aim.normalized;
        }
        // Remembers whether fall protection was already on, so OnExit removes only what this state
        // added.
        hadFallProtection = characterBody.bodyFlags.HasFlag(CharacterBody.BodyFlags.IgnoreFallDamage);
        characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
        PlayCrossfade("FullBody, Override", "DiveStart", "Roll.playbackRate", .18f, .04f);
        StartAimMode(1.5f, false);
        lastPosition = characterBody.corePosition; valid = true;
    }
    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!valid) return;
        elapsed += Time.fixedDeltaTime;
        if (!healthComponent || !healthComponent.alive) { if (isAuthority) outer.SetNextStateToMain(); return; }
        // The arm pose eases in over the windup.
        plunge.SetBlend(Mathf.SmoothStep(0, 1, elapsed / DoomPlunge.Windup));
        if (!descending && elapsed >= DoomPlunge.Windup)
        {
            descending = true;
            PlayCrossfade("FullBody, Override", "DiveFall", .04f);
        }
        if (!isAuthority) return;
        // Touching the ground before descent starts cancels the dive with no landing blast.
        if (characterMotor.isGrounded)
        {
            if (descending) outer.SetNextState(new DoomPlungeLandState { direction = direction, impact = characterBody.footPosition });
            else outer.SetNextStateToMain();
            return;
        }
        // Hard limit of 1.13 seconds, windup included.
        if (elapsed >= 1.13f) { outer.SetNextStateToMain(); return; }
        if (descending)
        {
            float travelled = Vector3.Distance(characterBody.corePosition, lastPosition);
            // With 0.02-second steps, nine slow ticks in a row (0.18 s) exceed 0.16 and end the
            // dive as stalled.
            stalled = travelled < .008f ? stalled + Time.fixedDeltaTime : 0;
            lastPosition = characterBody.corePosition;
            if (stalled > .16f) { outer.SetNextStateToMain(); return; }
            // Velocity is set again every tick, which overrides gravity and other motion during
            // descent.
            characterMotor.velocity = direction * DoomPlunge.Speed;
        }
    }
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    public override void OnExit()
    {
        // Falling speed on exit is capped at 12, so ending mid-dive does not keep the full plunge
        // speed.
        if (valid && !hadFallProtection) characterBody.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
        if (valid && isAuthority && characterMotor)
        {
            var velocity = characterMotor.velocity;
            velocity.y = Mathf.Max(velocity.y, -12);
            characterMotor.velocity = velocity;
        }
        if (plunge) plunge.End();
        if (view) view.StopAttack(.05f);
        valid = false;
        base.OnExit();
    }
    public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(direction); }
    public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); direction = reader.ReadVector3(); }
}
/// <summary>
/// The landing: one blast on the authority, then the arm blends out over the recovery time.
/// </summary>
public sealed class DoomPlungeLandState : BaseSkillState
{
    internal Vector3 direction, impact;
    TakaBodyView view; DoomPlungeView plunge;
    float elapsed;
    public override void OnEnter()
    {
        base.OnEnter();
        view = TakaBodyView.Find(characterBody);
        plunge = view ? view.GetComponent<DoomPlungeView>() : null;
        // The received direction is passed through DoomPlunge.Direction again on this instance.
        var aligned = DoomPlunge.Direction(new(direction.x, direction.y, direction.z));
        direction = new(aligned.X, aligned.Y, aligned.Z);
        // A non-finite impact point falls back to the current foot position.
        if (!DoomPlunge.Finite(new(impact.x, impact.y, impact.z))) impact = characterBody.footPosition;
        // The arm starts fully posed and blends back out in FixedUpdate.
        if (plunge) { plunge.Begin(direction); plunge.SetBlend(1); }
        PlayCrossfade("FullBody, Override", "DiveLand", "Roll.playbackRate", .3f, .04f);
        if (isAuthority)
        {
            if (characterMotor) characterMotor.velocity = Vector3.zero;
            // A 2.8-radius blast with no falloff for three times the damage stat, never hitting
            // the attacker.
            new BlastAttack { attacker = gameObject, inflictor = gameObject, teamIndex = GetTeam(), attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = impact, radius = 2.8f, falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = 3 * damageStat, baseForce = 200, crit = RollCrit(), procCoefficient = 1, damageType = DamageTypeCombo.GenericPrimary }.Fire();
        }
    }
    public override void FixedUpdate()
    {
        base.FixedUpdate();
        elapsed += Time.fixedDeltaTime;
        if (plunge) plunge.SetBlend(1 - Mathf.SmoothStep(0, 1, elapsed / DoomPlunge.Recovery));
        if (isAuthority && elapsed >= DoomPlunge.Recovery) outer.SetNextStateToMain();
    }
    /// <summary>
    /// For the first 0.12 seconds only Skill priority or higher can interrupt; after that any state
    /// can.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority() => elapsed < .12f ? InterruptPriority.Skill : InterruptPriority.Any;
    public override void OnExit()
    {
        if (plunge) plunge.End();
        if (view) view.StopAttack(.05f);
        base.OnExit();
    }
    public override void OnSerialize(NetworkWriter writer)
    {
        base.OnSerialize(writer); writer.Write(direction); writer.Write(impact);
    }
    public override void OnDeserialize(NetworkReader reader)
    {
        base.OnDeserialize(reader); direction = reader.ReadVector3(); impact = reader.ReadVector3();
    }
}
