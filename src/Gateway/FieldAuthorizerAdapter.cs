/*
 * Answers field-level authorization questions for one actor, resource and policy snapshot. Before
 * any path is evaluated, three checks run in order: the action must be read, create or update; the
 * caller-supplied entity decision for that action must allow; and the snapshot must not have
 * passed its validity time. Per-path results and the granted leaf list are memoized in the shared
 * decision cache, under keys made from a prefix fixed at construction plus a tag, the action's
 * numeric value and, for paths, the path text. When the capability waives field policy for an
 * action, schema lookups replace evaluator calls: reads pass, and writes are blocked on protected
 * metadata members or anything beneath them. Protected-metadata updates take a separate route that
 * needs an exact schema match and skips the evaluator under ACL-maintenance capability.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObvaRen.Data.Authorization.Acl;
using ObvaRen.Data.Authorization.Analysis;

namespace ObvaRen.Data.Authorization.Gateway
{
    /// <summary>
    /// Adapts the coordinator's per-entity decision (`entityDecision`) into the
    /// protected `Analysis.IFieldAuthorizer` contract used by QueryAnalyzer. Field paths
    /// are checked through the evaluator's AuthorizeFields; results are cached per
    /// (snapshot, actor, resource, capability) prefix, action and path so repeated
    /// Filter() calls within a request share the work.
    /// </summary>
    internal sealed class FieldAuthorizerAdapter : Analysis.IFieldAuthorizer, IProtectedFieldAuthorizer
    {
        private readonly PolicyEvaluator _evaluator;
        private readonly PolicySnapshot _snapshot;
        private readonly ActorContext _actor;
        private readonly ResourceKey _key;
        private readonly IEntitySchema _schema;
        private readonly DecisionCache _cache;
        private readonly IClock _clock;
        private readonly CapabilityEffect _capability;
        /// <summary>
        /// Every method here treats a null return from this delegate the same as a not-allowed
        /// decision.
        /// </summary>
        private readonly Func<DataAction, EntityDecision> _entity;
        /// <summary>
        /// Computed once from the cache, snapshot, actor key, resource key and normalized
        /// capability, then prepended to every cache key this instance reads or writes.
        /// </summary>
        private readonly string _prefix;

        public FieldAuthorizerAdapter(
            PolicyEvaluator evaluator, PolicySnapshot snapshot, ActorContext actor, ResourceKey key,
            IEntitySchema schema, DecisionCache cache, IClock clock,
            CapabilityEffect capability, string actorKey, Func<DataAction, EntityDecision> entityDecision)
        {
            _evaluator = evaluator; _snapshot = snapshot; _actor = actor; _key = key;
            _schema = schema; _cache = cache; _clock = clock;
            // Normalizing null to CapabilityEffect.None lets later calls to WaivesFieldPolicy and
            // AllowsAclMaintenance skip null checks, and the prefix below is built from the
            // normalized value.
            _capability = capability ?? CapabilityEffect.None;
            _entity = entityDecision;
            _prefix = DecisionKeys.Prefix(cache, snapshot, actorKey, key, _capability);
        }

        public FieldDecisions Authorize(DataAction action, IEnumerable<FieldPath> paths)
        {
            if (paths == null) throw new ArgumentNullException(nameof(paths));
            // Duplicates are removed so each path is evaluated and reported once. ToList
            // enumerates the caller's sequence a single time.
            var distinct = paths.Distinct().ToList();
            var allowed = new List<FieldPath>();
            var denied = new Dictionary<FieldPath, DenyCode>();
            // Any action other than Read, Create or Update denies every path with InvalidPlan
            // before the entity decision is consulted.
            if (!HasFieldSemantics(action))
            {
                foreach (var p in distinct) denied[p] = DenyCode.InvalidPlan;
                return new FieldDecisions(allowed, denied);
            }

            var entity = _entity(action);
            if (entity == null || !entity.Allowed)
            {
                // A deny that carries DenyCode.None is reported as NoApplicablePolicy, so no path
                // ends up denied with an empty code.
                var code = entity == null || entity.Code == DenyCode.None ? DenyCode.NoApplicablePolicy : entity.Code;
                foreach (var p in distinct) denied[p] = code;
                return new FieldDecisions(allowed, denied);
            }
            // Expiry is checked before any cache lookup, so memoized results are not served once
            // the clock reaches ValidUntilUtc.
            if (Expired())
            {
                foreach (var p in distinct) denied[p] = DenyCode.PolicyUnavailable;
                return new FieldDecisions(allowed, denied);
            }

            foreach (var path in distinct)
            {
                // For example, an action whose numeric value is 2 and the path "a.b" produce a key
                // ending in "F2|a.b". The "F" tag keeps these entries apart from the "L" leaf-list
                // entries.
                var result = _cache.GetOrAdd(_prefix + "F" + ((int)action) + "|" + path.Value,
                    () => Compute(action, path));
                if (result.Allowed) allowed.Add(path);
                // Denied entries may name paths other than the requested one, such as protected
                // leaves under a waived write. The first code recorded for a path is kept across
                // the loop.
                foreach (var kv in result.Denied)
                    if (!denied.ContainsKey(kv.Key)) denied[kv.Key] = kv.Value;
            }
            return new FieldDecisions(allowed, denied);
        }

        /// <summary>
        /// All enumerable leaf paths (never the root) that the actor can expose for this
        /// action, expanding composite grants against the schema. This is the root-grant
        /// expansion consumers use when a policy grants the whole document so
        /// projection/$group plans stay enumerable instead of denying on the bare
        /// collection root. Sorted and memoized per (snapshot, actor, resource, action).
        /// </summary>
        public IReadOnlyCollection<FieldPath> GrantedLeafPaths(DataAction action)
        {
            // Each gate that denies in Authorize yields an empty set here instead of deny codes.
            if (!HasFieldSemantics(action)) return Array.Empty<FieldPath>();
            var entity = _entity(action);
            if (entity == null || !entity.Allowed) return Array.Empty<FieldPath>();
            if (Expired()) return Array.Empty<FieldPath>();
            // The whole sorted leaf list is cached as one entry per action, so schema enumeration
            // and the evaluator call run once per prefix and action.
            return _cache.GetOrAdd(_prefix + "L" + ((int)action), () =>
                new LeafSet() { Paths = ComputeLeaves(action) }).Paths;
        }

        public FieldDecisions AuthorizeProtectedFieldUpdate(IEnumerable<FieldPath> paths)
        {
            if (paths == null) throw new ArgumentNullException(nameof(paths));
            var distinct = paths.Distinct().ToList();
            var allowed = new List<FieldPath>();
            var denied = new Dictionary<FieldPath, DenyCode>();
            // The Update entity decision is used directly. The read/create/update gate from
            // Authorize is not applied on this route.
            var entity = _entity(DataAction.Update);
            if (entity == null || !entity.Allowed)
            {
                var code = entity == null || entity.Code == DenyCode.None ? DenyCode.NoApplicablePolicy : entity.Code;
                foreach (var path in distinct) denied[path] = code;
                return new FieldDecisions(allowed, denied);
            }
            if (Expired())
            {
                foreach (var path in distinct) denied[path] = DenyCode.PolicyUnavailable;
                return new FieldDecisions(allowed, denied);
            }

            var checkable = new List<FieldPath>();
            foreach (var path in distinct)
            {
                // Root paths and names that AclFields does not treat as decision fields are
                // rejected as InvalidPlan before the schema is consulted.
                if (path.IsRoot || !AclFields.IsDecisionField(path.Value))
                {
                    denied[path] = DenyCode.InvalidPlan;
                    continue;
                }
                // Field-level policy must apply to an exact declared protected metadata
                // member, even through sparse-root or open-type schemas that otherwise
                // admit unknown members.
                if (!_schema.TryResolve(path, out var node) || !node.Path.Equals(path))
                {
                    denied[path] = DenyCode.FieldNotPermitted;
                    continue;
                }
                // ACL-maintenance capability grants exact protected members without asking the
                // evaluator. All other members are collected and checked in one batched call.
                if (_capability.AllowsAclMaintenance) allowed.Add(path);
                else checkable.Add(path);
            }
            if (checkable.Count > 0)
            {
                var result = _evaluator.AuthorizeProtectedFieldUpdate(_snapshot, _actor, _key, _schema, checkable);
                allowed.AddRange(result.Allowed);
                // Unlike Authorize, codes returned by the evaluator overwrite any code already
                // recorded for the same path.
                foreach (var kv in result.Denied) denied[kv.Key] = kv.Value;
            }
            return new FieldDecisions(allowed, denied);
        }

        private static bool HasFieldSemantics(DataAction action)
        {
            return action == DataAction.Read || action == DataAction.Create || action == DataAction.Update;
        }

        private bool Expired()
        {
            // The comparison is inclusive, so a clock reading exactly equal to ValidUntilUtc
            // already counts as expired.
            return _clock.UtcNow >= _snapshot.ValidUntilUtc;
        }

        private PathResult Compute(DataAction action, FieldPath path)
        {
            if (_capability.WaivesFieldPolicy(action)) return ComputeWaived(action, path);
            // A path passes only when the evaluator lists it as allowed and reports no denials at
            // all. A denial on any sub-path it returns therefore blocks the requested path.
            var result = _evaluator.AuthorizeFields(_snapshot, _actor, _key, _schema, action, new[] { path });
            return new PathResult()
            {
                Allowed = result.Allowed.Contains(path) && result.Denied.Count == 0,
                Denied = result.Denied.ToArray()
            };
        }

        /// <summary>
        /// Enumerates (and sorts) the root-expanded leaf paths. For capability-waived
        /// actions every concrete schema leaf is allowed on read; writes exclude
        /// protected metadata.
        /// </summary>
        private IReadOnlyList<FieldPath> ComputeLeaves(DataAction action)
        {
            // Leaves are enumerated from the root, so the root itself never appears in the result.
            var leaves = _schema.LeavesUnder(FieldPath.Root);
            var result = new List<FieldPath>(leaves.Count);
            // Under a waiver, reads expose every leaf. Writes drop leaves that are protected
            // themselves or that sit under a protected ancestor.
            if (_capability.WaivesFieldPolicy(action))
            {
                foreach (var leaf in leaves)
                    if (action == DataAction.Read || !IsProtected(leaf)) result.Add(leaf.Path);
            }
            else
            {
                var decision = _evaluator.AuthorizeFields(_snapshot, _actor, _key, _schema, action,
                    leaves.Select(l => l.Path).ToList());
                result.AddRange(decision.Allowed);
            }
            // Sorting gives a fixed order regardless of the order in which the schema enumerates
            // leaves.
            result.Sort();
            return result.AsReadOnly();
        }

        private PathResult ComputeWaived(DataAction action, FieldPath path)
        {
            // A waived write to the root lists every protected leaf as ProtectedMetadata and is
            // allowed only when the schema has no protected leaves.
            if (path.IsRoot)
            {
                if (action == DataAction.Read) return new PathResult() { Allowed = true };
                var denied = _schema.LeavesUnder(FieldPath.Root)
                    .Where(IsProtected)
                    .Select(n => new KeyValuePair<FieldPath, DenyCode>(n.Path, DenyCode.ProtectedMetadata))
                    .ToArray();
                return new PathResult() { Allowed = denied.Length == 0, Denied = denied };
            }
            // An unresolved path is denied as FieldNotPermitted even on reads, because this check
            // runs before the read shortcut.
            if (!_schema.TryResolve(path, out var node))
                return new PathResult()
                {
                    Allowed = false,
                    Denied = new[] { new KeyValuePair<FieldPath, DenyCode>(path, DenyCode.FieldNotPermitted) }
                };
            if (action == DataAction.Read) return new PathResult() { Allowed = true };
            var denies = new List<KeyValuePair<FieldPath, DenyCode>>();
            // The node itself and every protected leaf below it are denied. The All check keeps a
            // node that also appears among its own leaves from being listed twice.
            if (IsProtected(node)) denies.Add(new KeyValuePair<FieldPath, DenyCode>(node.Path, DenyCode.ProtectedMetadata));
            foreach (var leaf in _schema.LeavesUnder(node.Path))
                if (IsProtected(leaf) && denies.All(k => !k.Key.Equals(leaf.Path)))
                    denies.Add(new KeyValuePair<FieldPath, DenyCode>(leaf.Path, DenyCode.ProtectedMetadata));
            return new PathResult() { Allowed = denies.Count == 0, Denied = denies.ToArray() };
        }

        private bool IsProtected(FieldNode node)
        {
            if (node.IsProtectedMetadata) return true;
            // Skip(1) drops the node itself, which was already checked. If "meta" is flagged,
            // "meta.owner" counts as protected even when its own flag is false.
            foreach (var ancestor in node.Path.SelfAndAncestors().Skip(1))
                if (_schema.TryResolve(ancestor, out var ancestorNode) && ancestorNode.IsProtectedMetadata)
                    return true;
            return false;
        }

        private sealed class PathResult
        {
            public bool Allowed;
            /// <summary>
            /// Defaults to an empty array so callers can enumerate Denied without a null check.
            /// </summary>
            public KeyValuePair<FieldPath, DenyCode>[] Denied = Array.Empty<KeyValuePair<FieldPath, DenyCode>>();
        }

        private sealed class LeafSet
        {
            public IReadOnlyList<FieldPath> Paths;
        }
    }
}
