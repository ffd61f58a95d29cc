/*
 * Locates and validates the point a reaper skill reaches for. Select casts the aim ray up to 45
 * units and takes the nearest live enemy hurtbox or world surface, and Reachable checks range and
 * line of sight from the caster's core. Write and Read serialize the anchor so that every copy of
 * a skill state shares the point the authority chose. The two methods must keep the same field
 * order.
 */
namespace Sysavan.Gartatia.Integration;

using System;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// The default value has Valid false; Enemy is set only when the anchor is on an enemy hurtbox, and
/// it stays empty for a surface hit.
/// </summary>
internal struct ReaperAnchor
{
    internal const float Range = 45f;
    internal bool Valid;
    internal Vector3 Point;
    internal Vector3 Normal;
    internal HurtBoxReference Enemy;
    internal HurtBox HurtBox => this.Enemy.ResolveHurtBox();

    internal static ReaperAnchor Select(Ray ray, GameObject caster, TeamIndex team)
    {
        // Hits are sorted by distance and trigger colliders are included, so the first qualifying
        // hit wins.
        foreach (RaycastHit hit in Physics.RaycastAll(ray, Range, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
        {
            if (!hit.collider)
            {
                continue;
            }
            HurtBox hurt = hit.collider.GetComponent<HurtBox>();
            if (hurt)
            {
                HealthComponent health = hurt.healthComponent;
                // A dead, teamless or self-owned hurtbox, or one of a non-enemy team, is passed
                // over, so the ray goes on through it to whatever lies behind.
                if (!health || !health.alive || health.gameObject == caster || !health.body || !health.body.teamComponent)
                {
                    continue;
                }
                TeamMask enemies = TeamMask.GetEnemyTeams(team);
                if (!enemies.HasTeam(health.body.teamComponent.teamIndex))
                {
                    continue;
                }
                return new ReaperAnchor { Valid = true, Point = hit.point, Normal = hit.normal, Enemy = HurtBoxReference.FromHurtBox(hurt) };
            }
            // Tests the collider's layer bit against the world mask; colliders on other layers
            // without a hurtbox are skipped. A miss on everything returns the default, invalid
            // anchor.
            if ((LayerIndex.world.mask & (1 << hit.collider.gameObject.layer)) != 0)
            {
                return new ReaperAnchor { Valid = true, Point = hit.point, Normal = hit.normal };
            }
        }
        return default;
    }

    /// <summary>
    /// Rejects invalid or non-finite anchors and normals whose squared length exceeds 1.01. With
    /// followEnemy set on an enemy anchor, the enemy must still be alive and hostile, and its
    /// current position becomes the target. The 48-unit limit is looser than Range. A world hit
    /// within 0.2 of the target still counts, so a 30-unit offset blocked at 29.85 passes.
    /// </summary>
    internal bool Reachable(CharacterBody caster, bool followEnemy)
    {
        if (!this.Valid || !caster || !caster.teamComponent || !Finite(this.Point) || !Finite(this.Normal) || this.Normal.sqrMagnitude > 1.01f)
        {
            return false;
        }
        HurtBox hurt = this.HurtBox;
        if (followEnemy && this.Enemy.rootObject && (!hurt || !hurt.healthComponent || !hurt.healthComponent.alive || !hurt.healthComponent.body || !hurt.healthComponent.body.teamComponent || !TeamMask.GetEnemyTeams(caster.teamComponent.teamIndex).HasTeam(hurt.healthComponent.body.teamComponent.teamIndex)))
        {
            return false;
        }
        Vector3 target = followEnemy && hurt ? hurt.transform.position : this.Point;
        Vector3 offset = target - caster.corePosition;
        if (!Finite(target) || offset.sqrMagnitude > 48f * 48f)
        {
            return false;
        }
        return !Physics.Raycast(caster.corePosition, offset.normalized,
            out RaycastHit hit, offset.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ||
            hit.distance >= offset.magnitude - 0.2f;
    }

    internal static bool Finite(Vector3 v) => !(float.IsNaN(v.x) || float.IsInfinity(v.x) || float.IsNaN(v.y) || float.IsInfinity(v.y) || float.IsNaN(v.z) || float.IsInfinity(v.z));

    internal void Write(NetworkWriter w)
    {
        // Field order here must match Read exactly.
        w.Write(this.Valid);
        w.Write(this.Point);
        w.Write(this.Normal);
        this.Enemy.Write(w);
    }

    internal void Read(NetworkReader r)
    {
        this.Valid = r.ReadBoolean();
        this.Point = r.ReadVector3();
        this.Normal = r.ReadVector3();
        this.Enemy.Read(r);
    }
}
