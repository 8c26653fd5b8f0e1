/*
 * Plans and runs the filtered, sorted and projected find that the read operations share. MakePlan
 * begins a ReadRun, composes the caller filter with the soft-delete mode, normalises skip and
 * limit, and plans sort and projection into a Plan. FindAsync turns that Plan into one driver find
 * and drains it to a list. CountAsync counts matches of an already composed filter under the
 * Simple collation. RunAsync is MakePlan followed by FindAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using ObvaRen.Data.Authorization.Analysis;

namespace ObvaRen.Data.Authorization.Gateway;

/// <summary>
/// The shared find/find-one/count tail of the typed read operations and the ordered-values paging wrapper.
/// </summary>
internal static class ReadFind
{
    /// <summary>The find plan: filter, sort, projection and skip/limit — no execution.</summary>
    internal sealed class Plan
    {
        /// <summary>
        /// Kept so later steps, such as paging, can plan further sorts and check readable fields on
        /// the same run.
        /// </summary>
        public ReadRun Run = null!;
        public BsonDocument Filter = null!;
        public BsonDocument Sort = null!;
        public ProjectionPlan Projection = null!;
        public int? Skip;
        public int? Limit;
    }

    /// <summary>
    /// Pipeline order: filter, sort, projection, skip, limit.
    /// </summary>
    public static Plan MakePlan(
        OperationContext ctx,
        BsonDocument callerFilter,
        ReadShape shape,
        int? forceLimit,
        bool alwaysStabilize,
        CancellationToken ct)
    {
        // The run is begun before the filter, sort and projection are planned from it.
        ReadRun run = ReadRun.Begin(ctx, ct);
        var filter = run.Compose(callerFilter, shape.SoftDelete);
        var skip = ReadExec.Positive(shape.Skip);
        // A forced limit replaces the caller's limit; find-one passes 1, so a shape limit of 50
        // becomes 1.
        var limit = ReadExec.Positive(forceLimit ?? shape.Limit);
        // Stabilising looks at the caller's own limit, not the forced one, so a forced limit alone
        // does not trigger it.
        return new Plan
        {
            Run = run,
            Filter = filter,
            Skip = skip,
            Limit = limit,
            Sort = run.PlanSort(shape.Sort, alwaysStabilize || skip.HasValue || ReadExec.Positive(shape.Limit).HasValue),
            Projection = run.PlanProjection(shape.Projection, shape.FieldNames)
        };
    }

    /// <summary>Executes the plan into projected result rows.</summary>
    public static async Task<List<TOut>> FindAsync<T, TOut>(OperationContext ctx, Plan p, CancellationToken ct)
    {
        IFindFluent<T, T> find = ctx.Collection<T>().Find(new BsonDocumentFilterDefinition<T>(p.Filter), ReadExec.FindOpts());
        // An empty sort document adds no sort stage.
        if (p.Sort.ElementCount > 0)
        {
            find = find.Sort(new BsonDocumentSortDefinition<T>(p.Sort));
        }

        IFindFluent<T, TOut> view = find.Project<TOut>(
            new BsonDocumentProjectionDefinition<T, TOut>(p.Projection.Projection));
        if (p.Skip.HasValue)
        {
            view = view.Skip(p.Skip);
        }

        if (p.Limit.HasValue)
        {
            view = view.Limit(p.Limit);
        }

        return await view.ToListAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A null limit counts every match; otherwise counting stops at the limit.
    /// </summary>
    public static Task<long> CountAsync(OperationContext ctx, BsonDocument filter, CancellationToken ct, long? limit = null)
        => ctx.Collection<BsonDocument>().CountDocumentsAsync(
            new BsonDocumentFilterDefinition<BsonDocument>(filter),
            new CountOptions { Collation = Collation.Simple, Limit = limit },
            ct);

    public static Task<List<TOut>> RunAsync<T, TOut>(
        OperationContext ctx,
        BsonDocument callerFilter,
        ReadShape shape,
        int? forceLimit,
        bool alwaysStabilize,
        CancellationToken ct)
    {
        var plan = MakePlan(ctx, callerFilter, shape, forceLimit, alwaysStabilize, ct);
        return FindAsync<T, TOut>(ctx, plan, ct);
    }
}
