using R2API;
using RoR2;
using System;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;
using System.Linq;
using RoR2.CharacterAI;
using RoR2.Navigation;

namespace Sysavan.Gartatia.Integration {
    // Steers a contract body that is fleeing (kite the owner) or being recalled (shade walks back home).
    public sealed class ContractActor : MonoBehaviour {
        internal CharacterBody Body;
        private CharacterMaster owner;
        private Vector3 destination;
        private BaseAI[] ai = Array.Empty<BaseAI>();
        private bool[] enabledAI = Array.Empty<bool>();
        private bool fleeing, mirror;
        internal float Speed, Damage;
        private ShadeRoaming shade;          // none of this is sticky — the AI and pylon return
        private bool shadeEnabled;
        internal bool Arrived => Vector3.Distance(Body.footPosition, destination) < 3f;
        // never route across empty air
        private readonly Queue<Vector3> route = new Queue<Vector3>();
        private float dashAt, routeAt;

        // the command overrides the AI: fleeing kites, mirror traces the boss
        internal static ContractActor Attach(CharacterBody body, CharacterMaster owner, Vector3 destination,
            bool flee, bool mirror, float speed, float damage) {
            var actor = body.gameObject.AddComponent<ContractActor>();
            actor.Body = body; actor.owner = owner; actor.destination = destination; actor.fleeing = flee; actor.mirror = mirror;
            actor.Speed = speed; actor.Damage = damage;
            body.MarkAllStatsDirty();   // without this the stat coefficients only land
                                        // when something else happens to dirty the body
            if (flee || mirror || body.baseNameToken == "SYSAVAN_SHADE_NAME") {
                // the body's own AI and the pylon shade do the thinking — disable and restore
                actor.ai = body.master ? body.master.GetComponents<BaseAI>() : Array.Empty<BaseAI>();
                // Snapshot taken in the same order as ai; OnDestroy restores each flag by index,
                // so the two arrays must stay parallel.
                actor.enabledAI = actor.ai.Select(x => x.enabled).ToArray();
                foreach (BaseAI b in actor.ai) b.enabled = false;
                actor.shade = body.master ? body.master.GetComponent<ShadeRoaming>() : null;
                if (actor.shade) { actor.shadeEnabled = actor.shade.enabled; actor.shade.enabled = false; }
            }
            return actor;
        }

        private void FixedUpdate() {
            if (!NetworkServer.active || !ContractEvents.Live(Body) || !owner || !ContractEvents.Live(owner.GetBody())) return;
            // With neither flag set and no shade found, nothing is steered and only the stat
            // bonuses apply.
            if (!fleeing && !mirror && !shade) return;
            Vector3 mark = mirror ? owner.GetBody().footPosition : destination;
            // Height is dropped so a ledge above or below the mark doesn't keep the body walking.
            var toward = mark - Body.footPosition; toward.y = 0f;
            if (!Body.inputBank || !Body.characterMotor) return;
            if (mirror) {                                              // follow the boss and cast when close
                Body.inputBank.aimDirection = (owner.GetBody().corePosition - Body.corePosition).normalized;
                Body.inputBank.skill1.PushState(toward.magnitude < 5f);
            }
            if (toward.magnitude < 2f) { Body.inputBank.moveVector = Vector3.zero; } else {
                // The straight-line probe reaches at most 3 units ahead, e.g. 10 units from the
                // mark it tests the first 3.
                Vector3 ahead = Body.footPosition + toward.normalized * Mathf.Min(3f, toward.magnitude);
                if (ShadeRoaming.TryRoute(Body.footPosition, ahead, out _)) {
                    Body.inputBank.moveVector = toward.normalized;
                    route.Clear();
                } else {
                    // re-path once a second, never drive at empty air
                    if (Time.time >= routeAt) {
                        // Re-pathing is throttled to once per second.
                        routeAt = Time.time + 1f;
                        route.Clear();
                        foreach (Vector3 p in Path(Body.footPosition, mark)) route.Enqueue(p);
                    }
                    while (route.Count > 0 && Vector3.Distance(Body.footPosition, route.Peek()) < 1.5f) route.Dequeue();
                    Vector3 next = route.Count > 0 ? route.Peek() : Body.footPosition;
                    // With no waypoint, or one that can't be routed to directly, the body stands
                    // still.
                    Body.inputBank.moveVector = (route.Count > 0 && ShadeRoaming.TryRoute(Body.footPosition, next, out _))
                        ? ((next - Body.footPosition).normalized) : Vector3.zero;
                }
                // mirror closes a mid-range gap with a short dash along a routable line
                if (mirror && Time.time >= dashAt && toward.magnitude > 6f && toward.magnitude < 16f
                    && ShadeRoaming.TryRoute(Body.footPosition, ahead, out _)) {
                    dashAt = Time.time + 8f;
                    // Inside the 6–16 gate toward.magnitude - 4 is always above 2, so every dash
                    // is 2 units, at most once per 8 seconds.
                    Body.characterMotor.rootMotion += toward.normalized * Mathf.Min(2f, toward.magnitude - 4f);   // one step, never walls
                }
            }
        }

