// A stand-in for the host, not the host: hit and hurt boxes, melee and blast attacks, target searches and effects. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum AttackerFiltering { NeverHitSelf }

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
        public enum DamageModifier { Normal, Weak }
        static readonly List<HurtBox> s_Enabled = new List<HurtBox>();

        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye, isSniperTarget;
        public DamageModifier damageModifier;
        public short indexInGroup = -1;
        public Collider collider => GetComponent<Collider>();
        public TeamIndex teamIndex => healthComponent && healthComponent.body && healthComponent.body.teamComponent ? healthComponent.body.teamComponent.teamIndex : TeamIndex.None;
        /// <summary>The point of this hurt box nearest to a position (its collider's surface, or its position).</summary>
        public Vector3 ClosestPoint(Vector3 position) { var c = collider; return c ? c.ClosestPoint(position) : transform.position; }

        void OnEnable() { if (!s_Enabled.Contains(this)) s_Enabled.Add(this); }
        void OnDisable() { s_Enabled.Remove(this); }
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
    public struct HurtBoxReference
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
            int i = hurtBoxIndexPlusOne - 1;
            return group && group.hurtBoxes != null && i < group.hurtBoxes.Length ? group.hurtBoxes[i] : null;
        }
        public void Write(NetworkWriter writer) { writer.Write(rootObject); writer.Write(hurtBoxIndexPlusOne); }
        public void Read(NetworkReader reader) { rootObject = reader.ReadGameObject(); hurtBoxIndexPlusOne = reader.ReadByte(); }
    }

    static class AttackFilter
    {
        /// <summary>Whether an attack of this team may hit the victim (never its attacker).</summary>
        internal static bool Passes(HealthComponent victim, GameObject attacker, TeamIndex team)
        {
            if (!victim || attacker && victim.gameObject == attacker) return false;
            return FriendlyFireManager.ShouldDirectHitProceed(victim, team);
        }
        internal static void Deliver(DamageInfo info, HealthComponent victim)
        {
            victim.TakeDamage(info);
            GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject);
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
        public float damage, procCoefficient;
        public bool isCrit;
        public HitBoxGroup hitBoxGroup;
        public DamageTypeCombo damageType;
        public readonly List<HealthComponent> ignoredHealthComponentList = new List<HealthComponent>();

        /// <summary>Hits what is inside the hit boxes now; true when anything was hit.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Fire(List<HurtBox> hitResults = null)
        {
            if (!hitBoxGroup || hitBoxGroup.hitBoxes == null) return false;
            var boxes = hitBoxGroup.hitBoxes.Where(b => b && b.gameObject.activeInHierarchy).ToArray();
            var hits = new List<(HurtBox hurt, Vector3 point)>();
            foreach (var hurt in HurtBox.Live())
            {
                var victim = hurt.healthComponent;
                if (ignoredHealthComponentList.Contains(victim) || hits.Any(h => h.hurt.healthComponent == victim)) continue;
                if (!AttackFilter.Passes(victim, attacker, teamIndex)) continue;
                foreach (var box in boxes)
                {
                    var point = hurt.ClosestPoint(box.transform.position);
                    if (box.Contains(point)) { hits.Add((hurt, point)); break; }
                }
            }
            foreach (var (hurt, point) in hits)
            {
                var victim = hurt.healthComponent;
                ignoredHealthComponentList.Add(victim);
                var info = new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = damage, crit = isCrit, position = point,
                    procCoefficient = procCoefficient, damageType = damageType,
                };
                AttackFilter.Deliver(info, victim);
            }
            return hits.Count > 0;
        }
    }

    /// <summary>A sphere of damage: every enemy body with a hurt box within the radius is hit once.</summary>
    public class BlastAttack
    {
        public enum FalloffModel { None }
        public struct HitPoint { public HurtBox hurtBox; public Vector3 hitPosition, hitNormal; public float distanceSqr; }

        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public AttackerFiltering attackerFiltering;
        public Vector3 position;
        public float radius, baseDamage, baseForce, procCoefficient;
        public FalloffModel falloffModel;
        public bool crit;
        public DamageTypeCombo damageType;

        public void Fire()
        {
            var nearest = new Dictionary<HealthComponent, HitPoint>();
            foreach (var hurt in HurtBox.Live())
            {
                var victim = hurt.healthComponent;
                if (!AttackFilter.Passes(victim, attacker, teamIndex)) continue;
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
                var info = new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage, crit = crit, position = hit.hitPosition,
                    force = hit.hitNormal * baseForce, procCoefficient = procCoefficient, damageType = damageType,
                };
                AttackFilter.Deliver(info, hit.hurtBox.healthComponent);
            }
        }
    }

    /// <summary>Finds target hurt boxes (bullseyes) by team, distance and line of sight, nearest first.</summary>
    public class BullseyeSearch
    {
        public CharacterBody viewer;
        public Vector3 searchOrigin, searchDirection;
        public float maxDistanceFilter, maxAngleFilter;
        public TeamMask teamMaskFilter;
        public bool filterByLoS;
        List<(HurtBox hurt, float distance)> candidates = new List<(HurtBox, float)>();

        public void RefreshCandidates()
        {
            candidates.Clear();
            foreach (var hurt in HurtBox.Live())
            {
                if (!hurt.isBullseye || !teamMaskFilter.HasTeam(hurt.teamIndex)) continue;
                var to = hurt.transform.position - searchOrigin;
                float distance = to.magnitude;
                if (distance > maxDistanceFilter) continue;
                if (filterByLoS && distance > 0f && Physics.Raycast(searchOrigin, to / distance, out var block, distance, LayerIndex.world.mask)
                    && block.distance < distance - 0.05f) continue;
                candidates.Add((hurt, distance));
            }
            candidates = candidates.OrderBy(c => c.distance).ToList();
        }
        public IEnumerable<HurtBox> GetResults() => candidates.Select(c => c.hurt).ToArray();
        public void GetResults(List<HurtBox> dest) { dest.AddRange(candidates.Select(c => c.hurt)); }
    }

    /// <summary>What an effect is told: where, from where, how big, and a generic flag.</summary>
    public class EffectData
    {
        public Vector3 origin, start;
        public float scale;
        public bool genericBool;
    }

    /// <summary>On an effect prefab: the data the effect was spawned with.</summary>
    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
    }

    /// <summary>Spawns effects: a copy of the prefab at the data's origin, holding the data.</summary>
    public static class EffectManager
    {
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            var copy = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, Quaternion.identity);
            var component = copy.GetComponent<EffectComponent>();
            if (component) component.effectData = effectData;
        }
    }
}
