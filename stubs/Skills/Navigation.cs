// A stand-in for the host, not the host: the navigation node graphs of a stage and hull sizes. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum HullClassification { Human, Golem, BeetleQueen, Count }
    [Flags] public enum HullMask { None = 0, Human = 1, Golem = 2, BeetleQueen = 4 }
}

namespace RoR2.Navigation
{
    /// <summary>Marks where a stage's node graph came from; only its graph kinds are used.</summary>
    public class MapNodeGroup : MonoBehaviour
    {
        public enum GraphType { Ground, Air, Rail }
    }

    /// <summary>
    /// Nodes (points) joined by links (one-way; AddLink makes both ways by default) that hulls may
    /// use. The host part fills a graph with AddNode/AddLink and hands it to SceneInfo.
    /// </summary>
    public class NodeGraph : ScriptableObject
    {
        [Serializable] public struct NodeIndex : IEquatable<NodeIndex>
        {
            public int nodeIndex;
            public NodeIndex(int nodeIndex) { this.nodeIndex = nodeIndex; }
            public static readonly NodeIndex invalid = new NodeIndex(-1);
            public bool isValid => nodeIndex >= 0;
            public bool Equals(NodeIndex other) => nodeIndex == other.nodeIndex;
            public override bool Equals(object obj) => obj is NodeIndex o && Equals(o);
            public override int GetHashCode() => nodeIndex;
            public static bool operator ==(NodeIndex a, NodeIndex b) => a.nodeIndex == b.nodeIndex;
            public static bool operator !=(NodeIndex a, NodeIndex b) => a.nodeIndex != b.nodeIndex;
            public override string ToString() => "Node" + nodeIndex;
        }
        [Serializable] public struct LinkIndex : IEquatable<LinkIndex>
        {
            public int linkIndex;
            public static readonly LinkIndex invalid = new LinkIndex { linkIndex = -1 };
            public bool Equals(LinkIndex other) => linkIndex == other.linkIndex;
            public override bool Equals(object obj) => obj is LinkIndex o && Equals(o);
            public override int GetHashCode() => linkIndex;
        }
        [Serializable] public struct Node { public Vector3 position; public HullMask forbiddenHulls; public bool enabled; }
        [Serializable] public struct Link { public NodeIndex nodeIndexA, nodeIndexB; public float distanceScore; public HullMask hullMask; public bool enabled; }

        public List<Node> nodes = new List<Node>();
        public List<Link> links = new List<Link>();

        public NodeIndex AddNode(Vector3 position, HullMask forbiddenHulls = HullMask.None)
        {
            nodes.Add(new Node { position = position, forbiddenHulls = forbiddenHulls, enabled = true });
            return new NodeIndex(nodes.Count - 1);
        }
        public LinkIndex AddLink(NodeIndex a, NodeIndex b, bool bothWays = true, HullMask hullMask = HullMask.Human | HullMask.Golem | HullMask.BeetleQueen)
        {
            if (!Has(a) || !Has(b)) return LinkIndex.invalid;
            float d = Vector3.Distance(nodes[a.nodeIndex].position, nodes[b.nodeIndex].position);
            links.Add(new Link { nodeIndexA = a, nodeIndexB = b, distanceScore = d, hullMask = hullMask, enabled = true });
            var first = new LinkIndex { linkIndex = links.Count - 1 };
            if (bothWays) links.Add(new Link { nodeIndexA = b, nodeIndexB = a, distanceScore = d, hullMask = hullMask, enabled = true });
            return first;
        }
        public void Clear() { nodes.Clear(); links.Clear(); }

        bool Has(NodeIndex i) => i.nodeIndex >= 0 && i.nodeIndex < nodes.Count;
        bool Has(LinkIndex i) => i.linkIndex >= 0 && i.linkIndex < links.Count;
        static HullMask Mask(HullClassification hull) => (HullMask)(1 << (int)hull);
        bool Usable(int node, HullMask mask) => nodes[node].enabled && (nodes[node].forbiddenHulls & mask) == 0;

        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            bool ok = Has(nodeIndex); position = ok ? nodes[nodeIndex.nodeIndex].position : Vector3.zero; return ok;
        }
        /// <summary>The usable node nearest to a position, within maxDistance; invalid when none.</summary>
        public NodeIndex FindClosestNode(Vector3 position, HullClassification hullClassification, float maxDistance = float.PositiveInfinity)
        {
            var mask = Mask(hullClassification); int best = -1; float bestD = maxDistance * maxDistance;
            for (int i = 0; i < nodes.Count; i++)
            {
                if (!Usable(i, mask)) continue;
                float d = (nodes[i].position - position).sqrMagnitude;
                if (d <= bestD) { bestD = d; best = i; }
            }
            return new NodeIndex(best);
        }
        /// <summary>The enabled links leaving a node.</summary>
        public List<LinkIndex> GetActiveNodeLinks(NodeIndex nodeIndex)
        {
            var result = new List<LinkIndex>();
            if (!Has(nodeIndex) || !nodes[nodeIndex.nodeIndex].enabled) return result;
            for (int i = 0; i < links.Count; i++)
                if (links[i].enabled && links[i].nodeIndexA == nodeIndex) result.Add(new LinkIndex { linkIndex = i });
            return result;
        }
        public bool IsLinkSuitableForHull(LinkIndex linkIndex, HullClassification hullClassification) => IsLinkSuitableForHull(linkIndex, Mask(hullClassification));
        public bool IsLinkSuitableForHull(LinkIndex linkIndex, HullMask hullMask)
        {
            if (!Has(linkIndex)) return false;
            var l = links[linkIndex.linkIndex];
            return l.enabled && (l.hullMask & hullMask) == hullMask && Usable(l.nodeIndexB.nodeIndex, hullMask);
        }
        public NodeIndex GetLinkStartNode(LinkIndex linkIndex) => Has(linkIndex) ? links[linkIndex.linkIndex].nodeIndexA : NodeIndex.invalid;
        public NodeIndex GetLinkEndNode(LinkIndex linkIndex) => Has(linkIndex) ? links[linkIndex.linkIndex].nodeIndexB : NodeIndex.invalid;
    }
}
