// A stand-in for the host, not the host: hit and hurt boxes, melee and blast attacks, target searches and effects. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    /// <summary>A box that a melee attack sweeps: the transform's position, rotation and world scale.</summary>
    public class HitBox : MonoBehaviour
    {
        /// <summary>True when the point lies inside the box.</summary>
        public bool Contains(Vector3 point)
        {
            var local = Quaternion.Inverse(transform.rotation) * (point - transform.position);
            var half = transform.lossyScale * 0.5f;
            return Mathf.Abs(local.x) <= Mathf.Abs(half.x) && Mathf.Abs(local.y) <= Mathf.Abs(half.y) && Mathf.Abs(local.z) <= Mathf.Abs(half.z);
        }
    }

    public class HitBoxGroup : MonoBehaviour
    {
        public string groupName = "";
        public HitBox[] hitBoxes = Array.Empty<HitBox>();
    }

    /// <summary>Where a body can be hit. Enabled hurt boxes are listed for attacks and searches.</summary>
    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal, SniperTarget, Weak, Barrier }
        static readonly List<HurtBox> s_Enabled = new List<HurtBox>();
        static readonly List<HurtBox> s_Bullseyes = new List<HurtBox>();

        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye, isSniperTarget;
        public DamageModifier damageModifier;
        public short indexInGroup = -1;
        public Collider collider => GetComponent<Collider>();
        public TeamIndex teamIndex => healthComponent && healthComponent.body && healthComponent.body.teamComponent ? healthComponent.body.teamComponent.teamIndex : TeamIndex.None;
        /// <summary>The point of this hurt box nearest to a position (its collider's surface, or its position).</summary>
        public Vector3 ClosestPoint(Vector3 position) { var c = collider; return c ? c.ClosestPoint(position) : transform.position; }

        void OnEnable() { if (!s_Enabled.Contains(this)) s_Enabled.Add(this); if (isBullseye && !s_Bullseyes.Contains(this)) s_Bullseyes.Add(this); }
        void OnDisable() { s_Enabled.Remove(this); s_Bullseyes.Remove(this); }
        void OnDestroy() => OnDisable();
        /// <summary>Enabled hurt boxes on live bodies.</summary>
        internal static IEnumerable<HurtBox> Live() => s_Enabled.ToArray().Where(h => h && h.isActiveAndEnabled && h.healthComponent && h.healthComponent.alive);
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }

    /// <summary>A hurt box named by its body's object and its index in the group, for the wire.</summary>
    public struct HurtBoxReference : IEquatable<HurtBoxReference>
    {
        public GameObject rootObject;
        public byte hurtBoxIndexPlusOne;
        public static HurtBoxReference FromHurtBox(HurtBox hurtBox) => !hurtBox ? default : new HurtBoxReference
        {
            rootObject = hurtBox.healthComponent ? hurtBox.healthComponent.gameObject : null,
            hurtBoxIndexPlusOne = (byte)(hurtBox.indexInGroup + 1),
        };
        public HurtBox ResolveHurtBox()
        {
            if (!rootObject || hurtBoxIndexPlusOne == 0) return null;
            var body = rootObject.GetComponent<CharacterBody>();
            var group = body ? body.hurtBoxGroup : null;
            if (!group) { var l = rootObject.GetComponent<ModelLocator>(); group = l && l.modelTransform ? l.modelTransform.GetComponent<HurtBoxGroup>() : null; }
            int i = hurtBoxIndexPlusOne - 1;
            return group && group.hurtBoxes != null && i < group.hurtBoxes.Length ? group.hurtBoxes[i] : null;
        }
        public void Write(NetworkWriter writer) { writer.Write(rootObject); writer.Write(hurtBoxIndexPlusOne); }
        public void Read(NetworkReader reader) { rootObject = reader.ReadGameObject(); hurtBoxIndexPlusOne = reader.ReadByte(); }
        public bool Equals(HurtBoxReference other) => rootObject == other.rootObject && hurtBoxIndexPlusOne == other.hurtBoxIndexPlusOne;
        public override bool Equals(object obj) => obj is HurtBoxReference o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(rootObject ? rootObject.GetInstanceID() : 0, hurtBoxIndexPlusOne);
    }

    static class AttackFilter
    {
        /// <summary>Whether an attack of this team and filtering may hit the victim.</summary>
        internal static bool Passes(HealthComponent victim, GameObject attacker, TeamIndex team, AttackerFiltering filtering, bool splash)
        {
            if (!victim) return false;
            bool self = attacker && victim.gameObject == attacker;
            if (self && filtering == AttackerFiltering.NeverHitSelf) return false;
            if (self && filtering == AttackerFiltering.AlwaysHitSelf || filtering == AttackerFiltering.AlwaysHit) return true;
            return splash ? FriendlyFireManager.ShouldSplashHitProceed(victim, team) : FriendlyFireManager.ShouldDirectHitProceed(victim, team);
        }
        internal static void Deliver(DamageInfo info, HealthComponent victim)
        {
            victim.TakeDamage(info);
            GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject);
            GlobalEventManager.instance.OnHitAll(info, victim.gameObject);
        }
    }

    /// <summary>
    /// A melee swing: each Fire finds the enemy hurt boxes inside the group's hit boxes and damages
    /// each body once per attack object.
    /// </summary>
    public class OverlapAttack
    {
        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public AttackerFiltering attackerFiltering = AttackerFiltering.NeverHitSelf;
        public Vector3 forceVector;
        public float pushAwayForce, damage = 1f, procCoefficient = 1f;
        public bool isCrit;
        public ProcChainMask procChainMask;
        public HitBoxGroup hitBoxGroup;
        public GameObject hitEffectPrefab;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public int maximumOverlapTargets = 100;
        public readonly List<HealthComponent> ignoredHealthComponentList = new List<HealthComponent>();

        /// <summary>Hits what is inside the hit boxes now; true when anything was hit. Hit hurt boxes are added to hitResults.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Fire(List<HurtBox> hitResults = null)
        {
            if (!hitBoxGroup || hitBoxGroup.hitBoxes == null) return false;
            var boxes = hitBoxGroup.hitBoxes.Where(b => b && b.gameObject.activeInHierarchy).ToArray();
            var hits = new List<(HurtBox hurt, Vector3 point)>();
            foreach (var hurt in HurtBox.Live())
            {
                if (hits.Count >= maximumOverlapTargets) break;
                var victim = hurt.healthComponent;
                if (ignoredHealthComponentList.Contains(victim) || hits.Any(h => h.hurt.healthComponent == victim)) continue;
                if (!AttackFilter.Passes(victim, attacker, teamIndex, attackerFiltering, false)) continue;
                foreach (var box in boxes)
                {
                    var point = hurt.ClosestPoint(box.transform.position);
                    if (box.Contains(point)) { hits.Add((hurt, point)); break; }
                }
            }
            var origin = hitBoxGroup.transform.position;
            foreach (var (hurt, point) in hits)
            {
                var victim = hurt.healthComponent;
                ignoredHealthComponentList.Add(victim);
                hitResults?.Add(hurt);
                var away = point - origin; away.y = 0f;
                var info = new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = damage, crit = isCrit, position = point, procChainMask = procChainMask,
                    procCoefficient = procCoefficient, damageColorIndex = damageColorIndex, damageType = damageType,
                    force = forceVector + (away.sqrMagnitude > 0f ? away.normalized : Vector3.zero) * pushAwayForce,
                };
                info.ModifyDamageInfo(hurt.damageModifier);
                if (hitEffectPrefab) EffectManager.SimpleImpactEffect(hitEffectPrefab, point, -away, true);
                AttackFilter.Deliver(info, victim);
            }
            return hits.Count > 0;
        }
    }

    /// <summary>A sphere of damage: every enemy body with a hurt box within the radius is hit once, scaled by the falloff.</summary>
    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public struct HitPoint { public HurtBox hurtBox; public Vector3 hitPosition, hitNormal; public float distanceSqr; }
        public struct Result { public int hitCount; public HitPoint[] hitPoints; }

        public GameObject attacker, inflictor, impactEffect;
        public TeamIndex teamIndex;
        public AttackerFiltering attackerFiltering;
        public Vector3 position, bonusForce;
        public float radius = 1f, baseDamage, baseForce, procCoefficient = 1f;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public bool crit, canRejectForce = true;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;

        public Result Fire()
        {
            var nearest = new Dictionary<HealthComponent, HitPoint>();
            foreach (var hurt in HurtBox.Live())
            {
                var victim = hurt.healthComponent;
                if (!AttackFilter.Passes(victim, attacker, teamIndex, attackerFiltering, true)) continue;
                var point = hurt.ClosestPoint(position);
                float d2 = (point - position).sqrMagnitude;
                if (d2 > radius * radius) continue;
                if (nearest.TryGetValue(victim, out var seen) && seen.distanceSqr <= d2) continue;
                var n = point - position;
                nearest[victim] = new HitPoint { hurtBox = hurt, hitPosition = point, hitNormal = n.sqrMagnitude > 0f ? n.normalized : Vector3.up, distanceSqr = d2 };
            }
            var hits = nearest.Values.OrderBy(h => h.distanceSqr).ToArray();
            foreach (var hit in hits)
            {
                float d = Mathf.Sqrt(hit.distanceSqr);
                float scale = falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp01(d / radius)
                    : falloffModel == FalloffModel.SweetSpot ? (d > radius * 0.5f ? 0.25f : 1f) : 1f;
                var info = new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage * scale, crit = crit, position = hit.hitPosition,
                    force = hit.hitNormal * baseForce * scale + bonusForce, procChainMask = procChainMask, procCoefficient = procCoefficient,
                    damageType = damageType, damageColorIndex = damageColorIndex, canRejectForce = canRejectForce,
                };
                info.ModifyDamageInfo(hit.hurtBox.damageModifier);
                if (impactEffect) EffectManager.SimpleImpactEffect(impactEffect, hit.hitPosition, hit.hitNormal, true);
                AttackFilter.Deliver(info, hit.hurtBox.healthComponent);
            }
            return new Result { hitCount = hits.Length, hitPoints = hits };
        }
    }

    /// <summary>Finds target hurt boxes (bullseyes) by team, distance, angle and line of sight.</summary>
    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle, DistanceAndAngle }
        public CharacterBody viewer;
        public Vector3 searchOrigin, searchDirection;
        public float minDistanceFilter, maxDistanceFilter = float.PositiveInfinity, minAngleFilter, maxAngleFilter = 180f;
        public TeamMask teamMaskFilter = TeamMask.all;
        public bool filterByLoS = true, filterByDistinctEntity;
        public QueryTriggerInteraction queryTriggerInteraction;
        public SortMode sortMode = SortMode.Distance;
        List<(HurtBox hurt, float distance, float angle)> candidates = new List<(HurtBox, float, float)>();

        public void RefreshCandidates()
        {
            candidates.Clear();
            var seen = new HashSet<HealthComponent>();
            foreach (var hurt in HurtBox.Live())
            {
                if (!hurt.isBullseye || !teamMaskFilter.HasTeam(hurt.teamIndex)) continue;
                var to = hurt.transform.position - searchOrigin;
                float distance = to.magnitude;
                if (distance < minDistanceFilter || distance > maxDistanceFilter) continue;
                float angle = searchDirection.sqrMagnitude > 0f && distance > 0f ? Vector3.Angle(searchDirection, to) : 0f;
                if (angle < minAngleFilter || angle > maxAngleFilter) continue;
                if (filterByLoS && distance > 0f && Physics.Raycast(searchOrigin, to / distance, out var block, distance, LayerIndex.world.mask, queryTriggerInteraction)
                    && block.distance < distance - 0.05f) continue;
                if (filterByDistinctEntity && !seen.Add(hurt.healthComponent)) continue;
                candidates.Add((hurt, distance, angle));
            }
            if (sortMode == SortMode.Distance) candidates = candidates.OrderBy(c => c.distance).ToList();
            else if (sortMode == SortMode.Angle) candidates = candidates.OrderBy(c => c.angle).ToList();
            else if (sortMode == SortMode.DistanceAndAngle) candidates = candidates.OrderBy(c => c.distance * c.angle).ToList();
        }
        public void FilterOutGameObject(GameObject gameObject) => candidates.RemoveAll(c => c.hurt.healthComponent && c.hurt.healthComponent.gameObject == gameObject);
        public IEnumerable<HurtBox> GetResults() => candidates.Select(c => c.hurt).ToArray();
        public void GetResults(List<HurtBox> dest) { dest.AddRange(candidates.Select(c => c.hurt)); }
    }

    /// <summary>What an effect is told: where, which way, how big, and a few generic values.</summary>
    public class EffectData
    {
        public Vector3 origin, start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Color32 color = new Color32(255, 255, 255, 255);
        public bool genericBool;
        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    /// <summary>On an effect prefab: the data the effect was spawned with.</summary>
    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
        public bool applyScale;
    }

    /// <summary>Spawns effects: a copy of the prefab at the data's origin, holding the data. Counts what it spawned.</summary>
    public static class EffectManager
    {
        public static int spawnCount { get; private set; }
        public static GameObject lastSpawnedPrefab { get; private set; }
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            spawnCount++; lastSpawnedPrefab = effectPrefab;
            var copy = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            var component = copy.GetComponent<EffectComponent>();
            if (component)
            {
                component.effectData = effectData.Clone();
                if (component.applyScale) copy.transform.localScale = Vector3.one * effectData.scale;
            }
        }
        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit) =>
            SpawnEffect(effectPrefab, new EffectData { origin = hitPos, rotation = normal.sqrMagnitude > 0f ? Quaternion.LookRotation(normal) : Quaternion.identity }, transmit);
    }
}
