/*
 * A server-side taunt. Every 0.75 s it finds enemies within 24 m that this body can see and
 * redirects any whose AI targets the owner, this body or nothing. Each redirected AI's prior
 * target is kept in previous, and an AI missing from a scan is handed back. All are released when
 * the body or owner dies, the owner is no longer Gartatia or is beyond 15 m, or the component is
 * disabled.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace Sysavan.Gartatia.Integration;

public sealed class ColinTankGuard:MonoBehaviour
{
    readonly BullseyeSearch search=new BullseyeSearch();
    readonly List<HurtBox> nearby=new List<HurtBox>();
    readonly Dictionary<BaseAI,GameObject?> previous=new Dictionary<BaseAI,GameObject?>();
    readonly HashSet<BaseAI> visible=new HashSet<BaseAI>();
    readonly List<BaseAI> released=new List<BaseAI>();
    CharacterBody body=null!; CharacterBody? owner; float nextScan;

    internal static void Bind(CharacterBody body,CharacterBody owner)
    {var guard=body.GetComponent<ColinTankGuard>();if(!guard)guard=body.gameObject.AddComponent<ColinTankGuard>();guard.body=body;guard.owner=owner;}

    internal void FixedUpdate()
    {
        if(!NetworkServer.active||!ContractEvents.Live(body)||!ContractEvents.Live(owner)||!GartatiaProgressionRuntime.IsGartatia(owner)){ReleaseAll();return;}
        // While the run is paused, scans are skipped but current redirections stay.
        if(!Run.instance||Run.instance!.isRunStopwatchPaused||Time.time<nextScan)return;
        nextScan=Time.time+.75F;
        if(Vector3.Distance(body.corePosition,owner!.corePosition)>15F){ReleaseAll();return;}
        search.viewer=body;search.teamMaskFilter=TeamMask.GetEnemyTeams(body.teamComponent.teamIndex);search.searchOrigin=body.corePosition;
        // The 180-degree angle filter makes the search all-round, so the direction has no effect.
        search.searchDirection=Vector3.forward;search.maxDistanceFilter=24F;search.maxAngleFilter=180F;search.filterByLoS=true;
        nearby.Clear();visible.Clear();search.RefreshCandidates();search.GetResults(nearby);
        foreach(var part in nearby){
            var target=part&&part.healthComponent?part.healthComponent.body:null;
            if(!ContractEvents.Live(target)||!GartatiaProgressionRuntime.Hostile(body,target)||!target!.master)continue;
            var ai=target.master.GetComponent<BaseAI>();
            if(!ai||!ai.enabled||ai.currentEnemy==null)continue;
            var old=ai.currentEnemy.gameObject;
            // AIs that target anything else are left alone.
            if(old&&old!=owner!.gameObject&&old!=body.gameObject)continue;
            // Skips duplicates when several hurtboxes belong to the same AI.
            if(!visible.Add(ai))continue;
            // An AI already aimed at this body without a record is not taken over, since there
            // would be no prior target to restore.
            if(!previous.ContainsKey(ai)){if(old==body.gameObject)continue;previous.Add(ai,old);}
            ai.currentEnemy.gameObject=body.gameObject;ai.enemyAttention=Mathf.Max(ai.enemyAttention,1.5F);
        }
        released.Clear();
        // Released AIs are collected first because previous can't be changed while it is being
        // enumerated.
        foreach(var kv in previous)if(!visible.Contains(kv.Key))released.Add(kv.Key);
        foreach(var ai in released){Release(ai,previous[ai]);previous.Remove(ai);}
    }

    void Release(BaseAI ai,GameObject? target)
    {
        if(!ai||!body||ai.currentEnemy==null||ai.currentEnemy.gameObject!=body.gameObject)return;
        // Only an AI still aimed at this body is changed. It gets its old target back while the
        // owner is live, and no target otherwise.
        ai.currentEnemy.gameObject=target&&ContractEvents.Live(owner)?target:null;
        ai.enemyAttention=0;
    }

    void ReleaseAll(){foreach(var kv in previous)Release(kv.Key,kv.Value);previous.Clear();}

    internal void Stop(){ReleaseAll();owner=null;body=null!;}
    /// <summary>
    /// Disabling releases everything and drops both references, so Bind must run again before the
    /// guard acts.
    /// </summary>
    void OnDisable(){Stop();}
}
