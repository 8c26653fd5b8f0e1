/*
 * Turns a caller's MongoDB projection into one limited to the fields the authorizer grants for
 * reading. The result also carries the leaves it emits, the computed field names and the touches
 * it needed. Build parses the request recursively into inclusions, exclusions, computed
 * expressions and an id flag. Exclusion-only or id-only requests are answered from the granted
 * leaves minus the excluded subtrees. Inclusions and computed references are recorded as read
 * touches and passed to Require before the projection is written. ReadableShape supplies the
 * granted leaves, the inclusion document and an aggregation $set stage that narrows array elements
 * to those leaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace ObvaRen.Data.Authorization.Analysis
{
    /// <summary>
    /// Result of planning. ReadableLeaves lists the paths the projection emits. Touches holds the
    /// read touches of an inclusion request and stays empty for whole-entity and exclusion plans.
    /// </summary>
    public sealed class ProjectionPlan
    {
        internal ProjectionPlan(BsonDocument projection, IReadOnlyList<FieldPath> leaves, IReadOnlyList<string> computed, bool whole, FieldTouchSet touches)
        {
            Projection = projection;
            ReadableLeaves = leaves;
            ComputedFields = computed;
            IsWholeEntity = whole;
            Touches = touches;
        }
        public BsonDocument Projection { get; }
        public IReadOnlyList<FieldPath> ReadableLeaves { get; }
        public IReadOnlyList<string> ComputedFields { get; }
        public bool IsWholeEntity { get; }
        public FieldTouchSet Touches { get; }
    }

    internal static class ReadableShape
    {
        /// <summary>
        /// Intersects the read grants with the schema's leaves and drops the root and id paths. It
        /// removes duplicates and sorts by ordinal path text, so equal grants give the same field
        /// order. A null grant list yields an empty result.
        /// </summary>
        public static List<FieldPath> GrantedLeaves(IEntitySchema schema, IFieldAuthorizer authorizer)
        {
            var leafSet = new System.Collections.Generic.HashSet<FieldPath>(schema.LeavesUnder(FieldPath.Root).Select(l => l.Path));
            return (authorizer.GrantedLeafPaths(DataAction.Read) ?? System.Array.Empty<FieldPath>())
                .Where(p => !p.IsRoot && leafSet.Contains(p) && !FieldTouchSet.IsIdPath(p))
                .Distinct()
                .OrderBy(p => p.Value, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// The id is always written explicitly, because MongoDB includes it by default and an
        /// inclusion projection would otherwise leak it when the caller asked to drop it. With no
        /// leaf a lone id exclusion would be an exclusion projection returning every field, so the
        /// id is then removed by an expression, which keeps the projection an inclusion.
        /// </summary>
        public static BsonDocument InclusionProjection(IEnumerable<FieldPath> leaves, bool includeId)
        {
            var document = new BsonDocument();
            if (includeId) document["_id"] = 1; else document["_id"] = 0;
            foreach (var leaf in leaves) document[leaf.Value] = 1;
            // Example: no leaves and includeId false give { _id: "$$REMOVE" } instead of { _id: 0
            // }.
            if (!includeId && document.ElementCount == 1) document["_id"] = "$$REMOVE";

            return document;
        }

        /// <summary>
        /// Narrows each element of an array-valued ACL list field to exactly the caller's readable leaves, so a grant
        /// on one array field does not also reveal a sibling element's other keys. <paramref name="extraField"/> keeps
        /// one element-specific value alongside the narrowed element object.
        /// </summary>
        public static BsonDocument NarrowArrayStage(string asField, IEntitySchema schema, IFieldAuthorizer authorizer, string extraField = null)
        {
            // Id paths never appear among these leaves, so the element's _id is copied separately
            // below.
            var leaves = new HashSet<FieldPath>(GrantedLeaves(schema, authorizer));
            // Example: granted leaves addr.city and name build { addr: { $cond: [ object test on
            // $$g.addr, { city: "$$g.addr.city" }, "$$REMOVE" ] }, name: "$$g.name" }.
            var element = BuildObject("$$g", FieldPath.Root, leaves, schema, 0);
            element["_id"] = "$$g._id";
            // The extra field is read straight from the element, outside the leaf narrowing.
            if (!string.IsNullOrEmpty(extraField)) element[extraField] = "$$g." + extraField;

            var map = new BsonDocument("$map", new BsonDocument
            {
                { "input", "$" + asField },
                { "as", "g" },
                { "in", element }
            });
            return new BsonDocument("$set", new BsonDocument(asField, map));
        }

        /// <summary>
        /// Used when a child is not of the expected shape; $$REMOVE omits the field rather than
        /// passing the raw value through.
        /// </summary>
        private static BsonValue Fallback(string refq)
        {
            return "$$REMOVE";
        }

        /// <summary>
        /// Builds an expression that rebuilds the value at reference with only the granted leaves
        /// below prefix. A child that is itself a granted leaf is copied whole. A child the schema
        /// marks as an array is mapped element by element. Any other child is rebuilt recursively
        /// when it holds an embedded document and dropped otherwise.
        /// </summary>
        private static BsonDocument BuildObject(string reference, FieldPath prefix, HashSet<FieldPath> leaves, IEntitySchema schema, int depth)
        {
            var result = new BsonDocument();
            var seen = new List<string>();
            // Ordinal ordering of the leaves fixes the order of the output fields.
            foreach (var leaf in leaves.OrderBy(x => x.Value, StringComparer.Ordinal))
            {
                // Only strict descendants of prefix contribute; the prefix itself is skipped.
                if (!leaf.IsSameOrDescendantOf(prefix) || leaf.Equals(prefix)) continue;
                // Example: prefix addr and leaf addr.geo.lat leave geo.lat, whose head is geo; at
                // the root the head of addr.geo.lat is addr.
                var head = (prefix.IsRoot ? leaf.Value : leaf.Value.Substring(prefix.Value.Length + 1)).Split('.')[0];
                if (!seen.Contains(head)) seen.Add(head);
            }

            foreach (var name in seen)
            {
                var child = FieldPath.Parse(prefix.IsRoot ? name : prefix.Value + "." + name);
                var childRef = reference + "." + name;

                // A granted leaf is copied as a whole, so nothing under it is narrowed.
                if (leaves.Contains(child))
                {
                    result[name] = childRef;
                    continue;
                }

                // The resolve result is not checked. An unresolved child has no node and takes the
                // object branch below.
                schema.TryResolve(child, out var childNode);
                if (childNode != null && childNode.Kind == FieldKind.Array)
                {
                    // The $map variable is named by depth so a nested map never shadows an outer
                    // element variable: e0 at the first array level, e1 inside it.
                    var inner = "e" + depth;
                    result[name] = new BsonDocument("$cond", new BsonArray
                    {
                        new BsonDocument("$isArray", childRef),
                        new BsonDocument("$map", new BsonDocument
                        {
                            // Only object elements can expose a readable nested field.
                            { "input", new BsonDocument("$filter", new BsonDocument
                                {
                                    { "input", childRef },
                                    { "as", "x" },
                                    { "cond", new BsonDocument("$eq", new BsonArray { new BsonDocument("$type", "$$x"), "object" }) }
                                }) },
                            { "as", inner },
                            { "in", BuildObject("$$" + inner, child, leaves, schema, depth + 1) }
                        }),
                        Fallback(childRef)
                    });
                }
                else
                {
                    // Non-array children, including paths the schema cannot resolve, are rebuilt
                    // only when the value is an embedded document. A scalar in that place is
                    // removed rather than copied.
                    result[name] = new BsonDocument("$cond", new BsonArray
                    {
                        new BsonDocument("$eq", new BsonArray { new BsonDocument("$type", childRef), "object" }),
                        BuildObject(childRef, child, leaves, schema, depth + 1),
                        Fallback(childRef)
                    });
                }
            }

            return result;
        }
    }

    public static class ProjectionBuilder
    {
        /// <summary>Whole-entity read: the readable leaves plus the id.</summary>
        public static ProjectionPlan ForWholeEntity(IEntitySchema schema, IFieldAuthorizer authorizer)
        {
            if (schema == null) throw new ArgumentNullException(nameof(schema));
            if (authorizer == null) throw new ArgumentNullException(nameof(authorizer));

            var leaves = ReadableShape.GrantedLeaves(schema, authorizer);
            // Touches stay empty because the leaves already come only from read grants.
            return new ProjectionPlan(ReadableShape.InclusionProjection(leaves, true), leaves, System.Array.Empty<string>(), true, new FieldTouchSet());
        }

        public static ProjectionPlan Build(BsonDocument requested, IEntitySchema schema, IFieldAuthorizer authorizer, string resource = null)
        {
            if (schema == null) throw new ArgumentNullException(nameof(schema));
            if (authorizer == null) throw new ArgumentNullException(nameof(authorizer));

            // A null or empty request means the whole entity.
            if (requested == null || requested.ElementCount == 0)
                return ForWholeEntity(schema, authorizer);

            var includes = new List<string>();
            var excludes = new List<string>();
            var computed = new List<KeyValuePair<string, BsonValue>>();
            bool? idIncluded = null;
            Parse(requested, string.Empty, includes, excludes, computed, ref idIncluded);
            // Computed expressions count as inclusion, so { a: 0, b: "$c" } is rejected. _id is
            // held apart in idIncluded and may go with either kind.
            if (includes.Count + computed.Count > 0 && excludes.Count > 0)
                throw AnalysisDeny.Invalid("A projection cannot mix inclusion and exclusion.");

            var touches = new FieldTouchSet();
            // The id is kept unless the request set it to false or zero, matching MongoDB's
            // default.
            var includeId = idIncluded ?? true;

            // Also taken when the request held only _id, so { _id: 0 } returns every readable leaf
            // without the id.
            if (excludes.Count > 0 || (includes.Count + computed.Count == 0))
            {
                var excluded = new List<FieldPath>();
                foreach (var raw in excludes)
                {
                    var path = AnalysisDeny.ParsePath(raw, "projection");
                    if (schema.TryResolve(path, out var node))
                    {
                        // When the schema resolves the path to a different node of dictionary or
                        // opaque kind, the path names a key inside that field. Such an exclusion
                        // cannot be expressed over the granted leaves, so it is refused.
                        if (!node.Path.Equals(path) && (node.Kind == FieldKind.Dictionary || node.Kind == FieldKind.Opaque))
                            throw AnalysisDeny.Unsupported("Excluding a key inside a dictionary/opaque field is not supported.", raw);
                        // The node's own path is stored so the subtree test below uses the
                        // schema's form of it.
                        excluded.Add(node.Path);
                        continue;
                    }

                    // Paths the schema cannot resolve still exclude any granted leaf under them.
                    excluded.Add(path);
                }

                // Example: grants addr.city, name and secret with request { secret: 0 } leave
                // addr.city and name, giving { _id: 1, addr.city: 1, name: 1 }.
                var leaves = ReadableShape.GrantedLeaves(schema, authorizer)
                    .Where(l => !excluded.Any(x => l.IsSameOrDescendantOf(x)))
                    .ToList();

                // { _id: 1 } alone asks for just the id, so every leaf is dropped.
                if (includes.Count + computed.Count == 0 && excludes.Count == 0 && idIncluded == true)
                    leaves = new List<FieldPath>();

                // IsWholeEntity holds only when nothing was excluded and the id was not explicitly
                // included, as for { _id: 0 }.
                return new ProjectionPlan(ReadableShape.InclusionProjection(leaves, includeId), leaves, System.Array.Empty<string>(), excludes.Count == 0 && idIncluded != true, touches);
            }

            var included = new FieldTouchSet();
            foreach (var raw in includes)
            {
                var path = AnalysisDeny.ParsePath(raw, "projection");
                // Each inclusion covers its subtree. It goes into touches for authorization and
                // into included for expansion into projection keys; computed references go only
                // into touches.
                touches.Add(path, DataAction.Read, TouchScope.Subtree, "projection");
                included.Add(path, DataAction.Read, TouchScope.Subtree, "projection");
            }

            foreach (var pair in computed)
                BsonFieldReferenceWalker.Walk(pair.Value).AddTo(touches, DataAction.Read, "projection:" + pair.Key);

            // Every requested and referenced field is passed to Require before any projection
            // document is built.
            touches.Require(authorizer, schema, resource);

            var document = new BsonDocument("_id", includeId ? 1 : 0);
            var produced = new List<FieldPath>();
            // Expanding against the schema turns each included subtree into concrete paths, which
            // become both projection keys and ReadableLeaves.
            foreach (var touch in included.Expand(schema))
            {
                produced.Add(touch.Path);
                document[touch.Path.Value] = 1;
            }

            foreach (var pair in computed)
                document[pair.Key] = pair.Value.DeepClone();

            return new ProjectionPlan(document, produced, computed.Select(c => c.Key).ToList(), false, touches);
        }

        /// <summary>
        /// Flattens a projection spec into dotted paths, recursing into plain sub-documents.
        /// Example: { name: 1, addr: { city: 1 }, total: { $add: ["$x", "$y"] }, _id: 0 } gives
        /// includes name and addr.city, computed total, and idIncluded false.
        /// </summary>
        private static void Parse(BsonDocument spec, string prefix, List<string> includes, List<string> excludes, List<KeyValuePair<string, BsonValue>> computed, ref bool? idIncluded)
        {
            foreach (var element in spec)
            {
                if (element.Name.StartsWith("$", StringComparison.Ordinal))
                    throw AnalysisDeny.Unsupported("Unsupported projection key '" + element.Name + "'.");

                var path = AnalysisDeny.Join(prefix, element.Name);
                var value = element.Value;
                if (value.IsBsonDocument)
                {
                    var sub = value.AsBsonDocument;
                    // Only the first key is inspected. When it starts with $, the whole
                    // sub-document is an expression rather than a nested spec.
                    if (sub.ElementCount > 0 && sub.GetElement(0).Name.StartsWith("$", StringComparison.Ordinal))
                    {
                        var op = sub.GetElement(0).Name;
                        // These operators are refused; any other operator document is kept as a
                        // computed expression.
                        if (op == "$slice" || op == "$elemMatch" || op == "$meta")
                            throw AnalysisDeny.Unsupported("Projection operator " + op + " is not supported.", path);

                        computed.Add(new KeyValuePair<string, BsonValue>(path, value));
                        continue;
                    }

                    // An empty sub-document recurses over nothing and contributes no field.
                    Parse(sub, path, includes, excludes, computed, ref idIncluded);
                    continue;
                }

                if (value.IsString)
                {
                    // Only strings beginning with $, such as field paths or variables, are
                    // accepted, and they become computed values.
                    if (!value.AsString.StartsWith("$", StringComparison.Ordinal))
                        throw AnalysisDeny.Unsupported("Literal string projection values are not supported.", path);

                    computed.Add(new KeyValuePair<string, BsonValue>(path, value));
                    continue;
                }

                if (value.IsBoolean || value.IsNumeric)
                {
                    // Any non-zero number counts as true, so 1, -1 and 0.5 include and 0 excludes.
                    var on = value.IsBoolean ? value.AsBoolean : value.ToDouble() != 0;
                    // Only a top-level _id sets the flag, since a nested one has a dotted path
                    // such as a._id. A repeated _id keeps the last value.
                    if (path == "_id") { idIncluded = on; continue; }
                    if (path.EndsWith(".$", StringComparison.Ordinal))
                        throw AnalysisDeny.Unsupported("The positional projection is not supported.", path);

                    (on ? includes : excludes).Add(path);
                    continue;
                }

                // Arrays, nulls and every other value type are refused.
                throw AnalysisDeny.Unsupported("Unsupported projection value for '" + path + "'.", path);
            }
        }
    }
}
