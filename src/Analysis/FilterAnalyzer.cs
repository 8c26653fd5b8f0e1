using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace ObvaRen.Data.Authorization.Analysis;

/// <summary>
/// Walks a MongoDB filter document and records every field it examines.
///
/// A filter decides which documents match, so every field it reads has to be something the caller is
/// allowed to read. Anything it cannot parse throws: an unknown operator, an operator outside its allowed
/// position or a malformed argument is a denial, not a guess.
/// </summary>
public static class FilterAnalyzer
{
    private const int MaxDepth = 64;

    /// <summary>
    /// Analyzes a filter and returns the fields it reads together with its top-level equalities.
    /// </summary>
    public static FilterAnalysis Analyze(BsonDocument filter, FilterAnalyzerOptions? options = null)
    {
        options ??= new FilterAnalyzerOptions();
        var touches = new FieldTouchSet();

        // A null or empty filter matches every document, so it reads no field and yields no
        // equality; the last flag marks this case for the caller.
        if (filter is null || filter.ElementCount == 0)
        {
            // No filter at all: nothing to report, and no equality may be invented.
            return new FilterAnalysis(touches, new Dictionary<string, BsonValue>(StringComparer.Ordinal), false, true);
        }

        var ctx = new Ctx { Touches = touches, Options = options };
        WalkCondition(filter, prefix: string.Empty, keyMap: null, ctx, depth: 0);

        var equality = new Dictionary<string, BsonValue>(StringComparer.Ordinal);
        var duplicates = new HashSet<string>(StringComparer.Ordinal);
        // Equalities are gathered only after the walk succeeds, so a filter that throws never
        // reports partial equalities.
        CollectEquality(filter, equality, duplicates, 0);
        // A field seen twice, or compared by anything but plain equality, is dropped: { a: 1,
        // $and: [ { a: 2 } ] } yields no entry for a rather than one of the two values.
        foreach (var key in duplicates)
        {
            equality.Remove(key);
        }

        return new FilterAnalysis(touches, equality, ctx.UsesText, false);
    }

    /// <summary>
    /// Internal: records the fields a filter reads into an existing touch set.
    /// </summary>
    internal static void Collect(BsonDocument filter, FieldTouchSet touches, FilterAnalyzerOptions? options = null)
    {
        // Same empty-filter rule as Analyze, but the caller's touch set is left untouched and no
        // text flag is reported.
        if (filter is null || filter.ElementCount == 0)
        {
            return;
        }

        var ctx = new Ctx { Touches = touches, Options = options ?? new FilterAnalyzerOptions() };
        WalkCondition(filter, prefix: string.Empty, keyMap: null, ctx, depth: 0);
    }

    /// <summary>
    /// Fields a sort document reads. Sorting by an unreadable field reveals document order, which is
    /// already enough to rank rows the caller could not see.
    /// </summary>
    public static FieldTouchSet AnalyzeSort(BsonDocument? sort)
    {
        var touches = new FieldTouchSet();
        if (sort is null)
        {
            return touches;
        }

        foreach (var element in sort)
        {
            // Only plain direction values are accepted; any document value is refused rather than
            // guessed at.
            if (element.Value.IsBsonDocument)
            {
                // $meta, $computed or arbitrary expression sorting.
                throw AnalysisDeny.Unsupported("Sort by expression/$meta is not supported.", element.Name);
            }

            // Subtree scope because ordering by a field exposes its value's rank among documents.
            touches.Add(element.Name, DataAction.Read, TouchScope.Subtree, "sort");
        }

        return touches;
    }

