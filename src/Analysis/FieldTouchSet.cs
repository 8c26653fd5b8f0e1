using System;
using System.Collections.Generic;
using System.Linq;

namespace ObvaRen.Data.Authorization.Analysis
{
    /// <summary>One field access: what it touches, how, and at what breadth.</summary>
    public sealed class FieldTouch
    {
        /// <summary>
        /// A null source is stored as an empty string, so ToString never prints "null".
        /// </summary>
        public FieldTouch(FieldPath path, DataAction action, TouchScope scope, string source)
        {
            Path = path;
            Action = action;
            Scope = scope;
            Source = source ?? string.Empty;
        }

        public FieldPath Path { get; }
        public DataAction Action { get; }
        public TouchScope Scope { get; }
        public string Source { get; }

        public override string ToString() =>
            Action + ":" + (Path.IsRoot ? "<root>" : Path.Value) + (Scope == TouchScope.Subtree ? "/**" : string.Empty) + " (" + Source + ")";
    }

    /// <summary>One field denial with its code.</summary>
    public sealed class FieldDenial
    {
        public FieldDenial(FieldPath path, DataAction action, DenyCode code)
        {
            Path = path;
            Action = action;
            Code = code;
        }

        public FieldPath Path { get; }
        public DataAction Action { get; }
        public DenyCode Code { get; }

        public override string ToString() => Action + ":" + Path + "=" + Code;
    }

    public sealed class FieldCheckResult
    {
        public FieldCheckResult(IReadOnlyList<FieldDenial> denials) => Denials = denials;

        public IReadOnlyList<FieldDenial> Denials { get; }
        public bool Allowed => Denials.Count == 0;

        /// <summary>Throws <see cref="DataAccessDeniedException"/> carrying code and field list.</summary>
        public void ThrowIfDenied(string resource = null)
        {
            if (Allowed) return;
            // ProtectedMetadata wins over the generic code whenever any single denial carries it.
            var code = Denials.Any(d => d.Code == DenyCode.ProtectedMetadata)
                ? DenyCode.ProtectedMetadata
                : DenyCode.FieldNotPermitted;
            var message = "Field access denied: " + string.Join(", ", Denials.Select(d => d.ToString()));
            // If a discarded field was the cause, say so.
            if (Denials.Any(IsDiscardedWrite))
                message += ". RolesAllowedToWrite/IdsAllowedToWrite are discarded; remove this write.";
            throw new DataAccessDeniedException(
                code, message, resource,
                Denials.Select(d => d.Path.Value).Distinct().ToList());
        }

        /// <summary>
        /// Only create and update denials count; a denied read of a discarded field gets no extra
        /// hint.
        /// </summary>
        private static bool IsDiscardedWrite(FieldDenial d) =>
            (d.Action == DataAction.Create || d.Action == DataAction.Update) &&
            !d.Path.IsRoot && ObvaRen.Data.Authorization.Acl.AclFields.IsDiscardedField(d.Path.Segments[0]);
    }

    /// <summary>A deduplicated set of touches produced by an analyzer pass.</summary>
    public sealed class FieldTouchSet : IReadOnlyCollection<FieldTouch>
    {
        private readonly List<FieldTouch> _touches = new List<FieldTouch>();
        private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.Ordinal);

        public int Count => _touches.Count;

        public IEnumerator<FieldTouch> GetEnumerator() => _touches.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public FieldTouchSet Add(FieldPath path, DataAction action, TouchScope scope = TouchScope.Subtree, string source = null)
        {
            // The key is action, scope and path text, so the same path with another action or
            // scope stays a separate touch; the first source wins.
            var key = ((int)action) + "|" + ((int)scope) + "|" + (path.Value ?? string.Empty);
            if (_seen.Add(key))
                _touches.Add(new FieldTouch(path, action, scope, source));
            return this;
        }

        public FieldTouchSet Add(string rawPath, DataAction action, TouchScope scope = TouchScope.Subtree, string source = null) =>
            Add(AnalysisDeny.ParsePath(rawPath, source ?? "field path"), action, scope, source);

        public FieldTouchSet AddRange(IEnumerable<FieldTouch> touches)
        {
            foreach (var t in touches) Add(t.Path, t.Action, t.Scope, t.Source);
            return this;
        }

        /// <summary>
        /// This returns a new set with the same dedup rules, not a lazy LINQ sequence.
        /// </summary>
        public FieldTouchSet Where(Func<FieldTouch, bool> predicate)
        {
            var result = new FieldTouchSet();
            foreach (var t in _touches) if (predicate(t)) result.Add(t.Path, t.Action, t.Scope, t.Source);
            return result;
        }

        public IReadOnlyList<FieldPath> PathsFor(DataAction action) =>
            _touches.Where(t => t.Action == action).Select(t => t.Path).Distinct().ToList();

        public bool Any(DataAction action) => _touches.Any(t => t.Action == action);

        /// <summary>
        /// Matches "_id" and its subpaths such as "_id.x", but not "_idx".
        /// </summary>
        internal static bool IsIdPath(FieldPath p) =>
            !p.IsRoot && (p.Value == "_id" || p.Value.StartsWith("_id.", StringComparison.Ordinal));

