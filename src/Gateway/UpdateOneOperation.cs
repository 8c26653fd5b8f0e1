/*
 * Builds single-row and multi-row update operations that copy the caller's filter, update and
 * array filters at construction and hand them, differing only in the many flag, to
 * UpdateSupport.RunAsync. RunAsync checks the resource, the filter and the fields the update
 * touches, then merges the update ACL and soft-delete predicate into the filter. It optionally
 * stamps the last update and sends one non-upserting update, so the outcome's upserted count is
 * always 0.
 */
using ObvaRen.Data.Authorization.Analysis;
using MongoDB.Bson;
using MongoDB.Driver;

namespace ObvaRen.Data.Authorization.Gateway;

/// <summary>Updates the first matching row.</summary>
public sealed class UpdateOneOperation<T> : WriteOperationBase<UpdateOutcome>
{
    private readonly ResourceRef _resource;
    private readonly BsonDocument _filter;
    private readonly BsonValue _update;
    private readonly IReadOnlyList<BsonDocument>? _arrayFilters;

    public UpdateOneOperation(ResourceRef resource, FilterDefinition<T> filter, UpdateDefinition<T> update,
                              IEnumerable<BsonDocument>? arrayFilters = null)
    {
        _resource = resource ?? throw new ArgumentNullException(nameof(resource));
        if (update is null) throw new ArgumentNullException(nameof(update));
        _filter = WriteSupport.RenderFilter(filter);
        _update = WriteSupport.RenderUpdate(update);
        // CloneFilters turns a null argument into an empty list and rejects null entries.
        _arrayFilters = UpdateSupport.CloneFilters(arrayFilters);
    }

    public UpdateOneOperation(ResourceRef resource, BsonDocument filter, BsonDocument update,
                              IEnumerable<BsonDocument>? arrayFilters = null)
    {
        _resource = resource ?? throw new ArgumentNullException(nameof(resource));
        if (update is null) throw new ArgumentNullException(nameof(update));
        // A null filter becomes an empty document, so only the ACL and soft-delete clauses that
        // RunAsync adds restrict the match. A given filter is deep-cloned, so later changes by the
        // caller do not reach the operation.
        _filter = filter is null ? new BsonDocument() : filter.DeepClone().AsBsonDocument;
        _update = update.DeepClone();
        _arrayFilters = UpdateSupport.CloneFilters(arrayFilters);
    }

    public override ResourceRef Resource => _resource;
    public override DataAction Action => DataAction.Update;
    public SoftDeleteMode SoftDelete { get; set; }
    /// <summary>
    /// Defaults to false, unlike the replacement operation, where stamping is on by default.
    /// </summary>
    public bool StampLastUpdate { get; set; }

    /// <summary>
    /// Identical to UpdateManyOperation's execution except for many: false, which limits the write
    /// to the first matching row.
    /// </summary>
    internal override Task<UpdateOutcome> ExecuteAsync(OperationContext context, CancellationToken cancellationToken)
        => UpdateSupport.RunAsync(context, Clock, _filter, _update, _arrayFilters,
            many: false, SoftDelete, StampLastUpdate, cancellationToken);
}

/// <summary>Updates every matching row.</summary>
public sealed class UpdateManyOperation<T> : WriteOperationBase<UpdateOutcome>
{
    private readonly ResourceRef _resource;
    private readonly BsonDocument _filter;
    private readonly BsonValue _update;
    private readonly IReadOnlyList<BsonDocument>? _arrayFilters;

    public UpdateManyOperation(ResourceRef resource, FilterDefinition<T> filter, UpdateDefinition<T> update,
                               IEnumerable<BsonDocument>? arrayFilters = null)
    {
        _resource = resource ?? throw new ArgumentNullException(nameof(resource));
        if (update is null) throw new ArgumentNullException(nameof(update));
        _filter = WriteSupport.RenderFilter(filter);
        _update = WriteSupport.RenderUpdate(update);
        _arrayFilters = UpdateSupport.CloneFilters(arrayFilters);
    }

    public UpdateManyOperation(ResourceRef resource, BsonDocument filter, BsonDocument update,
                               IEnumerable<BsonDocument>? arrayFilters = null)
    {
        _resource = resource ?? throw new ArgumentNullException(nameof(resource));
        if (update is null) throw new ArgumentNullException(nameof(update));
        _filter = filter is null ? new BsonDocument() : filter.DeepClone().AsBsonDocument;
        _update = update.DeepClone();
        _arrayFilters = UpdateSupport.CloneFilters(arrayFilters);
    }

    public override ResourceRef Resource => _resource;
    public override DataAction Action => DataAction.Update;
    public SoftDeleteMode SoftDelete { get; set; }
    public bool StampLastUpdate { get; set; }

    /// <summary>
    /// many: true applies the same update to every row that passes the composed filter.
    /// </summary>
    internal override Task<UpdateOutcome> ExecuteAsync(OperationContext context, CancellationToken cancellationToken)
        => UpdateSupport.RunAsync(context, Clock, _filter, _update, _arrayFilters,
            many: true, SoftDelete, StampLastUpdate, cancellationToken);
}

/// <summary>Shared by the update operations.</summary>
internal static class UpdateSupport
{
    public static IReadOnlyList<BsonDocument> CloneFilters(IEnumerable<BsonDocument>? arrayFilters)
        => arrayFilters is null
            ? Array.Empty<BsonDocument>()
            : arrayFilters.Select(a =>
            {
                // ToList forces the lazy Select, so a null entry throws inside the constructor
                // rather than later at execution.
                if (a is null) throw new ArgumentException("arrayFilters must not contain null.");
                return a.DeepClone().AsBsonDocument;
            }).ToList();

    public static async Task<UpdateOutcome> RunAsync(OperationContext ctx, IClock clock, BsonDocument callerFilter,
                                                     BsonValue update, IReadOnlyList<BsonDocument>? arrayFilters,
                                                     bool many, SoftDeleteMode soft, bool stampLastUpdate,
                                                     CancellationToken ct)
    {
        ctx.Resource.RequireEntity(DataAction.Update);
        // The caller's own filter is checked before the ACL clauses are merged in, so the
        // principal must be allowed to read every field it filters on.
        WriteSupport.RequireFilterReadable(ctx, callerFilter);
        var analysis = UpdateAnalyzer.Analyze(update, arrayFilters, ctx.Resource.Schema, new UpdateAnalyzerOptions());
        // The touched fields are checked before any filter is composed or write is sent, so a
        // refused field ends the operation with nothing written.
        WriteSupport.RequireTouches(ctx, analysis.RawTouches);

        var filter = WriteSupport.Compose(ctx, callerFilter, DataAction.Update,
            WriteSupport.SoftDeletePredicate(ctx, soft));
        // Stamping works on a deep copy, so the stored _update keeps its original form and a
        // second execution does not carry an earlier stamp.
        var document = update.AsBsonDocument.DeepClone().AsBsonDocument;
        // The stamp is added after RequireTouches has run, so the stamp fields are not subject to
        // that field check.
        if (stampLastUpdate) WriteSupport.AddLastUpdateStamp(document, ctx, clock.UtcNow);

        var result = await WriteSupport.UpdateAsync(ctx, many, filter, document, arrayFilters,
                                                    upsert: false, ct).ConfigureAwait(false);
        // Upsert is always false here, so the upserted count is passed as 0.
        return WriteSupport.ToOutcome(result, upserted: 0);
    }
}