    /// <summary>Whether the filter is nothing more than <c>{ _id: &lt;value&gt; }</c> or <c>{ _id: { $eq: value } }</c>.</summary>
    public static bool IsSimpleIdEquality(BsonDocument filter, out BsonValue? id)
    {
        id = null;
        if (filter is null || filter.ElementCount != 1 || filter.GetElement(0).Name != "_id")
        {
            return false;
        }

        var value = filter["_id"];
        if (value.IsBsonDocument)
        {
            var doc = value.AsBsonDocument;
            // An all-operator document is a condition; only a lone $eq still counts as a plain id
            // match.
            if (doc.ElementCount > 0 && doc.Names.All(n => n.StartsWith("$", StringComparison.Ordinal)))
            {
                if (doc.ElementCount != 1 || doc.GetElement(0).Name != "$eq")
                {
                    return false;
                }

                value = doc["$eq"];
            }
            else if (doc.Names.Any(n => n.StartsWith("$", StringComparison.Ordinal)))
            {
                return false;
            }
        }

        // Null, regex and undefined ids can match many documents or none in ways a single id
        // lookup does not.
        if (value.IsBsonNull || value.BsonType == BsonType.RegularExpression || value.BsonType == BsonType.Undefined)
        {
            return false;
        }

        id = value;
        return true;
    }

    // --- Core walk -------------------------------------------------------------------------------

    private sealed class Ctx
    {
        public FieldTouchSet Touches = null!;
        public FilterAnalyzerOptions Options = null!;
        public bool UsesText;
    }

    private static void WalkCondition(BsonDocument doc, string prefix, Func<string, string>? keyMap, Ctx ctx, int depth)
    {
        // Depth grows at every nested level, so a deeply nested or self-repeating filter is
        // refused instead of exhausting the stack.
        if (depth > MaxDepth)
        {
            throw AnalysisDeny.Invalid("Filter nesting is too deep.");
        }

        foreach (var element in doc)
        {
            var name = element.Name;

            switch (name)
            {
                case "$and":
                case "$or":
                case "$nor":
                    // An empty logical array is rejected by the server; treating it as a denial
                    // keeps the analyzer from accepting what would not run.
                    if (!element.Value.IsBsonArray || element.Value.AsBsonArray.Count == 0)
                    {
                        throw AnalysisDeny.Invalid($"{name} requires a non-empty array.");
                    }

                    foreach (var child in element.Value.AsBsonArray)
                    {
                        if (!child.IsBsonDocument)
                        {
                            throw AnalysisDeny.Invalid($"{name} requires an array of documents.");
                        }

                        WalkCondition(child.AsBsonDocument, prefix, keyMap, ctx, depth + 1);
                    }

                    continue;

                case "$expr":
                    // Prefix is non-empty inside $elemMatch and CollectScoped, and keyMap is set
                    // for CollectMapped, so both cases are refused.
                    if (prefix.Length > 0 || keyMap is not null)
                    {
                        // $expr sees the whole document; inside $elemMatch or under a key map there is no
                        // whole document in the caller's terms.
                        throw AnalysisDeny.Unsupported("$expr is only supported at the top level of a filter.");
                    }

                    BsonFieldReferenceWalker.Walk(element.Value).AddTo(ctx.Touches, DataAction.Read, "$expr");
                    continue;

                case "$text":
                    // $text at the top level only, and only when the options allow it; it records
                    // no field touch and only sets the text flag.
                    if (!ctx.Options.AllowText || prefix.Length > 0)
                    {
                        throw AnalysisDeny.Unsupported("$text is not permitted for this entity.");
                    }

                    ctx.UsesText = true;
                    continue;

                case "$where":
                case "$jsonSchema":
                    throw AnalysisDeny.Unsupported($"{name} is not permitted.");

                // These operators read no field, so they add no touches.
                case "$comment":
                case "$alwaysTrue":
                case "$alwaysFalse":
                case "$sampleRate":
                    continue;
            }

            // Any other operator name reaching here is unknown to the walk above.
            if (name.Length > 0 && name[0] == '$')
            {
                if (prefix.Length == 0)
                {
                    throw AnalysisDeny.Unsupported($"Unknown top-level query operator '{name}'.");
                }

                // A bare operator key here belongs to the enclosing field.
                WalkFieldOperator(prefix, name, element.Value, ctx, depth + 1);
                continue;
            }

            // The key map renames only plain field names, never operators.
            var key = keyMap is null ? name : keyMap(name);
            WalkFieldValue(AnalysisDeny.Join(prefix, key)!, element.Value, ctx, depth + 1);
        }
    }