        /// <summary>
        /// Expand wildcard/subtree touches into concrete schema paths: an unmapped subtree stays opaque
        /// (fails closed); a known subtree expands to declared / discovered leaves, or becomes exactly one
        /// Exact touch of the subtree root when it has none.
        /// </summary>
        public FieldTouchSet Expand(IEntitySchema schema)
        {
            var expanded = new FieldTouchSet();
            foreach (var t in _touches)
            {
                // Reads and creates of `_id` are implicit and are not expanded into field touches.
                if ((t.Action == DataAction.Read || t.Action == DataAction.Create) && IsIdPath(t.Path))
                    continue;
                // Without a schema nothing can be expanded, so every touch is checked exactly as
                // written.
                if (schema == null)
                {
                    expanded.Add(t.Path, t.Action, TouchScope.Exact, t.Source);
                    continue;
                }

                if (t.Path.IsRoot)
                {
                    // Root wildcard: every leaf, except `_id` for reads and creates.
                    foreach (var leaf in schema.LeavesUnder(FieldPath.Root))
                    {
                        if ((t.Action == DataAction.Read || t.Action == DataAction.Create) && IsIdPath(leaf.Path)) continue;
                        expanded.Add(leaf.Path, t.Action, TouchScope.Exact, t.Source);
                    }
                    continue;
                }

                // Only mapped paths reach the canonical form; unmapped paths keep the caller's
                // spelling.
                if (!schema.TryResolve(t.Path, out var node))
                {
                    // No mapping: keep the touch as-is (runtime/registrar validation fails it closed).
                    expanded.Add(t.Path, t.Action, TouchScope.Exact, t.Source);
                    continue;
                }

                // Collapse to the canonical schema spelling so different spellings of one path do not
                // fold as distinct touches.
                var canon = node.Path;
                if (t.Scope == TouchScope.Exact)
                {
                    expanded.Add(canon, t.Action, TouchScope.Exact, t.Source);
                    continue;
                }
                // Shape sentinel (update-to-object): stays a shape touch when the subtree has descendants,
                // otherwise becomes one Exact subtree touch.
                if (t.Scope == TouchScope.Shape)
                {
                    var under = schema.LeavesUnder(canon);
                    expanded.Add(canon, t.Action,
                        under.Any(l => !l.Path.Equals(canon)) ? TouchScope.Shape : TouchScope.Exact, t.Source);
                    continue;
                }

                var leaves = schema.LeavesUnder(canon);
                var hasDescendants = leaves.Any(l => !l.Path.Equals(canon));
                // Non-read subtree touches also check the container path itself when it has descendants,
                // so a denied container is not bypassed by permitted descendants.
                if (t.Action != DataAction.Read && hasDescendants)
                    expanded.Add(canon, t.Action, TouchScope.Exact, t.Source);
                // No leaves means the path is a leaf itself or has no declared children, so the
                // path is checked as one field.
                if (leaves.Count == 0)
                {
                    // Known leaf or unmapped subtree: one Exact subtree touch.
                    expanded.Add(canon, t.Action, TouchScope.Exact, t.Source);
                }
                else
                {
                    foreach (var leaf in leaves) expanded.Add(leaf.Path, t.Action, TouchScope.Exact, t.Source);
                }
            }
            return expanded;
        }

        /// <summary>
        /// Evaluate against an <see cref="IFieldAuthorizer"/>: per-action field grants against touched paths,
        /// plus the shape rule across the whole touch set.
        /// </summary>
        public FieldCheckResult Evaluate(IFieldAuthorizer authorizer, IEntitySchema schema)
        {
            // A null schema is allowed here only while no Shape touches exist; Expand keeps all
            // touches Exact when schema is null.
            if (authorizer == null) throw new ArgumentNullException(nameof(authorizer));
            var expanded = Expand(schema);
            var denials = new List<FieldDenial>();

            // Update-to-object shape sentinels are denied unless the action is granted on at least one
            // concrete descendant leaf.
            foreach (var shape in expanded.Where(t => t.Scope == TouchScope.Shape))
            {
                // The subtree root is left out, so only grants on real descendants can satisfy a
                // shape touch.
                var leaves = schema.LeavesUnder(shape.Path)
                    .Where(l => !l.Path.Equals(shape.Path)).Select(l => l.Path).ToList();
                var shapeDecisions = authorizer.Authorize(shape.Action, leaves);
                // A leaf counts only if it is in Allowed and not in Denied; a null decision object
                // allows nothing.
                var descendantAllowed = leaves.Any(leaf => shapeDecisions != null && shapeDecisions.Allowed != null &&
                    shapeDecisions.Allowed.Contains(leaf) && (shapeDecisions.Denied == null || !shapeDecisions.Denied.ContainsKey(leaf)));
                if (!descendantAllowed)
                    denials.Add(new FieldDenial(shape.Path, shape.Action, DenyCode.FieldNotPermitted));
            }

            // One authorizer call per action, with shape touches left out since they were judged
            // above.
            foreach (var group in expanded.Where(t => t.Scope != TouchScope.Shape).GroupBy(t => t.Action))
            {
                var paths = group.Select(t => t.Path).Distinct().ToList();
                if (paths.Count == 0) continue;
                var decisions = authorizer.Authorize(group.Key, paths);
                foreach (var p in paths)
                {
                    var allowed = decisions != null && decisions.Allowed != null && decisions.Allowed.Contains(p) &&
                                  (decisions.Denied == null || !decisions.Denied.ContainsKey(p));
                    if (allowed) continue;
                    var code = DenyCode.FieldNotPermitted;
                    // A reported code of None is ignored, so the denial still gets
                    // FieldNotPermitted.
                    if (decisions != null && decisions.Denied != null && decisions.Denied.TryGetValue(p, out var reported) && reported != DenyCode.None)
                        code = reported;
                    denials.Add(new FieldDenial(p, group.Key, code));
                }
            }
            return new FieldCheckResult(denials);
        }

        /// <summary>Evaluate and throw when any touched path is denied.</summary>
        public void Require(IFieldAuthorizer authorizer, IEntitySchema schema, string resource = null) =>
            Evaluate(authorizer, schema).ThrowIfDenied(resource);

        public override string ToString() => string.Join("; ", _touches.Select(t => t.ToString()));
    }
}
