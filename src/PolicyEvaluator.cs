/*
 * Decides whether an authenticated actor may perform an action on an entity and on individual
 * field paths, using a per-snapshot index of role rules. Every public entry point first runs
 * Guard, which checks the action, actor, tenant, snapshot scope and expiry and yields the index.
 * Entity checks then combine the bits of each matching role, and field checks go through a
 * FieldView that reads exact trues and inherited falses. Across roles a false always beats a true.
 * Authorize runs the entity stage before the field stage, and the Ensure methods turn a denial
 * into a DataAccessDeniedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObvaRen.Data.Authorization
{
    /// <summary>
    /// Pure decision engine. No I/O. Entity, field and protected-metadata
    /// logic are separate stages.
    /// </summary>
    public sealed class PolicyEvaluator
    {
        /// <summary>
        /// Read only by Guard, to compare the current time against the snapshot's ValidUntilUtc.
        /// </summary>
        private readonly IClock _clock;

        public PolicyEvaluator() : this(SystemClock.Instance) { }

        public PolicyEvaluator(IClock clock)
        {
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        // ---------------------------------------------------------------- ENTITY

        public EntityDecision AuthorizeEntity(PolicySnapshot? snapshot, ActorContext? actor, ResourceKey? resource,
            DataAction action)
        {
            // Guard returns a ready Deny on any failed precondition; otherwise it returns null and
            // sets a non-null index, which is why the null-forgiving operators below hold.
            var deny = Guard(snapshot, actor, resource, action, out var index);
            if (deny != null) return deny;

            var roles = index!.RulesFor(resource!.EntityKey, actor!.Roles);
            var explicitTrue = false;
            // Roles with no rules for this entity contribute nothing. A false in any matching role
            // denies at once, even if another role grants. A slot holding both bits (value 3, from
            // merging a true rule and a false rule) also counts as false. Example: role A has True
            // (1) and role B has False (2) for Update, so B's slot returns ExplicitFalse.
            foreach (var rr in roles)
            {
                var bits = rr.Entity(action);
                if ((bits & PolicyIndex.False) != 0)
                    return EntityDecision.Deny(DenyCode.ExplicitFalse, $"Entity '{resource.EntityKey}' {action}: explicit false.");
                if ((bits & PolicyIndex.True) != 0) explicitTrue = true;
            }

            // With no matching role, or with matching roles that say nothing about this action,
            // explicitTrue stays false and the result is NoApplicablePolicy, so the absence of a
            // rule never grants.
            return explicitTrue
                ? EntityDecision.Allow()
                : EntityDecision.Deny(DenyCode.NoApplicablePolicy, $"Entity '{resource.EntityKey}' {action}: no applicable grant.");
        }

        public void EnsureEntity(PolicySnapshot? snapshot, ActorContext? actor, ResourceKey? resource, DataAction action)
        {
            EntityDecision d = AuthorizeEntity(snapshot, actor, resource, action);
            // Detail may be null, so a fixed message stands in for the exception text.
            if (!d.Allowed)
                throw new DataAccessDeniedException(d.Code, d.Detail ?? "Entity policy denied.", resource?.ToString(), null);
        }

        // ----------------------------------------------------------------- FIELD

        /// <summary>
        /// Evaluate a set of requested paths after an entity decision. A false on the path or any
        /// ancestor denies; a container is allowed only when every leaf below it is permitted.
        /// </summary>
        public FieldDecisions AuthorizeFields(PolicySnapshot? snapshot, ActorContext? actor, ResourceKey? resource,
            IEntitySchema schema, DataAction action, IEnumerable<FieldPath> fields)
        {
            if (schema == null) throw new ArgumentNullException(nameof(schema));
            if (fields == null) throw new ArgumentNullException(nameof(fields));

            // Duplicate paths are collapsed so each one is decided only once.
            var requested = fields.Distinct().ToList();
            var allowed = new List<FieldPath>();
            var denied = new Dictionary<FieldPath, DenyCode>();

            // Field rules exist only for Read, Create and Update. Any other action denies every
            // requested path as InvalidPlan before Guard runs, so this code is reported even when
            // the actor is missing.
            if (action != DataAction.Read && action != DataAction.Create && action != DataAction.Update)
            {
                foreach (FieldPath p in requested) denied[p] = DenyCode.InvalidPlan;
                return new FieldDecisions(allowed, denied);
            }

            // Only Guard's preconditions are checked here; entity-level grant bits are not
            // consulted, which is done by AuthorizeEntity and by Authorize running it first. On a
            // guard failure every requested path carries the guard's code.
            var entity = Guard(snapshot, actor, resource, action, out var index);
            if (entity != null)
            {
                foreach (FieldPath p in requested) denied[p] = entity.Code;
                return new FieldDecisions(allowed, denied);
            }

            // Only the actor's roles that have rules for this entity are kept; with an empty set
            // no path can find a true, so nothing is allowed.
            var view = new FieldView(index!.RulesFor(resource!.EntityKey, actor!.Roles), action);

            foreach (FieldPath path in requested)
                EvaluateRequested(path, schema, view, allowed, denied);

            return new FieldDecisions(allowed, denied);
        }

        /// <summary>
        /// Authorizes an update of protected scalar leaves. Each target must be the exact
        /// canonical path of a single leaf; an exact true on that path is required and a
        /// false on the path or any ancestor denies.
        /// </summary>
        public FieldDecisions AuthorizeProtectedFieldUpdate(PolicySnapshot? snapshot, ActorContext? actor,
            ResourceKey? resource, IEntitySchema schema, IEnumerable<FieldPath> fields)
        {
            if (schema == null) throw new ArgumentNullException(nameof(schema));
            if (fields == null) throw new ArgumentNullException(nameof(fields));

            var requested = fields.Distinct().ToList();
            var allowed = new List<FieldPath>();
            var denied = new Dictionary<FieldPath, DenyCode>();

            // Always evaluated as Update; the caller supplies no action.
            EntityDecision? entity = Guard(snapshot, actor, resource, DataAction.Update, out PolicyIndex? index);
            if (entity != null)
            {
                foreach (FieldPath p in requested) denied[p] = entity.Code;
                return new FieldDecisions(allowed, denied);
            }

            var view = new FieldView(index!.RulesFor(resource!.EntityKey, actor!.Roles), DataAction.Update);

            // Unlike EvaluateNode, this loop never consults the protected-metadata flag. Protected
            // leaves are governed here only by the exact-true and ancestor-false checks below.
            foreach (FieldPath p in requested)
            {
                if (p.IsRoot)
                {
                    denied[p] = DenyCode.InvalidPlan;
                    continue;
                }

                if (!schema.TryResolve(p, out FieldNode node))
                {
                    denied[p] = DenyCode.FieldNotPermitted; // unknown or undeclared path
                    continue;
                }

                // The target must be a single leaf addressed by its exact canonical path.
                IReadOnlyCollection<FieldNode> leaves = schema.LeavesUnder(node.Path);
                // Three shapes are rejected: a node with several leaves, a node whose single leaf
                // is a different path (a container holding one leaf), and a request that resolved
                // to the node through a spelling other than its canonical path. A node reporting
                // no leaves passes.
                if (leaves.Count > 1 || (leaves.Count == 1 && !leaves.First().Path.Equals(node.Path)) ||
                    !node.Path.Equals(p))
                {
                    denied[p] = DenyCode.InvalidPlan;
                    continue;
                }

                string path = node.Path.Value;
                // Checked before the true, so a false on an ancestor such as 'profile' denies
                // 'profile.ssn' even when a role holds an exact true on 'profile.ssn'.
                if (view.AnyFalseOnSelfOrAncestors(path))
                {
                    denied[p] = DenyCode.ExplicitFalse;
                    continue;
                }

                // A true on an ancestor grants nothing here; only a rule naming this exact path
                // counts.
                if (!view.HasTrue(path))
                {
                    // No exact true on the target.
                    denied[p] = DenyCode.NoApplicablePolicy;
                    continue;
                }

                allowed.Add(p);
            }

            return new FieldDecisions(allowed, denied);
        }

        public void EnsureFields(PolicySnapshot? snapshot, ActorContext? actor, ResourceKey? resource,
            IEntitySchema schema, DataAction action, IEnumerable<FieldPath> fields)
        {
            FieldDecisions d = AuthorizeFields(snapshot, actor, resource, schema, action, fields);
            if (!d.AllAllowed)
            {
                // Report the most severe code so tenant/actor/policy failures are not hidden
                // behind a generic field code.
                DenyCode first = new[]
                {
                    DenyCode.NoActor, DenyCode.TenantNotPermitted, DenyCode.PolicyUnavailable,
                    DenyCode.ProtectedMetadata, DenyCode.UnknownResource, DenyCode.ExplicitFalse,
                    DenyCode.FieldNotPermitted, DenyCode.NoApplicablePolicy, DenyCode.InvalidPlan
                }.FirstOrDefault(c => d.Denied.Values.Contains(c));
                // Used when none of the listed codes appears among the denials.
                if (first == DenyCode.None) first = d.Denied.Values.First();
                // The exception lists every denied path. For a container request this includes the
                // individual failing leaves and possibly the container itself.
                throw new DataAccessDeniedException(first, "Field policy denied.", resource?.ToString(),
                    d.Denied.Keys.Select(k => k.Value));
            }
        }

        // ----------------------------------------------------------- AUTHORIZE

        public PolicyAuthorization Authorize(PolicySnapshot? snapshot, ActorContext? actor, ResourceKey? resource,
            IEntitySchema schema, DataAction action, IEnumerable<FieldPath> fields)
        {
            // When the entity stage denies, no field evaluation happens and every distinct
            // requested path gets the entity's code. A null fields sequence is treated as empty
            // only on this branch; on the allowed branch it reaches AuthorizeFields, which throws
            // ArgumentNullException.
            var entity = AuthorizeEntity(snapshot, actor, resource, action);
            if (!entity.Allowed)
                return new PolicyAuthorization(entity, new FieldDecisions(new List<FieldPath>(),
                    (fields ?? Enumerable.Empty<FieldPath>()).Distinct()
                        .ToDictionary(p => p, _ => entity.Code)));
            return new PolicyAuthorization(entity, AuthorizeFields(snapshot, actor, resource, schema, action, fields));
        }

        /// <summary>The leaf paths an actor may receive.</summary>
        public IReadOnlyList<FieldPath> GrantedLeafPaths(PolicySnapshot? snapshot, ActorContext? actor,
            ResourceKey? resource, IEntitySchema schema, DataAction action)
        {
            if (schema == null) throw new ArgumentNullException(nameof(schema));
            // Actions without field rules yield an empty list rather than an error.
            if (action != DataAction.Read && action != DataAction.Create && action != DataAction.Update)
                return Array.Empty<FieldPath>();
            if (!AuthorizeEntity(snapshot, actor, resource, action).Allowed) return Array.Empty<FieldPath>();
            // AuthorizeEntity does not return the index, so Guard runs a second time to obtain it.
            // A denial here, such as the snapshot expiring between the two calls, also yields an
            // empty list.
            var deny = Guard(snapshot, actor, resource, action, out var index);
            if (deny != null) return Array.Empty<FieldPath>();

            var view = new FieldView(index!.RulesFor(resource!.EntityKey, actor!.Roles), action);
            var granted = new List<FieldPath>();
            // Each schema leaf is judged as if requested alone, so protected leaves drop out for
            // Create and Update.
            foreach (FieldNode leaf in schema.LeavesUnder(FieldPath.Root))
            {
                if (EvaluateNode(leaf, schema, view) == DenyCode.None) granted.Add(leaf.Path);
            }
            // Sorted so the result order does not depend on the order in which the schema
            // enumerates its leaves.
            granted.Sort();
            return granted;
        }

        // ------------------------------------------------------------- INTERNAL

        private void EvaluateRequested(FieldPath path, IEntitySchema schema, FieldView view,
            List<FieldPath> allowed, Dictionary<FieldPath, DenyCode> denied)
        {
            if (path.IsRoot)
            {
                // Whole document: every leaf must be permitted.
                var ok = true;
                // The root path itself is never added to denied; only the failing leaves are,
                // which shows which leaves blocked the whole-document request. A schema with no
                // leaves leaves ok true, so the root is allowed.
                foreach (FieldNode leaf in schema.LeavesUnder(FieldPath.Root))
                {
                    DenyCode c = EvaluateNode(leaf, schema, view);
                    if (c != DenyCode.None) { ok = false; denied[leaf.Path] = c; }
                }
                if (ok) allowed.Add(path);
                return;
            }

            // Paths the schema cannot resolve are denied without evaluation, so a rule on an
            // undeclared path never grants it.
            if (!schema.TryResolve(path, out FieldNode node))
            {
                denied[path] = DenyCode.FieldNotPermitted;   // closed schema
                return;
            }

            IReadOnlyCollection<FieldNode> leaves = schema.LeavesUnder(node.Path);
            // Treated as a single target when the node has no leaves or its only leaf is itself.
            // Such a node is judged by its own rules and needs its own exact true.
            if (leaves.Count <= 1 && (leaves.Count == 0 || leaves.First().Path.Equals(node.Path)))
            {
                DenyCode c = EvaluateNode(node, schema, view);
                if (c == DenyCode.None) allowed.Add(path); else denied[path] = c;
                return;
            }

            // A container is requested: every leaf below must be permitted.
            var whole = true;
            // The container's own result is checked too, so a false or a protected flag on the
            // container or its ancestors is reported at the container path as well as on its
            // leaves. Like the root, the container needs no true of its own: its leaves decide.
            DenyCode containerCode = EvaluateNode(node, schema, view);   // ancestors / policy / read rules
            // NoApplicablePolicy is dropped at the container because trues are matched exactly.
            // Example: leaves 'address.city' and 'address.zip' each hold a true and nothing names
            // 'address'. The container code is then NoApplicablePolicy, which is ignored, so
            // 'address' is allowed. A false on 'address' would instead deny 'address' and both
            // leaves.
            if (containerCode != DenyCode.None && containerCode != DenyCode.NoApplicablePolicy) { whole = false; denied[node.Path] = containerCode; }

            foreach (FieldNode leaf in leaves)
            {
                DenyCode c = EvaluateNode(leaf, schema, view);
                if (c != DenyCode.None) { whole = false; denied[leaf.Path] = c; }
            }
            if (whole) allowed.Add(path);
        }

        /// <summary>
        /// The order of checks sets precedence. For Create and Update a protected node reports
        /// ProtectedMetadata even if it also carries a false, while Read skips the protected check
        /// entirely. A false on the node or on any dotted ancestor then beats any true, and finally
        /// an exact true on the node itself is required.
        /// </summary>
        private static DenyCode EvaluateNode(FieldNode node, IEntitySchema schema, FieldView view)
        {
            if (view.Action != DataAction.Read && IsProtected(node, schema))
                return DenyCode.ProtectedMetadata;
            string path = node.Path.Value;
            if (view.AnyFalseOnSelfOrAncestors(path)) return DenyCode.ExplicitFalse;
            if (!view.HasTrue(path)) return DenyCode.NoApplicablePolicy;
            return DenyCode.None;
        }

        private static bool IsProtected(FieldNode node, IEntitySchema schema)
        {
            if (node.IsProtectedMetadata) return true;
            // The node's own flag was tested above, so the first path yielded is skipped.
            // Ancestors the schema cannot resolve are passed over.
            foreach (FieldPath ancestor in node.Path.SelfAndAncestors().Skip(1))
                if (schema.TryResolve(ancestor, out FieldNode a) && a.IsProtectedMetadata) return true;
            return false;
        }

        /// <summary>Shared guard sequence. Order matters: no actor before any policy work.</summary>
        private EntityDecision? Guard(PolicySnapshot? snapshot, ActorContext? actor, ResourceKey? resource,
            DataAction action, out PolicyIndex? index)
        {
            index = null;
            // Checks on the caller come before any snapshot check: an unauthenticated actor gets
            // NoActor even when the snapshot is also missing, and a tenant mismatch is reported
            // before any snapshot problem. An empty resource tenant denies even when the actor's
            // tenant is empty too.
            if (action < DataAction.Read || action > DataAction.Restore)
                return EntityDecision.Deny(DenyCode.InvalidPlan, "Unknown action.");
            if (actor == null) return EntityDecision.Deny(DenyCode.NoActor, "No authenticated actor.");
            if (!actor.IsAuthenticated) return EntityDecision.Deny(DenyCode.NoActor, "No authenticated actor.");
            if (resource == null || string.IsNullOrEmpty(resource.EntityKey))
                return EntityDecision.Deny(DenyCode.UnknownResource, "Unknown resource.");
            if (string.IsNullOrEmpty(resource.TenantId) || !string.Equals(actor.TenantId, resource.TenantId, StringComparison.Ordinal))
                return EntityDecision.Deny(DenyCode.TenantNotPermitted, "Actor tenant does not match the resource tenant.");
            if (snapshot == null) return EntityDecision.Deny(DenyCode.PolicyUnavailable, "No policy snapshot.");
            if (!string.Equals(snapshot.TenantId, resource.TenantId, StringComparison.Ordinal) ||
                !string.Equals(snapshot.PolicyScope, resource.PolicyScope, StringComparison.Ordinal))
                return EntityDecision.Deny(DenyCode.PolicyUnavailable, "Snapshot does not govern this tenant / policy scope.");
            // Because the comparison is >=, a snapshot already counts as expired at exactly
            // ValidUntilUtc.
            if (_clock.UtcNow >= snapshot.ValidUntilUtc)
                return EntityDecision.Deny(DenyCode.PolicyUnavailable, "Policy snapshot expired.");

            // The index is built once per snapshot instance and reused from a weak cache keyed by
            // that instance, so later calls with the same snapshot skip the build.
            index = PolicyIndex.For(snapshot);
            return null;
        }

        /// <summary>Per-action view over the actor's applicable role rules.</summary>
        private sealed class FieldView
        {
            private readonly PolicyIndex.RoleRules[] _roles;

            public FieldView(PolicyIndex.RoleRules[] roles, DataAction action)
            {
                _roles = roles;
                Action = action;
            }

            public DataAction Action { get; }

            /// <summary>
            /// Matches the exact path only, across all roles: a true on 'address' does not make
            /// HasTrue('address.city') succeed.
            /// </summary>
            public bool HasTrue(string path)
            {
                foreach (PolicyIndex.RoleRules rr in _roles)
                    if ((rr.Field(Action, path) & PolicyIndex.True) != 0) return true;
                return false;
            }

            public bool AnyFalseOnSelfOrAncestors(string path)
            {
                // With no roles there is no false to find; callers still fail at HasTrue.
                if (_roles.Length == 0) return false;
                string p = path;
                // Walks from the path toward its top segment by trimming at the last dot, for
                // example 'a.b.c', then 'a.b', then 'a'. A false from any role at any step denies.
                // For Delete or Restore, Field returns 0, so nothing is found.
                while (true)
                {
                    foreach (PolicyIndex.RoleRules rr in _roles)
                        if ((rr.Field(Action, p) & PolicyIndex.False) != 0) return true;

                    int dot = p.LastIndexOf('.');
                    if (dot < 0) return false;
                    p = p.Substring(0, dot);
                }
            }
        }
    }
}