    private static bool IsOperatorDocument(BsonValue value, out bool mixed)
    {
        mixed = false;
        if (!value.IsBsonDocument)
        {
            return false;
        }

        var doc = value.AsBsonDocument;
        if (doc.ElementCount == 0)
        {
            return false;
        }

        // Example: { $gt: 1, b: 2 } counts one operator among two keys, so it is mixed and not an
        // operator document.
        var operators = doc.Names.Count(n => n.StartsWith("$", StringComparison.Ordinal));
        if (operators == 0)
        {
            return false;
        }

        // Mixed documents return false with mixed set, letting WalkFieldValue refuse them instead
        // of treating them as a literal value.
        if (operators != doc.ElementCount)
        {
            mixed = true;
            return false;
        }

        return true;
    }

    private static void WalkFieldValue(string path, BsonValue value, Ctx ctx, int depth)
    {
        if (IsOperatorDocument(value, out var mixed))
        {
            foreach (var element in value.AsBsonDocument)
            {
                WalkFieldOperator(path, element.Name, element.Value, ctx, depth + 1);
            }

            return;
        }

        if (mixed)
        {
            throw AnalysisDeny.Invalid("A field condition mixes operators and field names.", path);
        }

        // Bare value: implicit $eq. A non-document value is bit-exact equality; an embedded document is a
        // whole-subdocument comparison and reads the entire subtree.
        ctx.Touches.Add(
            path,
            DataAction.Read,
            IsShapeOnly("$eq", value) ? TouchScope.Shape : TouchScope.Subtree,
            "equality");
    }

    private static readonly HashSet<string> SimpleFieldOperators = new(StringComparer.Ordinal)
    {
        "$eq", "$ne", "$gt", "$gte", "$lt", "$lte",
        "$in", "$nin",
        "$exists", "$type", "$size", "$mod",
        "$regex", "$options",
        "$bitsAllSet", "$bitsAnySet", "$bitsAllClear", "$bitsAnyClear",
        "$geoWithin", "$geoIntersects", "$near", "$nearSphere", "$minDistance", "$maxDistance",
        "$box", "$center", "$centerSphere", "$polygon", "$geometry", "$uniqueDocs",
    };

    private static bool IsShapeOnly(string op, BsonValue arg)
    {
        // Comparisons against null, an empty array or an empty document only reveal shape, not content.
        if (op is "$exists" or "$type" or "$size")
        {
            return true;
        }

        // Example: { a: null } or { a: { $ne: [] } } records only Shape for a, while { a: 5 }
        // records Subtree.
        return op == "$eq" || op == "$ne"
            ? arg.IsBsonNull || (arg.IsBsonArray && arg.AsBsonArray.Count == 0) || (arg.IsBsonDocument && arg.AsBsonDocument.ElementCount == 0)
            : false;
    }

    private static void WalkFieldOperator(string path, string op, BsonValue arg, Ctx ctx, int depth)
    {
        if (depth > MaxDepth)
        {
            throw AnalysisDeny.Invalid("Filter nesting is too deep.");
        }

        switch (op)
        {
            case "$elemMatch":
                WalkElemMatch(path, arg, ctx, depth + 1);
                return;

            case "$all":
                if (!arg.IsBsonArray)
                {
                    throw AnalysisDeny.Invalid("$all requires an array.", path);
                }

                foreach (var member in arg.AsBsonArray)
                {
                    // An $elemMatch member of $all walks its inner condition under the array's
                    // path; every other member reads the whole field.
                    if (member.IsBsonDocument && member.AsBsonDocument.Contains("$elemMatch"))
                    {
                        WalkElemMatch(path, member.AsBsonDocument["$elemMatch"], ctx, depth + 1);
                    }
                    else
                    {
                        ctx.Touches.Add(path, DataAction.Read, TouchScope.Subtree, op);
                    }
                }

                // An empty $all still reads the field.
                if (arg.AsBsonArray.Count == 0)
                {
                    ctx.Touches.Add(path, DataAction.Read, TouchScope.Subtree, op);
                }

                return;

            case "$not":
                // $not over operators applies each inner operator to the same field, recursing
                // with the same path.
                if (IsOperatorDocument(arg, out _))
                {
                    foreach (var element in arg.AsBsonDocument)
                    {
                        WalkFieldOperator(path, element.Name, element.Value, ctx, depth + 1);
                    }

                    return;
                }

                if (arg.BsonType == BsonType.RegularExpression)
                {
                    ctx.Touches.Add(path, DataAction.Read, TouchScope.Subtree, op);
                    return;
                }

                throw AnalysisDeny.Invalid("$not requires an operator expression or a regex.", path);
        }

        // Everything outside this list, including operators valid on the server, is refused so
        // that no unknown field read goes unrecorded.
        if (SimpleFieldOperators.Contains(op))
        {
            ctx.Touches.Add(path, DataAction.Read, IsShapeOnly(op, arg) ? TouchScope.Shape : TouchScope.Subtree, op);
            return;
        }

        throw AnalysisDeny.Unsupported($"Unknown or unsupported query operator '{op}'.", path);
    }

