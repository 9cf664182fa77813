namespace Zenlavia.Discovery;

/// <summary>What a node in the topology graph represents.</summary>
public enum TopologyNodeKind
{
    /// <summary>A network gateway the discovered subnets hang off.</summary>
    Gateway,

    /// <summary>A network the discovered devices were grouped into by <c>Device.Network</c>.</summary>
    Subnet,

    /// <summary>A single discovered device.</summary>
    Device,
}

/// <summary>Whether a graph node is believed to be reachable.</summary>
public enum NodeStatus
{
    /// <summary>Reachability is unknown — the underlying data did not say.</summary>
    Unknown,

    /// <summary>The node responded.</summary>
    Online,

    /// <summary>The node did not respond.</summary>
    Offline,
}

/// <summary>One node of a discovery topology graph, positioned by <see cref="TopologyBuilder"/>.</summary>
/// <param name="Id">Stable, unique identifier for the node within the graph.</param>
/// <param name="Kind">What the node represents.</param>
/// <param name="Label">Text the UI shows on the node.</param>
/// <param name="X">Horizontal position produced by the deterministic hub-and-spoke layout.</param>
/// <param name="Y">Vertical position produced by the deterministic hub-and-spoke layout.</param>
public sealed record TopologyNode(
    string Id,
    TopologyNodeKind Kind,
    string Label,
    NodeStatus Status,
    double X,
    double Y,
    long? DeviceId);

/// <summary>One connection between two <see cref="TopologyNode"/>s, by node id.</summary>
public sealed record TopologyEdge(string FromId, string ToId);

/// <summary>
/// The discovery-tree data model of P3 slice 8: the saved inventory rendered as a
/// topology graph — each <see cref="Zenlavia.Core.Device.Network"/> subnet is a subnet node,
/// each device is a node under that subnet, and the <see cref="Zenlavia.Core.Device.Gateway"/>
/// named by a subnet's devices becomes a gateway node with an edge from the subnet node.
/// Node positions are computed deterministically by <see cref="TopologyBuilder"/>.
/// </summary>
/// <param name="Nodes">Every node of the graph.</param>
/// <param name="Edges">Every edge of the graph.</param>
public sealed record TopologyGraph(
    IReadOnlyList<TopologyNode> Nodes,
    IReadOnlyList<TopologyEdge> Edges);