        // breadth-first search over the ground node graph
        private static IEnumerable<Vector3> Path(Vector3 start, Vector3 goal) {
            var graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (!graph) yield break;
            var s = graph.FindClosestNode(start, HullClassification.Human, 20f);
            var g = graph.FindClosestNode(goal, HullClassification.Human, 20f);
            if (!s.isValid || !g.isValid) yield break;
            var back = new Dictionary<NodeGraph.NodeIndex, NodeGraph.NodeIndex>();   // node → where it came from
            var seen = new HashSet<NodeGraph.NodeIndex> { s };
            var q = new Queue<NodeGraph.NodeIndex>(); q.Enqueue(s);
            // The search stops once the goal node is seen or 4096 nodes are visited; past that cap
            // no path is returned.
            while (q.Count > 0 && seen.Count < 4096 && !seen.Contains(g)) {
                foreach (var link in graph.GetActiveNodeLinks(q.Dequeue())) {
                    if (!graph.IsLinkSuitableForHull(link, HullClassification.Human)) continue;
                    var other = graph.GetLinkEndNode(link);
                    if (other.isValid && seen.Add(other)) { back[other] = graph.GetLinkStartNode(link); q.Enqueue(other); }
                }
            }
            // An unreached goal yields an empty path, which leaves the body standing still.
            if (!seen.Contains(g)) yield break;
            var stack = new Stack<Vector3>();
            // Walks back from goal to start; the start node itself is not pushed, and popping from
            // the stack yields waypoints start-first.
            for (var at = g; !at.Equals(s) && back.TryGetValue(at, out var prev); at = prev)
                if (graph.GetNodePosition(at, out var p)) stack.Push(p);
            foreach (var p in stack) yield return p;
        }

        internal static void Stats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args) {
            var c = body.GetComponent<ContractActor>();
            // Both values add to the multipliers, e.g. Speed 0.5 gives +50% move speed.
            if (c) { args.moveSpeedMultAdd += c.Speed; args.damageMultAdd += c.Damage; }
        }

        private void OnDestroy() {
            // Components destroyed in the meantime are skipped.
            for (int i = 0; i < ai.Length; i++) if (ai[i]) ai[i].enabled = enabledAI[i];   // the AI and pylon resume
            if (shade) shade.enabled = shadeEnabled;
            if (Body) {
                Body.MarkAllStatsDirty();   // speed/damage snap back
                // release the inputs this component was driving
                if (Body.inputBank && (fleeing || mirror || shade)) { Body.inputBank.moveVector = Vector3.zero; Body.inputBank.skill1.PushState(false); }
            }
        }
    }
}