    private static void WalkElemMatch(string path, BsonValue arg, Ctx ctx, int depth)
    {
        if (!arg.IsBsonDocument)
        {
            throw AnalysisDeny.Invalid("$elemMatch requires a document.", path);
        }

        var doc = arg.AsBsonDocument;
        // An empty $elemMatch still tests whether the field holds a document element, so it counts
        // as reading the field.
        if (doc.ElementCount == 0)
        {
            ctx.Touches.Add(path, DataAction.Read, TouchScope.Subtree, "$elemMatch");
            return;
        }

        // Keys inside are relative to each array element, so they are walked under the array's path.
        WalkCondition(doc, path, keyMap: null, ctx, depth + 1);
    }

    /// <summary>
    /// Internal: walk with field names routed through <c>keyMap</c>, adding the fields read to <c>touches</c>.
    /// </summary>
    internal static void CollectMapped(BsonDocument filter, Func<string, string> keyMap, FieldTouchSet touches)
    {
        // Default options are used here, so $text is always refused on this path.
        var ctx = new Ctx { Touches = touches, Options = new FilterAnalyzerOptions() };
        WalkCondition(filter, string.Empty, keyMap, ctx, 0);
    }

    /// <summary>
    /// Internal: walk a condition whose field names are relative to the dotted <c>prefix</c>.
    /// </summary>
    internal static void CollectScoped(BsonDocument condition, string prefix, FieldTouchSet touches)
    {
        var ctx = new Ctx { Touches = touches, Options = new FilterAnalyzerOptions() };
        WalkCondition(condition, prefix, keyMap: null, ctx, 0);
    }

    // --- Equality collection ---------------------------------------------------------------------

    /// <summary>
    /// Field equalities at the top level and inside <c>$and</c>. A field that appears twice or is compared by
    /// anything other than plain equality is marked as a duplicate so the caller drops it.
    /// </summary>
    private static void CollectEquality(BsonDocument doc, Dictionary<string, BsonValue> equality, HashSet<string> duplicates, int depth)
    {
        // Equality collection stops silently past depth 8; deeper equalities are simply not
        // reported, which only narrows the result.
        if (depth > 8)
        {
            return;
        }

        foreach (var element in doc)
        {
            if (element.Name == "$and" && element.Value.IsBsonArray)
            {
                foreach (var child in element.Value.AsBsonArray)
                {
                    if (child.IsBsonDocument)
                    {
                        CollectEquality(child.AsBsonDocument, equality, duplicates, depth + 1);
                    }
                }

                continue;
            }

            if (element.Name.StartsWith("$", StringComparison.Ordinal))
            {
                continue;
            }

            BsonValue? scalar = null;
            // An operator document other than a lone $eq gives no scalar, so that field is marked
            // as a duplicate and dropped.
            if (IsOperatorDocument(element.Value, out _))
            {
                var op = element.Value.AsBsonDocument;
                if (op.ElementCount == 1 && op.GetElement(0).Name == "$eq")
                {
                    scalar = op["$eq"];
                }
            }
            else if (element.Value.BsonType != BsonType.RegularExpression)
            {
                scalar = element.Value;
            }

            if (scalar is null)
            {
                duplicates.Add(element.Name);
                continue;
            }

            if (equality.ContainsKey(element.Name))
            {
                duplicates.Add(element.Name);
            }
            else
            {
                equality[element.Name] = scalar;
            }
        }
    }
}
