// A stand-in for the host, not the host: the navigation node graphs of a stage and hull sizes. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum HullClassification { Human, Golem, BeetleQueen }
}

namespace RoR2.Navigation
{
    /// <summary>Marks where a stage's node graph came from; only its graph kinds are used.</summary>
    public class MapNodeGroup : MonoBehaviour
    {
        public enum GraphType { Ground, Air }
    }

    /// <summary>
    /// Nodes (points) joined by links (one-way; AddLink makes both ways by default). Every hull may
    /// use every node and link. The host part fills a graph with AddNode/AddLink and hands it to SceneInfo.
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
        }
        [Serializable] public struct LinkIndex
        {
            public int linkIndex;
            public static readonly LinkIndex invalid = new LinkIndex { linkIndex = -1 };
        }
        [Serializable] public struct Node { public Vector3 position; }
        [Serializable] public struct Link { public NodeIndex nodeIndexA, nodeIndexB; }

        public List<Node> nodes = new List<Node>();
        public List<Link> links = new List<Link>();

        public NodeIndex AddNode(Vector3 position)
        {
            nodes.Add(new Node { position = position });
            return new NodeIndex(nodes.Count - 1);
        }
        public LinkIndex AddLink(NodeIndex a, NodeIndex b, bool bothWays = true)
        {
            if (!Has(a) || !Has(b)) return LinkIndex.invalid;
            links.Add(new Link { nodeIndexA = a, nodeIndexB = b });
            var first = new LinkIndex { linkIndex = links.Count - 1 };
            if (bothWays) links.Add(new Link { nodeIndexA = b, nodeIndexB = a });
            return first;
        }

        bool Has(NodeIndex i) => i.nodeIndex >= 0 && i.nodeIndex < nodes.Count;
        bool Has(LinkIndex i) => i.linkIndex >= 0 && i.linkIndex < links.Count;

        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            bool ok = Has(nodeIndex); position = ok ? nodes[nodeIndex.nodeIndex].position : Vector3.zero; return ok;
        }
        /// <summary>The node nearest to a position, within maxDistance; invalid when none.</summary>
        public NodeIndex FindClosestNode(Vector3 position, HullClassification hullClassification, float maxDistance = float.PositiveInfinity)
        {
            int best = -1; float bestD = maxDistance * maxDistance;
            for (int i = 0; i < nodes.Count; i++)
            {
                float d = (nodes[i].position - position).sqrMagnitude;
                if (d <= bestD) { bestD = d; best = i; }
            }
            return new NodeIndex(best);
        }
        /// <summary>The links leaving a node.</summary>
        public List<LinkIndex> GetActiveNodeLinks(NodeIndex nodeIndex)
        {
            var result = new List<LinkIndex>();
            for (int i = 0; i < links.Count; i++)
                if (links[i].nodeIndexA == nodeIndex) result.Add(new LinkIndex { linkIndex = i });
            return result;
        }
        public bool IsLinkSuitableForHull(LinkIndex linkIndex, HullClassification hullClassification) => Has(linkIndex);
        public NodeIndex GetLinkStartNode(LinkIndex linkIndex) => Has(linkIndex) ? links[linkIndex.linkIndex].nodeIndexA : NodeIndex.invalid;
        public NodeIndex GetLinkEndNode(LinkIndex linkIndex) => Has(linkIndex) ? links[linkIndex.linkIndex].nodeIndexB : NodeIndex.invalid;
    }
}
