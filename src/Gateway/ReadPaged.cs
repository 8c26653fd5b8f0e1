using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using ObvaRen.Data.Authorization.Analysis;
using ObvaRen.Data.Authorization.Gateway.Control;

namespace ObvaRen.Data.Authorization.Gateway;

/// <summary>
/// The read + total-count pair of the pagination wrappers, and the ordered-values pagination that ranks
/// rows with an aggregation pipeline.
/// </summary>
internal static class ReadPaged
{
    /// <summary>
    /// Reserved field the ranking expression is written into; a sort may not name it.
    /// </summary>
    public const string OrderField = "__secOrd";

    /// <summary>Executes a paged find and its count, wrapping the rows and total.</summary>
    public static async Task<ControlPage<TOut>> RunAsync<T, TOut>(
        OperationContext ctx,
        BsonDocument callerFilter,
        ReadShape shape,
        string? orderByField,
        string[]? orderedValues,
        bool? ascending,
        bool skipTotal,
        CancellationToken ct)
    {
        // The ranking path needs both a non-blank field and at least one value; otherwise this
        // falls back to the plain find and count.
        var ordered = !string.IsNullOrWhiteSpace(orderByField) && orderedValues != null && orderedValues.Length > 0;
        var plan = ReadFind.MakePlan(ctx, callerFilter, shape, null, false, ct);
        if (!ordered)
        {
            // The count runs over the same authorized filter the page runs with, under the Simple collation.
            var total = skipTotal
                ? 0L
                : await ReadFind.CountAsync(ctx, plan.Filter, ct).ConfigureAwait(false);
            return new ControlPage<TOut>(await ReadFind.FindAsync<T, TOut>(ctx, plan, ct).ConfigureAwait(false), total);
        }

        // The ranking field must be readable under the run's authorization, so a denied field
        // cannot leak through the ranking.
        var fieldPath = plan.Run.RequireReadableField(orderByField!, "orderBy");

        // Direction: explicit ascending wins; else ascending when the requested sort's first key is 1.
        var ascend = ascending ?? DefaultAscending(shape.Sort);

        // Order keys: the ranking first, then the planned sort keys, then _id as the tiebreaker.
        var sort = plan.Run.PlanSort(shape.Sort, false);
        // A caller sort key with the reserved name would be overwritten by the ranking value, so
        // it is refused.
        if (sort.Contains(OrderField))
        {
            throw new DataAccessDeniedException(
                DenyCode.InvalidPlan,
                "The sort key '" + OrderField + "' is reserved.",
                plan.Run.ResourceName,
                null);
        }

        var stableSort = new BsonDocument(OrderField, ascend ? 1 : -1);
        foreach (var element in sort)
        {
            // The caller's sort keys follow the rank, so they only order rows that share the same
            // rank.
            stableSort[element.Name] = element.Value;
        }

        if (!stableSort.Contains("_id"))
        {
            // _id ascending is added last so rows with equal keys keep one order across pages.
            stableSort["_id"] = 1;
        }

        var stages = new List<BsonDocument>
        {
            new("$match", plan.Filter),
            new("$addFields", new BsonDocument(OrderField, OrderExpression(fieldPath.Value, orderedValues!))),
            new("$sort", stableSort)
        };
        // Skip and limit follow the sort, so they slice the ranked order.
        if (plan.Skip.HasValue)
        {
            stages.Add(new BsonDocument("$skip", plan.Skip.Value));
        }

        if (plan.Limit.HasValue)
        {
            stages.Add(new BsonDocument("$limit", plan.Limit.Value));
        }

        // The projection is the final stage, so the earlier stages can still use fields it may
        // drop.
        stages.Add(new BsonDocument("$project", plan.Projection.Projection));

        // The count uses the same composed filter as the $match stage, so the total covers the
        // whole filtered set and not just the page.
        var count = await ReadFind.CountAsync(ctx, plan.Filter, ct).ConfigureAwait(false);

        // AllowDiskUse lets the $sort stage spill to disk on large sets; the Simple collation
        // matches the count.
        var document = await ctx.Collection<BsonDocument>().AggregateAsync(
            PipelineDefinition<BsonDocument, BsonDocument>.Create(stages, null),
            new AggregateOptions { Collation = Collation.Simple, AllowDiskUse = true },
            ct).ConfigureAwait(false);
        var projected = await document.ToListAsync(ct).ConfigureAwait(false);
        // Each aggregated document is converted to TOut one by one.
        return new ControlPage<TOut>(projected.Select(ReadExec.Convert<TOut>).ToList(), count);
    }

    /// <summary>Ascending when there is no sort or its first key is numeric 1; otherwise descending.</summary>
    private static bool DefaultAscending(BsonDocument? sort)
    {
        if (sort == null || sort.ElementCount == 0)
        {
            return true;
        }

        var first = sort.GetElement(0).Value;
        // Only a numeric 1 counts as ascending. Example: {name: -1} or a non-numeric first key
        // gives descending.
        return first.IsNumeric && first.ToDouble() == 1;
    }

    /// <summary>
    /// The index in the ordered list of the first character of the document's field value (converted to
    /// string; missing, null or unconvertible values as empty), or the list length when it is not in the list.
    /// </summary>
    private static BsonDocument OrderExpression(string fieldPath, string[] orderedValues)
    {
        var at = new BsonDocument("$substrCP", new BsonArray
        {
            new BsonDocument("$convert", new BsonDocument
            {
                { "input", "$" + fieldPath },
                { "to", "string" },
                { "onError", "" },
                { "onNull", "" }
            }),
            0,
            1
        });
        // $literal stops a value that begins with '$' from being read as a field path inside the
        // expression.
        var values = new BsonDocument("$literal", new BsonArray(orderedValues.Select(v => new BsonString(v))));
        // Misses rank as the list length, after every listed value. Example: with ["b","a"],
        // "apple" ranks 1, "bear" ranks 0, and "zoo" or a missing field ranks 2, unless "" is
        // itself in the list.
        return new BsonDocument("$let", new BsonDocument
        {
            { "vars", new BsonDocument("i", new BsonDocument("$indexOfArray", new BsonArray { values, at })) },
            { "in", new BsonDocument("$cond", new BsonArray { new BsonDocument("$lt", new BsonArray { "$$i", 0 }), orderedValues.Length, "$$i" }) }
        });
    }
}
