/*
 * Indexes a set of field nodes by path so that callers can resolve a path to a node and list the
 * leaf fields under any path. The constructor sorts the nodes ordinally and builds a path lookup.
 * It marks every path that has a descendant node. Nodes with no descendants count as leaves, and
 * so do scalar, dictionary and opaque nodes even when they have descendants. Each leaf is then
 * filed under its own path and every ancestor path, so that LeavesUnder is usually one dictionary
 * lookup. TryResolve falls back to the nearest existing ancestor only when that ancestor is a
 * dictionary or opaque node, and LeavesUnder reuses that fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson.Serialization;

namespace ObvaRen.Data.Authorization;

/// <summary>
/// An in-memory <see cref="IEntitySchema"/> built by running a driver <see cref="BsonClassMap"/>
/// through <see cref="ClassMapSchemaGenerator"/>. See that type for the schema model.
///
/// Immutable after construction.
/// </summary>
public sealed class ClassMapEntitySchema : IEntitySchema
{
    private readonly FieldNode[] _nodes;
    private readonly Dictionary<string, FieldNode> _byPath;
    private readonly Dictionary<string, FieldNode[]> _leavesByPath;
    private readonly FieldNode[] _allLeaves;

    internal ClassMapEntitySchema(
        Type clrType,
        string entityKey,
        IEnumerable<FieldNode> nodes,
        IEnumerable<string> warnings)
    {
        ClrType = clrType;
        EntityKey = entityKey;
        _nodes = nodes.OrderBy(n => n.Path.Value, StringComparer.Ordinal).ToArray();
        // ToDictionary throws on a duplicate key, so two nodes with the same path value make
        // construction fail.
        _byPath = _nodes.ToDictionary(n => n.Path.Value, StringComparer.Ordinal);
        Warnings = (warnings ?? Enumerable.Empty<string>()).ToArray();

        var hasChild = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in _nodes)
        {
            // Skip(1) drops the node's own path, so only strict ancestors are marked as having a
            // child.
            foreach (var ancestor in node.Path.SelfAndAncestors().Skip(1))
            {
                hasChild.Add(ancestor.Value);
            }
        }

        // With nodes "a" and "a.b", "a.b" is always a leaf, while "a" is a leaf only if it is
        // scalar, dictionary or opaque.
        _allLeaves = _nodes.Where(n => !hasChild.Contains(n.Path.Value) || n.Kind is FieldKind.Scalar or FieldKind.Dictionary or FieldKind.Opaque).ToArray();

        var subtree = new Dictionary<string, List<FieldNode>>(StringComparer.Ordinal);
        foreach (var leaf in _allLeaves)
        {
            foreach (var ancestor in leaf.Path.SelfAndAncestors())
            {
                if (!subtree.TryGetValue(ancestor.Value, out var list))
                {
                    subtree[ancestor.Value] = list = new List<FieldNode>();
                }
                list.Add(leaf);
            }
        }
        // The lists are turned into arrays once, so lookups later hand out these fixed arrays and
        // do no further work.
        _leavesByPath = subtree.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray(), StringComparer.Ordinal);
    }

    public Type ClrType { get; }
    public string EntityKey { get; }
    public IReadOnlyCollection<FieldNode> Nodes => _nodes;
    public IReadOnlyList<string> Warnings { get; }

    public bool TryResolve(FieldPath path, out FieldNode node)
    {
        node = null;
        if (path.IsRoot)
        {
            return false;
        }

        if (_byPath.TryGetValue(path.Value, out node))
        {
            return true;
        }

        // A path with no node of its own resolves via its nearest known ancestor, as long as that
        // ancestor is a dictionary or opaque container the path can descend into.
        foreach (var ancestor in path.SelfAndAncestors().Skip(1))
        {
            if (_byPath.TryGetValue(ancestor.Value, out var found))
            {
                if (found.Kind is FieldKind.Dictionary or FieldKind.Opaque)
                {
                    node = found;
                    return true;
                }
                // Only the nearest existing ancestor decides. An ordinary node there stops the
                // search, even when a dictionary or opaque node sits further up.
                return false;
            }
        }
        return false;
    }

    public IReadOnlyCollection<FieldNode> LeavesUnder(FieldPath path)
    {
        if (path.IsRoot)
        {
            return _allLeaves;
        }
        if (_leavesByPath.TryGetValue(path.Value, out var leaves))
        {
            return leaves;
        }
        // This covers a path nested inside a dictionary or opaque node, which gets that
        // container's leaf set.
        if (TryResolve(path, out var resolved)
            && _leavesByPath.TryGetValue(resolved.Path.Value, out leaves))
        {
            return leaves;
        }
        return Array.Empty<FieldNode>();
    }

    /// <summary>
    /// Builds a new array on each read.
    /// </summary>
    public IReadOnlyList<FieldPath> LeafPaths => _allLeaves.Select(n => n.Path).ToArray();
}
