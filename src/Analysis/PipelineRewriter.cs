/*
 * Checks an aggregation pipeline stage by stage and builds a rewritten copy of it. Rewrite first
 * emits the source's row ACL $match, plus a readable-field $project when RestrictToReadableFields
 * is set. RewriteStages then sends each stage to a handler, which gathers the field paths the
 * stage reads into a FieldTouchSet and passes them to RequireRead. One mutable Scope per pipeline
 * records what earlier stages did: a derived shape, computed paths, joined aliases and union
 * alternates. So a stage's check depends on the stages before it. Join stages resolve their
 * target, note it in the shared RunState and inject its ACL, and nested pipelines recurse one
 * level deeper. Denials are thrown as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace ObvaRen.Data.Authorization.Analysis;

/// <summary>
/// Authorizes and rewrites an untrusted aggregation pipeline. Field references are checked against
/// the caller's read grants, and every joined source is prefixed with its own row ACL. Unknown,
/// <c>$function</c> and <c>$where</c> stages are never forwarded. Output stages are forwarded only
/// when an output stage authorizer allows them.
/// </summary>
public sealed class PipelineRewriter
{
    /// <summary>
    /// Maps the collection names given in $lookup, $unionWith and $graphLookup to resources; it is
    /// only consulted by ResolveTarget.
    /// </summary>
    private readonly IResourceResolver _resolver;
    /// <summary>
    /// Supplies RestrictToReadableFields, MaxDepth, AllowOutputStages, OutputStageAuthorizer and
    /// JoinMode, which steer the prologue, recursion, output stages and join conditions.
    /// </summary>
    private readonly PipelineRewriterOptions _options;

    public PipelineRewriter(
        IResourceResolver resolver,
        PipelineRewriterOptions? options = null)
    {
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        _options = options ?? new PipelineRewriterOptions();

        // Pairing is checked here because the $merge/$out case later dereferences
        // OutputStageAuthorizer with the null-forgiving operator and relies on this constructor
        // check.
        if (_options.AllowOutputStages && _options.OutputStageAuthorizer is null)
        {
            throw new ArgumentException(
                "AllowOutputStages requires an OutputStageAuthorizer.", nameof(options));
        }
    }

    /// <summary>
    /// Returns the rewritten stages together with the keys of every resource the pipeline reads. A
    /// null pipeline yields only the prologue stages.
    /// </summary>
    public RewrittenPipeline Rewrite(ResolvedResource source, IEnumerable<BsonDocument>? pipeline)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));

        // The source must be a readable entity.
        source.RequireEntity(DataAction.Read);

        // The stages are materialized into a list so RewriteStages can compare the index with
        // Count when it decides whether an output stage is last.
        var stages = pipeline is null ? [] : pipeline.ToList();
        // A single RunState is threaded through every nested rewrite, so Resources ends up holding
        // the source and each join target. Noting the source first makes it the first key.
        var state = new RunState();
        state.Note(source.Key);

        // Every nested pipeline gets a fresh scope of its own; this one describes the top-level
        // documents.
        var scope = NewScope(source);
        var output = new List<BsonDocument>();
        // The prologue goes ahead of all user stages, so every document a user stage sees has
        // already passed the source's row ACL and, when enabled, been cut down to readable fields.
        output.AddRange(Prologue(source));
        // Passing depth 0 and top true here is the only way output stages can pass the last-stage
        // check.
        output.AddRange(RewriteStages(stages, scope, depth: 0, top: true, state));

        return new RewrittenPipeline(output, state.Resources);
    }

    /// <summary>
    /// Narrowed copies the option, because with RestrictToReadableFields on, the documents a new
    /// scope starts from have gone through a readable-field projection.
    /// </summary>
    private Scope NewScope(ResolvedResource r) => new() { Resource = r, Narrowed = _options.RestrictToReadableFields };

    // ------------------------------------------------------------------
    // Prologue and fixed source shape
    // ------------------------------------------------------------------

    private IEnumerable<BsonDocument> Prologue(ResolvedResource r)
    {
        // {$match: aclPredicate} is always first.
        yield return new BsonDocument("$match", Acl(r, DataAction.Read));

        // Projects the source onto the leaves its field grants make readable, so later stages
        // cannot see other fields even through whole-document expressions.
        if (_options.RestrictToReadableFields)
            yield return new BsonDocument("$project", ReadableShape.InclusionProjection(ReadableShape.GrantedLeaves(r.Schema, r.Fields), true)); // narrowing
    }

    private static BsonDocument Acl(ResolvedResource r, DataAction action)
    {
        // Used for the source prologue, $lookup inner pipelines and $graphLookup restrictions, so
        // each reader of a collection goes through this empty-predicate check.
        var predicate = r.AclPredicate(action);

        // An empty predicate would match every row in the tenant.
        if (predicate.ElementCount == 0)
        {
            throw new DataAccessDeniedException(
                DenyCode.RowAclDenied,
                "An empty row ACL predicate would match every row.",
                r.Key.ToString());
        }

        return predicate;
    }

    // ------------------------------------------------------------------
    // Stage dispatch
    // ------------------------------------------------------------------

    private List<BsonDocument> RewriteStages(
        IList<BsonDocument> stages, Scope scope, int depth, bool top, RunState state)
    {
        // Depth grows by one for each $facet, $lookup or $unionWith body. With MaxDepth 2, a
        // lookup inside a facet inside a lookup reaches depth 3 and is refused.
        if (depth > _options.MaxDepth)
            throw AnalysisDeny.Unsupported("Pipeline nesting is too deep.");

        var output = new List<BsonDocument>();

        for (var i = 0; i < stages.Count; i++)
        {
            var stage = stages[i];
            // A stage such as {$match: {...}, $limit: 1} is rejected because only element 0 is
            // dispatched, and a second operator would otherwise be forwarded unchecked.
            if (stage is null || stage.ElementCount != 1)
                throw AnalysisDeny.Invalid("Each pipeline stage must be a document with exactly one operator.");

            var element = stage.GetElement(0);
            var op = element.Name;
            var arg = element.Value;

            // The switch is an allowlist: each accepted operator has its own case, and anything
            // else reaches the default and throws.
            switch (op)
            {
                case "$match":
                    output.Add(StageMatch(arg, scope));
                    break;
                case "$project":
                    output.Add(StageProject(arg, scope));
                    break;
                case "$addFields":
                case "$set":
                    output.Add(StageAddFields(op, arg, scope));
                    break;
                case "$unset":
                    output.Add(StageUnset(arg));
                    break;
                case "$group":
                    output.Add(StageGroup(arg, scope));
                    break;
                case "$sort":
                    output.Add(StageSort(arg, scope));
                    break;
                case "$limit":
                case "$skip":
                    // These stages read no fields, so only the argument type is checked and the
                    // stage is forwarded as a deep copy.
                    if (!arg.IsNumeric) throw AnalysisDeny.Invalid(op + " requires a number.");
                    output.Add(stage.DeepClone().AsBsonDocument);
                    break;
                case "$sample":
                    if (!arg.IsBsonDocument || !arg.AsBsonDocument.Contains("size")
                        || !arg.AsBsonDocument["size"].IsNumeric)
                    {
                        throw AnalysisDeny.Invalid("$sample requires { size: n }.");
                    }
                    output.Add(stage.DeepClone().AsBsonDocument);
                    break;
                case "$count":
                    // Accepts a name like "total" but rejects "$total" and "a.b". Afterwards the
                    // documents hold only the count field, so the scope is marked derived.
                    if (!arg.IsString || arg.AsString.Length == 0 || arg.AsString.StartsWith("$") || arg.AsString.Contains("."))
                        throw AnalysisDeny.Invalid("$count requires a plain field name.");
                    scope.Derived = true;
                    output.Add(stage.DeepClone().AsBsonDocument);
                    break;
                case "$unwind":
                    output.Add(StageUnwind(arg, scope));
                    break;
                case "$facet":
                    output.Add(StageFacet(arg, scope, depth, state));
                    break;
                case "$bucket":
                case "$bucketAuto":
                    output.Add(StageBucket(op, arg, scope));
                    break;
                case "$sortByCount":
                    output.Add(StageSortByCount(arg, scope));
                    break;
                case "$replaceRoot":
                    output.Add(StageReplaceRoot(arg, scope));
                    break;
                case "$replaceWith":
                    output.Add(StageReplaceWith(arg, scope));
                    break;
                case "$lookup":
                    output.Add(StageLookup(arg, scope, depth, state));
                    break;
                case "$unionWith":
                    output.Add(StageUnionWith(arg, scope, depth, state));
                    break;
                case "$graphLookup":
                    // AddRange is used because the $graphLookup handler may yield a narrowing
                    // stage after the rewritten $graphLookup.
                    output.AddRange(StageGraphLookup(arg, scope, state));
                    break;

                case "$merge":
                case "$out":
                    if (!_options.AllowOutputStages)
                        throw AnalysisDeny.Unsupported("Aggregation output stages (" + op + ") are not permitted.");

                    // top is false inside $facet, $lookup and $unionWith bodies. At top level,
                    // [$match, $out] passes, while [$out, $limit] is refused because $out is not
                    // last.
                    if (!top || i != stages.Count - 1)
                        throw AnalysisDeny.Unsupported(op + " is only permitted as the last stage of the top-level pipeline.");

                    // The stage is forwarded unchanged only if this call returns; the authorizer
                    // also receives the current scope's resource.
                    _options.OutputStageAuthorizer!.AuthorizeOutput(op, arg, scope.Resource);
                    output.Add(stage.DeepClone().AsBsonDocument);
                    break;

                default:
                    // Unknown and $function/$where and every other stage: fail closed.
                    throw AnalysisDeny.Unsupported("Pipeline stage '" + op + "' is not permitted.");
            }
        }

        return output;
    }

    // ------------------------------------------------------------------
    // Authorization of read-touched paths
    // ------------------------------------------------------------------

    private void RequireRead(Scope scope, FieldTouchSet raw, string stage)
    {
        // After a projection or grouping the referenced fields are additional values, not the
        // output shape.
        if (scope.Derived || raw.Count == 0) return;

        // Denials are collected across all touches and thrown together at the end, so a single
        // error lists every refused path.
        var schema = scope.Resource.Schema;
        var denials = new List<FieldDenial>();

        foreach (var touch in raw)
        {
            // Each touch is classified in a fixed order: root, then a path under a joined alias,
            // then a computed path, then an ordinary path. For alias "orders", the touch
            // "orders.total" is stripped to "total" and checked against the join target. A
            // computed path such as "stats.total" from $addFields skips "stats.total.x". It also
            // skips "stats" when the source schema lacks "stats".
            if (touch.Path.IsRoot)
            {
                // A root touch is skipped when the scope's shape is narrowed.
                if (scope.Narrowed) continue;
            }
            else if (scope.Joined.FirstOrDefault(j => j.Alias.IsAncestorOf(touch.Path)) is { Target: not null } joined)
            {
                // Below an unnarrowed join the documents still hold every target field, so the
                // path under the alias is checked against the target.
                var inner = FieldPath.Parse(touch.Path.Value.Substring(joined.Alias.Value.Length + 1));
                // The stripped inner path is checked against the joined target without narrowing
                // or computed-path filtering, and the loop then moves on.
                denials.AddRange(CheckTouch(joined.Target, new FieldTouch(inner, touch.Action, touch.Scope, touch.Source), false, null));
                continue;
            }
            else if (scope.IsComputed(touch.Path)
                     || scope.Computed.Count > 0 && !schema.TryResolve(touch.Path, out _)
                     && scope.Computed.Any(c => touch.Path.IsAncestorOf(c)))
            {
                // Written by an earlier stage this run; the stage itself was authorized.
                continue;
            }

            // An unnarrowed source keeps its own copy of a field it maps, so a union member
            // cannot stand in for it there.
            var touchDenials = CheckTouch(scope.Resource, touch, scope.Narrowed, scope);
            // A denial on the source is lifted if any union alternate allows the touch. On an
            // unnarrowed scope this only happens when the source schema does not map the path. For
            // example, a narrowed scope where "sku" is denied on the source but allowed on a union
            // member passes.
            if (touchDenials.Count > 0 && (scope.Narrowed || !schema.TryResolve(touch.Path, out _))
                && scope.Alternates.Any(a => CheckTouch(a, touch, scope.Narrowed, null).Count == 0))
            {
                // Only this touch's denials are cleared; denials already collected for other
                // touches remain in the list.
                touchDenials.Clear();   // allowed on one of the result type's union members
            }

            // Likewise every unnarrowed union member that maps the path must allow it.
            if (!scope.Narrowed)
                foreach (var a in scope.Alternates.Where(a => a.Schema.TryResolve(touch.Path, out _)))
                    touchDenials.AddRange(CheckTouch(a, touch, false, null));

            denials.AddRange(touchDenials);
        }

        // Throws, labeled with the scope resource's key, if any touch produced a denial; otherwise
        // returns normally.
        new FieldCheckResult(denials).ThrowIfDenied(scope.Resource.Key.ToString());
    }

    /// <summary>
    /// Authorizes a single touch against one resource. A shape touch, or a subtree touch on a
    /// narrowed scope, that names a nested container is allowed when at least one of its
    /// descendant leaves is readable.
    /// </summary>
    private static List<FieldDenial> CheckTouch(ResolvedResource resource, FieldTouch t, bool narrowed, Scope? computedScope)
    {
        // Used for the scope resource, union alternates and join targets alike; only the first of
        // these passes a scope for computed-path filtering.
        var schema = resource.Schema;

        // The container rule applies to shape touches, and to subtree touches only when narrowed,
        // and only if the schema resolves the path.
        if (!t.Path.IsRoot
            && (t.Scope == TouchScope.Shape || narrowed && t.Scope == TouchScope.Subtree)
            && schema.TryResolve(t.Path, out var node))
        {
            // Gathers the leaves strictly below the container, leaving out leaves an earlier stage
            // has overwritten in this scope.
            var leaves = schema.LeavesUnder(node.Path)
                .Where(l => !l.Path.Equals(node.Path) && computedScope?.IsComputed(l.Path) != true)
                .Select(l => l.Path)
                .ToList();

            // A path that resolves but has no other leaves below it falls through to the normal
            // leaf evaluation.
            if (leaves.Count > 0)
            {
                // Custom _id leaves are not grantable resource fields; a container holding one
                // is satisfied, never denied.
                var nonIdLeaves = leaves.Where(l => !FieldTouchSet.IsIdPath(l)).ToList();
                // If any leaf is an _id path, the container is allowed outright; the remaining
                // leaves are not authorized.
                if (nonIdLeaves.Count != leaves.Count) return [];
                var decisions = resource.Fields.Authorize(DataAction.Read, nonIdLeaves);
                // One leaf that is in Allowed and not in Denied is enough. For example, "address"
                // with city allowed and zip denied passes, while both denied gives one
                // FieldNotPermitted denial on "address".
                if (!nonIdLeaves.Any(l => decisions is not null && decisions.Allowed is not null
                        && decisions.Allowed.Contains(l)
                        && (decisions.Denied is null || !decisions.Denied.ContainsKey(l))))
                {
                    return [new FieldDenial(node.Path, DataAction.Read, DenyCode.FieldNotPermitted)];
                }

                return [];
            }
        }

        // Otherwise the single touch is expanded against the schema and each resulting path is
        // evaluated against the resource's field grants.
        var single = new FieldTouchSet().Add(t.Path, DataAction.Read, t.Scope, t.Source).Expand(schema);

        // Expanded paths that an earlier stage of this scope wrote are dropped before evaluation,
        // since those values no longer come from the resource.
        if (computedScope is not null)
            single = single.Where(x => !computedScope.IsComputed(x.Path));

        return [.. single.Evaluate(resource.Fields, schema).Denials];
    }

    /// <summary>
    /// Records every field reference found in an expression as a read touch tagged with the given
    /// stage name.
    /// </summary>
    private static void AddExpression(BsonValue expr, FieldTouchSet touches, string source)
        => BsonFieldReferenceWalker.Walk(expr).AddTo(touches, DataAction.Read, source);

    // ------------------------------------------------------------------
    // Individual stages
    // ------------------------------------------------------------------

    private BsonDocument StageMatch(BsonValue arg, Scope scope)
    {
        if (!arg.IsBsonDocument) throw AnalysisDeny.Invalid("$match requires a document.");

        var touches = new FieldTouchSet();
        // Text search is turned off in the analyzer options, and every path the filter reads is
        // collected as a touch.
        FilterAnalyzer.Collect(arg.AsBsonDocument, touches, new FilterAnalyzerOptions { AllowText = false });
        RequireRead(scope, touches, "$match");

        // $match preserves document shape.
        return new BsonDocument("$match", arg.DeepClone());
    }

    private BsonDocument StageProject(BsonValue arg, Scope scope)
    {
        // An empty projection is rejected before parsing, so the inclusion/exclusion decision
        // below always has entries to look at.
        if (!arg.IsBsonDocument || arg.AsBsonDocument.ElementCount == 0)
            throw AnalysisDeny.Invalid("$project requires a non-empty document.");

        var includes = new List<string>();
        var excludes = new List<string>();

        // Flat entries whose value is not a literal boolean or number (for example
        // "contact": "$phone") are computed fields, handled below.
        var computedFlat = new List<BsonValue>();
        // Splits the spec into included paths, excluded paths and computed values, flattening
        // nested documents into dotted paths.
        ParseProject(arg.AsBsonDocument, "", includes, excludes, computedFlat);

        // A projection made only of computed fields, such as {total: {$add: [...]}}, still counts
        // as inclusion because it replaces the document shape.
        var inclusion = includes.Count > 0 || computedFlat.Count > 0;

        if (inclusion && excludes.Count > 0)
            throw AnalysisDeny.Invalid("$project cannot mix inclusion and exclusion.");

        if (inclusion)   // inclusion
        {
            var touches = new FieldTouchSet();

            foreach (var path in includes)
                touches.Add(path, DataAction.Read, TouchScope.Subtree, "$project");

            foreach (var expr in computedFlat)
                AddExpression(expr, touches, "$project");

            // Included paths are checked as whole subtrees and computed entries by the references
            // they contain, both against the current scope.
            RequireRead(scope, touches, "$project");
            // After an inclusion projection the schema no longer describes the documents, so later
            // stages skip source-schema checks.
            scope.Derived = true;
        }
        else
        {
            // Exclusion only removes fields; the excluded paths are validated.
            foreach (var path in excludes) AnalysisDeny.ParsePath(path, "$project");
        }

        // Exclusion leaves the scope unchanged, because the fields that remain are still source
        // fields subject to checks.
        return new BsonDocument("$project", arg.DeepClone());
    }

    private static void ParseProject(
        BsonDocument spec, string prefix,
        List<string> includes, List<string> excludes, List<BsonValue> computed)
    {
        foreach (var element in spec)
        {
            // A top-level or nested key starting with "$" is rejected rather than treated as a
            // field name.
            if (element.Name.StartsWith("$", StringComparison.Ordinal))
                throw AnalysisDeny.Unsupported("Unsupported $project key '" + element.Name + "'.");

            // Nested keys are joined to the prefix, so {address: {city: 1}} yields the path
            // "address.city".
            var path = AnalysisDeny.Join(prefix, element.Name);
            var value = element.Value;

            if (value.IsBsonDocument)
            {
                var doc = value.AsBsonDocument;

                // A document whose first key is an operator, such as {$concat: [...]}, is an
                // expression and is kept for reference walking, not flattened.
                if (doc.ElementCount > 0 && doc.GetElement(0).Name.StartsWith("$", StringComparison.Ordinal))
                {
                    computed.Add(value);          // computed field
                    continue;
                }

                ParseProject(doc, path, includes, excludes, computed);
                continue;
            }

            if (value.IsBoolean || value.IsNumeric)
            {
                // Numbers count as true when non-zero, so 1 and -1 include, while 0 and 0.0
                // exclude.
                var on = value.IsBoolean ? value.AsBoolean : value.ToDouble() != 0;
                // Because _id is skipped, {_id: 0, name: 1} is treated as a pure inclusion rather
                // than a forbidden mix.
                if (path == "_id")
                    continue;   // _id is engine-ignored in inclusion and engine-retained in exclusion
                (on ? includes : excludes).Add(path);
                continue;
            }

            // Every other non-literal flat value is a computed field.
            computed.Add(value);
        }
    }

    private BsonDocument StageAddFields(string name, BsonValue arg, Scope scope)
    {
        if (!arg.IsBsonDocument || arg.AsBsonDocument.ElementCount == 0)
            throw AnalysisDeny.Invalid(name + " requires a non-empty document.");

        var touches = new FieldTouchSet();
        var added = new List<FieldPath>();
        // Collects reads from every assigned expression, plus the dotted paths being assigned.
        WalkAssignments(arg.AsBsonDocument, "", touches, added, name);
        // Authorization happens before the new paths are recorded, so an expression cannot
        // reference a field assigned in the same stage to escape checks.
        RequireRead(scope, touches, name);

        // Once the scope is derived, RequireRead no longer checks anything, so recording computed
        // paths there would have no effect.
        if (!scope.Derived)
            scope.Computed.AddRange(added);

        return new BsonDocument(name, arg.DeepClone());
    }

    private static void WalkAssignments(
        BsonDocument spec, string prefix, FieldTouchSet touches, List<FieldPath> added, string stage)
    {
        foreach (var element in spec)
        {
            // Assigned field names may not start with "$"; the name is passed along with the
            // denial.
            if (element.Name.StartsWith("$", StringComparison.Ordinal))
                throw AnalysisDeny.Unsupported("Unsupported field name '" + element.Name + "' in " + stage + ".", element.Name);

            var path = AnalysisDeny.Join(prefix, element.Name);

            // Only a non-empty document whose first key is not an operator is treated as nested
            // assignments. {a: {b: "$x"}} assigns "a.b", whereas {a: {}} is treated as an
            // expression assigning "a".
            if (element.Value.IsBsonDocument && element.Value.AsBsonDocument.ElementCount > 0
                && !element.Value.AsBsonDocument.GetElement(0).Name.StartsWith("$", StringComparison.Ordinal))
            {
                WalkAssignments(element.Value.AsBsonDocument, path, touches, added, stage);
                continue;
            }

            AddExpression(element.Value, touches, stage);
            // Each assigned path is parsed and validated, then later skipped by RequireRead
            // through Scope.Computed.
            added.Add(AnalysisDeny.ParsePath(path, stage));
        }
    }

    private static BsonDocument StageUnset(BsonValue arg)
    {
        // $unset only removes fields and reads none, so each name is validated as a path and the
        // scope is left as it is.
        if (arg.IsString)
            AnalysisDeny.ParsePath(arg.AsString, "$unset");
        else if (arg.IsBsonArray)
        {
            foreach (var item in arg.AsBsonArray)
            {
                if (!item.IsString) throw AnalysisDeny.Invalid("$unset requires field names.");
                AnalysisDeny.ParsePath(item.AsString, "$unset");
            }
        }
        else
        {
            throw AnalysisDeny.Invalid("$unset requires a field name or an array of field names.");
        }

        return new BsonDocument("$unset", arg.DeepClone());
    }

    private BsonDocument StageGroup(BsonValue arg, Scope scope)
    {
        // Only a document containing an _id key is accepted, because the grouping key is what
        // $group needs.
        if (!arg.IsBsonDocument || !arg.AsBsonDocument.Contains("_id"))
            throw AnalysisDeny.Invalid("$group requires an _id expression.");

        var touches = new FieldTouchSet();

        // The _id expression and each accumulator are walked, so the grouping key and every
        // accumulated field count as reads.
        foreach (var element in arg.AsBsonDocument)
        {
            // Every field other than _id must be an accumulator document.
            if (element.Name != "_id" && !element.Value.IsBsonDocument)
                throw AnalysisDeny.Invalid("$group field '" + element.Name + "' requires an accumulator.");

            AddExpression(element.Value, touches, "$group");
        }

        RequireRead(scope, touches, "$group");
        // The output holds only the group key and accumulators, so the source schema no longer
        // applies.
        scope.Derived = true;

        return new BsonDocument("$group", arg.DeepClone());
    }

    private BsonDocument StageSort(BsonValue arg, Scope scope)
    {
        if (!arg.IsBsonDocument || arg.AsBsonDocument.ElementCount == 0)
            throw AnalysisDeny.Invalid("$sort requires a non-empty document.");

        // A sort can reveal hidden distinctions and enumerate protected values through result
        // position, so it is subject to the same control as a filter.
        var touches = FilterAnalyzer.AnalyzeSort(arg.AsBsonDocument);
        // The touches come from the sort analyzer rather than the expression walker, since sort
        // keys are plain paths.
        RequireRead(scope, touches, "$sort");

        return new BsonDocument("$sort", arg.DeepClone());
    }

    private BsonDocument StageUnwind(BsonValue arg, Scope scope)
    {
        string path;
        string? includeIndex = null;

        // The string form and the document form with a string "path" are both accepted;
        // includeArrayIndex must be a string when present.
        if (arg.IsString)
        {
            path = arg.AsString;
        }
        else if (arg.IsBsonDocument && arg.AsBsonDocument.TryGetValue("path", out var p) && p.IsString)
        {
            path = p.AsString;
            if (arg.AsBsonDocument.TryGetValue("includeArrayIndex", out var i))
            {
                if (!i.IsString) throw AnalysisDeny.Invalid("includeArrayIndex must be a field name.");
                includeIndex = i.AsString;
            }
        }
        else
        {
            throw AnalysisDeny.Invalid("$unwind requires a path.");
        }

        // A variable reference like "$$items" or a bare name like "items" is rejected; only
        // "$field" is allowed.
        if (!path.StartsWith("$", StringComparison.Ordinal) || path.StartsWith("$$", StringComparison.Ordinal))
            throw AnalysisDeny.Invalid("$unwind path must be a field path ('$field').");

        var touches = new FieldTouchSet();
        // The leading "$" is stripped, so "$items" becomes the path "items", which is checked as a
        // whole subtree.
        touches.Add(path[1..], DataAction.Read, TouchScope.Subtree, "$unwind");
        RequireRead(scope, touches, "$unwind");

        // The index field is written by this stage, so it is recorded as computed unless the scope
        // is already derived.
        if (includeIndex is not null && !scope.Derived)
            scope.Computed.Add(AnalysisDeny.ParsePath(includeIndex, "$unwind"));

        return new BsonDocument("$unwind", arg.DeepClone());
    }

    private BsonDocument StageBucket(string name, BsonValue arg, Scope scope)
    {
        if (!arg.IsBsonDocument || !arg.AsBsonDocument.Contains("groupBy"))
            throw AnalysisDeny.Invalid(name + " requires groupBy.");

        var touches = new FieldTouchSet();
        // groupBy is required and walked for reads; the handler only looks at groupBy and output.
        AddExpression(arg.AsBsonDocument["groupBy"], touches, name);

        // Each accumulator in the optional output document is walked as an expression over the
        // incoming documents.
        if (arg.AsBsonDocument.TryGetValue("output", out var output))
        {
            if (!output.IsBsonDocument) throw AnalysisDeny.Invalid(name + " output must be a document.");
            foreach (var element in output.AsBsonDocument)
                AddExpression(element.Value, touches, name);
        }

        RequireRead(scope, touches, name);
        // Bucket documents have a new shape, so later references are no longer checked against the
        // source schema.
        scope.Derived = true;
        return new BsonDocument(name, arg.DeepClone());
    }

    private BsonDocument StageSortByCount(BsonValue arg, Scope scope)
    {
        // $sortByCount takes an arbitrary expression as its grouping key.
        var touches = new FieldTouchSet();
        // The argument is walked as a whole expression, so a plain "$field" and computed keys are
        // both caught.
        AddExpression(arg, touches, "$sortByCount");
        RequireRead(scope, touches, "$sortByCount");
        scope.Derived = true;
        return new BsonDocument("$sortByCount", arg.DeepClone());
    }

    private BsonDocument StageReplaceRoot(BsonValue arg, Scope scope)
    {
        // newRoot is required and walked for references; the new root becomes the whole document,
        // which is why the scope becomes derived.
        if (!arg.IsBsonDocument || !arg.AsBsonDocument.TryGetValue("newRoot", out var newRoot))
            throw AnalysisDeny.Invalid("$replaceRoot requires newRoot.");

        var touches = new FieldTouchSet();
        AddExpression(newRoot, touches, "$replaceRoot");
        RequireRead(scope, touches, "$replaceRoot");
        scope.Derived = true;
        return new BsonDocument("$replaceRoot", arg.DeepClone());
    }

    private BsonDocument StageReplaceWith(BsonValue arg, Scope scope)
    {
        var touches = new FieldTouchSet();
        AddExpression(arg, touches, "$replaceWith");
        RequireRead(scope, touches, "$replaceWith");
        // Same rule as $replaceRoot, with the expression given directly as the argument.
        scope.Derived = true;
        return new BsonDocument("$replaceWith", arg.DeepClone());
    }

    private BsonDocument StageFacet(BsonValue arg, Scope scope, int depth, RunState state)
    {
        if (!arg.IsBsonDocument || arg.AsBsonDocument.ElementCount == 0)
            throw AnalysisDeny.Invalid("$facet requires a document of pipelines.");

        // The stage is rebuilt from the rewritten sub-pipelines rather than copied, so the
        // injected checks and rewrites inside each facet are kept.
        var output = new BsonDocument();

        // Each entry must be an array of documents; facet names become the only fields of the
        // output document.
        foreach (var element in arg.AsBsonDocument)
        {
            if (!element.Value.IsBsonArray)
                throw AnalysisDeny.Invalid("$facet entry '" + element.Name + "' must be a pipeline array.");

            // Inner stages are non-top-level, so output stages are banned here.
            var inner = new List<BsonDocument>();
            foreach (var item in element.Value.AsBsonArray)
            {
                if (!item.IsBsonDocument) throw AnalysisDeny.Invalid("Pipeline stages must be documents.");
                inner.Add(item.AsBsonDocument);
            }

            // Each facet works on its own clone of the scope, so one facet's derived or computed
            // state cannot leak into a sibling or the outer scope; RunState is still shared.
            var rewritten = RewriteStages(inner, scope.Clone(), depth + 1, false, state);
            output[element.Name] = new BsonArray(rewritten);
        }

        // The output document holds only facet arrays, so the outer scope becomes derived.
        scope.Derived = true;
        return new BsonDocument("$facet", output);
    }

    /// <summary>
    /// Resolves an inner pipeline's source resource, requires it to be a readable entity, and
    /// registers it with the run.
    /// </summary>
    private ResolvedResource ResolveTarget(string name, string stage, RunState state)
    {
        // A blank name and a name the resolver does not know are both denied as UnknownResource,
        // along with a resolved null.
        if (string.IsNullOrWhiteSpace(name) || !_resolver.TryResolve(name, out var resource) || resource is null)
            throw new DataAccessDeniedException(DenyCode.UnknownResource, stage + " target is not a registered resource.", name);

        // The target must be a readable entity before its key is noted, so RunState only lists
        // targets that passed this check.
        resource.RequireEntity(DataAction.Read);
        state.Note(resource.Key);
        return resource;
    }

    /// <summary>
    /// Parses a caller-supplied untrusted pipeline body into stages. A null body is a no-op (empty
    /// list); a present but non-array value is invalid.
    /// </summary>
    private List<BsonDocument> ParsePipeline(BsonValue? v, string stage)
    {
        // A missing pipeline body yields an empty list, so equality-only $lookup and plain
        // $unionWith still go through RewriteStages.
        if (v is null) return [];
        if (!v.IsBsonArray) throw AnalysisDeny.Invalid(stage + " pipeline must be an array.");

        var list = new List<BsonDocument>();
        foreach (var item in v.AsBsonArray)
        {
            if (!item.IsBsonDocument) throw AnalysisDeny.Invalid("Pipeline stages must be documents.");
            list.Add(item.AsBsonDocument);
        }
        return list;
    }

    private BsonDocument StageLookup(BsonValue arg, Scope scope, int depth, RunState state)
    {
        if (!arg.IsBsonDocument) throw AnalysisDeny.Invalid("$lookup requires a document.");
        var spec = arg.AsBsonDocument;

        // Only the classic equality and pipeline joins are supported. The document form of "from"
        // and $documents sources locate their data outside the "from" string field, so they fail
        // closed rather than bypass resolution.
        if (!spec.TryGetValue("from", out var from) || !from.IsString)
            throw AnalysisDeny.Unsupported(
                "$lookup requires 'from' to be a collection name (document form and $documents sources are not supported).");

        // The alias must be a non-empty string that does not start with "$", since it becomes a
        // field name in the outer documents.
        if (!spec.TryGetValue("as", out var aliasValue) || !aliasValue.IsString || aliasValue.AsString.Length == 0
            || aliasValue.AsString.StartsWith("$"))
        {
            throw AnalysisDeny.Invalid("$lookup requires 'as'.");
        }

        // Allowlist the supported options; every other option is forbidden.
        foreach (var key in spec)
            if (key.Name != "from" && key.Name != "as" && key.Name != "localField"
                && key.Name != "foreignField" && key.Name != "let" && key.Name != "pipeline")
                throw AnalysisDeny.Unsupported("Unsupported $lookup option '" + key.Name + "'.");

        var hasLocal = spec.Contains("localField");
        var hasForeign = spec.Contains("foreignField");
        // Supplying only one of localField and foreignField is malformed; both or neither are
        // required.
        if (hasLocal != hasForeign)
            throw AnalysisDeny.Invalid("$lookup requires both localField and foreignField.");

        // A spec with neither equality key nor a pipeline is malformed regardless of let: a bare
        // "let" names no foreign document to join against.
        if (!hasLocal && !spec.Contains("pipeline"))
            throw AnalysisDeny.Invalid("$lookup requires localField/foreignField or a pipeline.");

        // A declared let must be a document: anything else is untrusted input to reject, never
        // an exception path.
        if (spec.Contains("let") && !spec["let"].IsBsonDocument)
            throw AnalysisDeny.Invalid("$lookup let must be a document.");

        // The caller's "from" string is only used to resolve the target; the emitted stage uses
        // the resolved collection name.
        var target = ResolveTarget(from.AsString, "$lookup", state);
        var innerScope = NewScope(target);
        // The outer touches gather reads of the outer document from both let expressions and
        // localField, and are checked together below.
        var outerTouches = new FieldTouchSet();
        // Collects a copy of the caller's let entries plus, for equality joins, the injected join
        // variable.
        var userLet = new BsonDocument();

        // "let" locals are outer-document references and are authorized by the same expression
        // walker as ordinary field references.
        if (spec.TryGetValue("let", out var userLetValue))
        {
            // Each let value is walked as an outer-document expression and deep-copied, so the
            // emitted stage does not share BSON values with the input.
            foreach (var entry in userLetValue.AsBsonDocument)
            {
                AddExpression(entry.Value, outerTouches, "$lookup.let");
                userLet[entry.Name] = entry.Value.DeepClone();
            }
        }

        // The target's row ACL applies ahead of the caller's pipeline.
        var innerStages = new List<BsonDocument> { new("$match", Acl(target, DataAction.Read)) };

        // An equality join is turned into the pipeline form: localField is bound as a let variable
        // and compared in a $match placed after the ACL match.
        if (hasLocal)
        {
            if (!spec["localField"].IsString || !spec["foreignField"].IsString)
                throw AnalysisDeny.Invalid("localField/foreignField must be strings.");

            var localField = spec["localField"].AsString;
            var foreignField = spec["foreignField"].AsString;

            if (localField.StartsWith("$") || foreignField.StartsWith("$"))
                throw AnalysisDeny.Invalid("localField/foreignField are field names, not expressions.");

            // localField is a read of the outer document, recorded as a subtree touch.
            outerTouches.Add(localField, DataAction.Read, TouchScope.Subtree, "$lookup.localField");

            var joinScope = new FieldTouchSet().Add(foreignField, DataAction.Read, TouchScope.Subtree, "$lookup.foreignField");
            // foreignField is checked against the target in a fresh inner scope, before any caller
            // stages can change it.
            RequireRead(innerScope, joinScope, "$lookup.foreignField");

            // An injected let name must not collide with an existing local, or $expr would read
            // the collision instead of the injected local-field value.
            var joinVar = "secjoin";
            // The first candidate is "secjoin". If the caller's let already holds "secjoin" and
            // "secjoin2", the loop settles on "secjoin3".
            var joinSuffix = 1;
            while (userLet.Contains(joinVar)) joinVar = "secjoin" + (++joinSuffix);

            // For localField "customerId" this binds the injected variable to "$customerId".
            userLet[joinVar] = "$" + localField;
            innerStages.Add(new BsonDocument("$match", new BsonDocument("$expr", JoinExpression(foreignField, joinVar))));
        }

        // Outer references are authorized against the outer scope.
        RequireRead(scope, outerTouches, "$lookup");

        // The narrowing projection comes after the ACL and join matches but before caller stages,
        // so the join condition can still read foreignField if it is not granted.
        if (_options.RestrictToReadableFields)
            innerStages.Add(new BsonDocument("$project", ReadableShape.InclusionProjection(ReadableShape.GrantedLeaves(target.Schema, target.Fields), true)));

        var userStages = ParsePipeline(spec.TryGetValue("pipeline", out var pv) ? pv : null, "$lookup");
        // Caller stages run in the inner scope one level deeper and are not top-level, so output
        // stages are refused inside.
        innerStages.AddRange(RewriteStages(userStages, innerScope, depth + 1, false, state));

        // The emitted $lookup is always the pipeline form, and localField/foreignField are not
        // carried over because the join now lives in the injected $match.
        var lookup = new BsonDocument { ["from"] = target.Key.CollectionName };
        if (userLet.ElementCount > 0) lookup["let"] = userLet;
        lookup["pipeline"] = new BsonArray(innerStages);
        lookup["as"] = aliasValue.AsString;

        // The alias is recorded as computed, so later references to it skip source checks. When
        // unnarrowed it is also recorded as a join, and since RequireRead checks joins before
        // computed paths, its contents are checked against the target.
        if (!scope.Derived)
        {
            var alias = AnalysisDeny.ParsePath(aliasValue.AsString, "$lookup");
            scope.Computed.Add(alias);
            if (!_options.RestrictToReadableFields)
                scope.Joined.Add((alias, target));
        }

        return new BsonDocument("$lookup", lookup);
    }

    /// <summary>
    /// Builds the join condition for the synthesized localField/foreignField $expr.
    /// </summary>
    private BsonDocument JoinExpression(string foreignField, string varName)
    {
        // Missing fields become null, so absent and null values compare the same way in every
        // branch below.
        static BsonDocument Null(string x) => new("$ifNull", new BsonArray { x, BsonNull.Value });
        static BsonDocument IsArr(BsonValue x) => new("$isArray", x);
        static BsonDocument NotArr(BsonValue x) => new("$not", new BsonArray { IsArr(x) });
        // Non-arrays are replaced by an empty array, because $size and a $in array argument raise
        // errors on non-array values.
        static BsonDocument AsArr(BsonValue x) => new("$cond", new BsonArray { IsArr(x), x, new BsonArray() });

        var left = "$" + foreignField;
        var right = "$$" + varName;
        // In StrictEquality mode the join is a plain $eq of the foreign field and the variable, so
        // arrays only match equal arrays.
        if (_options.JoinMode == LookupJoinMode.StrictEquality)
            return new BsonDocument("$eq", new BsonArray { left, right });

        var leftNull = Null(left);
        var rightNull = Null(right);
        // The five branches are: equal values; a foreign array containing a scalar local; a local
        // array containing a scalar foreign; an empty local array matching a null or missing
        // foreign; and two arrays that intersect. For example, foreign tags ["a","b"] and local
        // "a" match through the second branch.
        return new BsonDocument("$or", new BsonArray
        {
            new BsonDocument("$eq", new BsonArray { leftNull, rightNull }),
            new BsonDocument("$and", new BsonArray { IsArr(leftNull), NotArr(rightNull),
                new BsonDocument("$in", new BsonArray { rightNull, AsArr(leftNull) }) }),
            new BsonDocument("$and", new BsonArray { IsArr(rightNull), NotArr(leftNull),
                new BsonDocument("$in", new BsonArray { leftNull, AsArr(rightNull) }) }),
            new BsonDocument("$and", new BsonArray { IsArr(rightNull),
                new BsonDocument("$eq", new BsonArray { new BsonDocument("$size", AsArr(rightNull)), 0 }),
                new BsonDocument("$eq", new BsonArray { leftNull, BsonNull.Value }) }),
            new BsonDocument("$and", new BsonArray { IsArr(rightNull), IsArr(leftNull),
                new BsonDocument("$gt", new BsonArray { new BsonDocument("$size",
                    new BsonDocument("$setIntersection", new BsonArray { AsArr(rightNull), AsArr(leftNull) })), 0 }) }),
        });
    }

    private BsonDocument StageUnionWith(BsonValue arg, Scope scope, int depth, RunState state)
    {
        string coll;
        BsonValue? user = null;

        // The string form names the collection directly. The document form may only hold "coll"
        // and "pipeline", and "coll" must be a string.
        if (arg.IsString)
        {
            coll = arg.AsString;
        }
        else if (arg.IsBsonDocument)
        {
            var spec = arg.AsBsonDocument;
            foreach (var key in spec)
                if (key.Name != "coll" && key.Name != "pipeline")
                    throw AnalysisDeny.Unsupported("Unsupported $unionWith option '" + key.Name + "'.");

            if (!spec.TryGetValue("coll", out var c) || !c.IsString)
                throw AnalysisDeny.Unsupported("$unionWith requires a collection name ($documents sources are not supported).");

            coll = c.AsString;
            // The pipeline stays null when absent, and ParsePipeline turns that into an empty
            // list.
            spec.TryGetValue("pipeline", out user);
        }
        else
        {
            throw AnalysisDeny.Invalid("$unionWith requires a collection name or a document.");
        }

        var target = ResolveTarget(coll, "$unionWith", state);
        var innerScope = NewScope(target);
        // The target's own prologue goes first, so union rows pass its ACL and, when enabled, its
        // readable-field projection before the caller's stages.
        var inner = new List<BsonDocument>(Prologue(target));
        // Caller stages work in a fresh scope for the target, one level deeper and not top-level.
        inner.AddRange(RewriteStages(ParsePipeline(user, "$unionWith"), innerScope, depth + 1, false, state));

        // The result has the union of both shapes; later guarded analysis must accept a
        // touch authorized on either member.
        if (!scope.Derived && !scope.Alternates.Contains(target))
            scope.Alternates.Add(target);

        // The output always uses the document form with the resolved collection name, even when
        // the input was a bare string.
        return new BsonDocument("$unionWith", new BsonDocument
        {
            ["coll"] = target.Key.CollectionName,
            ["pipeline"] = new BsonArray(inner),
        });
    }

    /// <summary>
    /// Because this is an iterator, validation and scope changes run when the caller enumerates it;
    /// the AddRange in RewriteStages does that at once, so errors still surface during the rewrite.
    /// </summary>
    private IEnumerable<BsonDocument> StageGraphLookup(BsonValue arg, Scope scope, RunState state)
    {
        if (!arg.IsBsonDocument) throw AnalysisDeny.Invalid("$graphLookup requires a document.");
        var spec = arg.AsBsonDocument;

        // Same allowlist posture as $lookup: every option not listed here is forbidden.
        foreach (var key in spec)
            if (key.Name != "from" && key.Name != "startWith" && key.Name != "connectFromField"
                && key.Name != "connectToField" && key.Name != "as" && key.Name != "maxDepth"
                && key.Name != "depthField" && key.Name != "restrictSearchWithMatch")
                throw AnalysisDeny.Unsupported("Unsupported $graphLookup option '" + key.Name + "'.");

        // Presence is checked for the five required options before their types, so a missing
        // option gets its own message.
        foreach (var required in new[] { "from", "startWith", "connectFromField", "connectToField", "as" })
            if (!spec.Contains(required))
                throw AnalysisDeny.Invalid("$graphLookup requires '" + required + "'.");

        if (!spec["from"].IsString || !spec["connectFromField"].IsString || !spec["connectToField"].IsString
            || !spec["as"].IsString)
        {
            throw AnalysisDeny.Invalid("$graphLookup from/connectFromField/connectToField/as must be strings.");
        }

        // Resolved before any field checks, so an unknown target is reported as UnknownResource
        // ahead of field denials.
        var target = ResolveTarget(spec["from"].AsString, "$graphLookup", state);
        var innerScope = NewScope(target);

        // startWith is an expression over the outer document.
        var outerTouches = new FieldTouchSet();
        // startWith is an outer-document expression, checked against the outer scope.
        AddExpression(spec["startWith"], outerTouches, "$graphLookup.startWith");
        RequireRead(scope, outerTouches, "$graphLookup");

        // Traversal fields and the restrict filter are authorized against the target; the ACL
        // predicate is AND-ed with the caller's restriction.
        var traversal = new FieldTouchSet();
        // Both traversal fields are read from target documents, so they are checked against the
        // target along with the restrict filter's paths.
        traversal.Add(spec["connectFromField"].AsString, DataAction.Read, TouchScope.Subtree, "$graphLookup.connectFromField");
        traversal.Add(spec["connectToField"].AsString, DataAction.Read, TouchScope.Subtree, "$graphLookup.connectToField");

        BsonDocument? userRestrict = null;
        if (spec.TryGetValue("restrictSearchWithMatch", out var rv))
        {
            if (!rv.IsBsonDocument) throw AnalysisDeny.Invalid("restrictSearchWithMatch must be a document.");
            userRestrict = rv.AsBsonDocument;
            if (userRestrict.Contains("$expr"))
                throw AnalysisDeny.Unsupported("$expr is not allowed in restrictSearchWithMatch.");
            FilterAnalyzer.Collect(userRestrict, traversal, new FilterAnalyzerOptions { AllowText = false });
        }

        // Traversal reads are checked in a fresh scope for the target, without the outer scope's
        // computed paths or joins.
        RequireRead(innerScope, traversal, "$graphLookup");

        var acl = Acl(target, DataAction.Read);
        // An absent or empty restriction is replaced by the ACL alone; otherwise the caller's
        // filter and the ACL are combined with $and.
        var restrict = userRestrict is null || userRestrict.ElementCount == 0
            ? acl
            : new BsonDocument("$and", new BsonArray { userRestrict.DeepClone(), acl });

        // The clone keeps startWith, the connect fields, maxDepth and depthField as given; only
        // from and restrictSearchWithMatch are replaced.
        var rewritten = spec.DeepClone().AsBsonDocument;
        rewritten["from"] = target.Key.CollectionName;
        rewritten["restrictSearchWithMatch"] = restrict;

        var asName = spec["as"].AsString;
        // As with $lookup, the alias is recorded as computed, and also as a join when fields are
        // not narrowed.
        if (!scope.Derived)
        {
            var alias = AnalysisDeny.ParsePath(asName, "$graphLookup");
            scope.Computed.Add(alias);
            if (!_options.RestrictToReadableFields)
                scope.Joined.Add((alias, target));
        }

        yield return new BsonDocument("$graphLookup", rewritten);

        // The joined array is narrowed to the target's readable fields.
        if (_options.RestrictToReadableFields)
        {
            // A second stage cuts the joined array down to readable target fields; depthField is
            // passed only when it is a string.
            yield return ReadableShape.NarrowArrayStage(
                asName,
                target.Schema,
                target.Fields,
                spec.TryGetValue("depthField", out var dv) && dv.IsString ? dv.AsString : null);
        }
    }

    // ------------------------------------------------------------------
    // Private types
    // ------------------------------------------------------------------

    private sealed class Scope
    {
        /// <summary>
        /// Every scope is created through NewScope or Clone, both of which set Resource.
        /// </summary>
        public ResolvedResource Resource = default!;

        // Paths produced by earlier stages this run; references at or below them are not
        // checked against the source schema.
        public List<FieldPath> Computed = new();

        /// <summary>The result may acquire a $unionWith target's fields.</summary>
        public List<ResolvedResource> Alternates = new();

        /// <summary>Unnarrowed $lookup/$graphLookup aliases and the targets whose documents they hold.</summary>
        public List<(FieldPath Alias, ResolvedResource Target)> Joined = new();

        /// <summary>
        /// The schema no longer describes the stage's output shape (after $project, $group, ...):
        /// references are not checked against it.
        /// </summary>
        public bool Derived;

        /// <summary>Whether the shape is narrowed to the readable fields.</summary>
        public bool Narrowed;

        /// <summary>
        /// The lists are copied, so a facet branch can add entries without touching the original;
        /// the ResolvedResource objects they reference are shared.
        /// </summary>
        public Scope Clone() => new()
        {
            Resource = Resource,
            Derived = Derived,
            Narrowed = Narrowed,
            Computed = new(Computed),
            Alternates = new(Alternates),
            Joined = new(Joined),
        };

        /// <summary>Whether <paramref name="p"/> was written by an earlier stage, at or below any
        /// such path.</summary>
        public bool IsComputed(FieldPath p) => Computed.Any(c => p.IsSameOrDescendantOf(c));
    }

    private sealed class RunState
    {
        /// <summary>
        /// Keys are kept in first-seen order with no duplicates, and the list is handed to
        /// RewrittenPipeline.
        /// </summary>
        public List<ResourceKey> Resources = new();

        public void Note(ResourceKey k)
        {
            // A target reached by several joins is listed once; the lookup is a linear Contains.
            if (!Resources.Contains(k)) Resources.Add(k);
        }
    }
}
