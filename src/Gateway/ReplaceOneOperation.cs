using ObvaRen.Data.Authorization.Analysis;
using MongoDB.Bson;
using MongoDB.Driver;

namespace ObvaRen.Data.Authorization.Gateway;

/// <summary>
/// Replaces one whole row with a model entity, writing only the difference.
/// </summary>
public sealed class ReplaceOneOperation<T> : WriteOperationBase<UpdateOutcome> where T : class
{
    private readonly ResourceRef _resource;
    private readonly T _entity;
    private readonly BsonValue? _explicitId;

    /// <summary>Retries (0–10) for the read-plan-update race. Defaults to 3.</summary>
    public int MaxRetries { get; set; } = 3;

    /// <summary>
    /// Stamp <c>LastUpdateDate</c>/<c>LastUpdatedBy</c>. The stamp is part of
    /// the replacement, so a write that does nothing else changes nothing at
    /// all — including not the stamp. Defaults to <see langword="true"/>.
    /// </summary>
    public bool StampLastUpdate { get; set; } = true;

    public ReplaceOneOperation(ResourceRef resource, T entity)
    {
        _resource = resource ?? throw new ArgumentNullException(nameof(resource));
        _entity = entity ?? throw new ArgumentNullException(nameof(entity));
    }

    public ReplaceOneOperation(ResourceRef resource, T entity, BsonValue id) : this(resource, entity)
    {
        // A blank _id is never a legitimate identity.
        if (WriteSupport.IsBlankId(id)) throw new System.ArgumentException("A non-empty _id is required.", nameof(id));
        _explicitId = id;
    }

    /// <summary>
    /// A replacement targeted by filter. Only an equality on <c>_id</c> is
    /// accepted, because a replacement is meaningful for one known row.
    /// </summary>
    public static ReplaceOneOperation<T> ByFilter(ResourceRef resource, T entity, FilterDefinition<T> filter)
    {
        var doc = WriteSupport.RenderFilter(filter);
        // Anything but a lone _id equality is rejected.
        if (!Analysis.FilterAnalyzer.IsSimpleIdEquality(doc, out var id))
            throw AnalysisDeny.Invalid("A replacement must target a single _id.");
        return new ReplaceOneOperation<T>(resource, entity, id);
    }

    public override ResourceRef Resource => _resource;
    public override DataAction Action => DataAction.Update;

    /// <summary>
    /// Optimistic concurrency: the named field of the entity must equal the
    /// stored value, otherwise the operation throws
    /// <see cref="DataAccessConflictException"/> before the write.
    /// </summary>
    public string? VersionField { get; set; }

    public SoftDeleteMode SoftDelete { get; set; }

    // Test hook: invoked between the snapshot read and the guarded update of
    // each attempt.
    internal Func<int, Task>? BeforeGuardedWrite { get; set; }

    internal override async Task<UpdateOutcome> ExecuteAsync(OperationContext context, CancellationToken cancellationToken)
    {
        context.Resource.RequireEntity(DataAction.Update);
        // The range is enforced here at execution, not when the property is set.
        if (MaxRetries < 0 || MaxRetries > 10)
            throw AnalysisDeny.Invalid("MaxRetries must be between 0 and 10.");
        var resourceName = WriteSupport.ResourceName(context);
        // The id is resolved in three ways. A non-blank entity _id wins and must equal any id
        // given at construction. With no entity id, the constructor id is used. If both are blank,
        // the call is rejected.
        var replacement = WriteSupport.ToBson(_entity);
        // The id from the entity, or the one given at construction — the same
        // value the row is addressed by and the guards are scoped to.
        BsonValue? id = _explicitId;
        if (replacement.TryGetValue("_id", out var entityId) && !WriteSupport.IsBlankId(entityId))
        {
            if (id is not null && !ReplaceDiffPlanner.ValuesEqual(id, entityId))
                throw AnalysisDeny.Invalid("The entity id does not match the replacement target.");
            id = entityId;
        }
        if (WriteSupport.IsBlankId(id))
            throw AnalysisDeny.Invalid("A replacement requires the _id of the row.");
        // The resolved id is written back, so the replacement always carries the same _id that the
        // filters use.
        replacement["_id"] = id!;

        var acl = WriteSupport.AclFor(context, DataAction.Update);
        var soft = WriteSupport.SoftDeletePredicate(context, SoftDelete);
        // The snapshot read filter applies the ACL — the replacement is only
        // ever applied to a row the principal could update.
        var readFilter = FilterComposer.And(new BsonDocument("_id", id), acl, soft);

        // The loop makes MaxRetries + 1 attempts: the default 3 allows four. With 0, the first
        // guard miss throws.
        for (var attempt = 0; ; attempt++)
        {
            // The row is re-read on every attempt; a miss ends the operation.
            var snapshot = await WriteSupport.FindOneAsync(context, readFilter, cancellationToken).ConfigureAwait(false);
            // A row that is missing, outside the ACL or excluded by the soft-delete predicate
            // gives 0 matched, with no exception.
            if (snapshot is null) return new UpdateOutcome(0, 0, 0);

            var plan = ReplaceSupport.Plan(context, Clock, replacement, snapshot, VersionField,
                                           StampLastUpdate, acl, soft);
            // The row matched but the diff was empty, so nothing is written and no stamp is added.
            if (plan is null) return new UpdateOutcome(1, 0, 0);      // matched, nothing to write

            if (BeforeGuardedWrite is not null) await BeforeGuardedWrite(attempt).ConfigureAwait(false);
            var result = await WriteSupport.UpdateAsync(context, many: false, plan.Filter, plan.Update,
                                                        arrayFilters: null, upsert: false, cancellationToken)
                                           .ConfigureAwait(false);
            var outcome = WriteSupport.ToOutcome(result, upserted: 0);
            // A match means the guards held, so the write is done. Zero matched falls through to
            // the retry check.
            if (outcome.Matched > 0) return outcome;

            // The guard excluded the row: it changed between the read and the
            // write. Retry off a fresh snapshot, or surface the conflict.
            if (attempt >= MaxRetries)
                throw new DataAccessConflictException(
                    "The row kept changing during the replacement; it was not modified.", resourceName);
        }
    }
}

/// <summary>Both planned outputs of one replacement.</summary>
internal sealed class PlannedReplace
{
    public BsonDocument Filter = default!;
    public BsonDocument Update = default!;
}

internal static class ReplaceSupport
{
    /// <summary>
    /// Plans one replacement off a snapshot. Returns <see langword="null"/> when
    /// the replacement changes nothing at all — the stamp included, which is why
    /// the stamp is added only when there is a diff. Version mismatches throw here.
    /// </summary>
    public static PlannedReplace? Plan(OperationContext ctx, IClock clock, BsonDocument replacement,
                                       BsonDocument stored, string? versionField, bool stampLastUpdate,
                                       BsonDocument? acl, BsonDocument soft)
    {
        var resource = ctx.Resource;
        var resourceName = WriteSupport.ResourceName(ctx);

        // The version is compared against this attempt's snapshot. A mismatch throws at once and
        // is not retried.
        if (!string.IsNullOrEmpty(versionField))
        {
            replacement.TryGetValue(versionField!, out var want);
            stored.TryGetValue(versionField!, out var have);
            if (!ReplaceDiffPlanner.ValuesEqual(want, have))
                throw new DataAccessConflictException(
                    "The entity is stale: its version no longer matches the stored version.", resourceName);
        }

        // The replacement is shared by every retry, and normalization mutates its input. Working
        // on a clone keeps later attempts starting from the caller's values.
        var diffable = replacement.DeepClone().AsBsonDocument;
        // Protected metadata is server-managed: when absent from the replacement
        // or equal to the default value, the stored value is restored (or the
        // field removed when the row has none).
        NormalizeServerManaged(diffable, stored, resource.Schema);

        var options = string.IsNullOrEmpty(versionField) ? null : new ReplaceDiffOptions { VersionField = versionField };
        var plan = ReplaceDiffPlanner.Plan(stored, diffable, resource.Schema,
                                           WriteSupport.FieldsFor(ctx, DataAction.Update), options, resourceName);
        // The check comes before stamping, so a stamp alone never causes a write.
        if (plan.IsNoOp) return null;

        // The planner's update is cloned so that adding the stamp leaves the plan itself
        // untouched.
        var update = plan.Update.DeepClone().AsBsonDocument;
        if (stampLastUpdate) WriteSupport.AddLastUpdateStamp(update, ctx, clock.UtcNow);

        // Without an ACL the filter is the _id plus the planner's guards.
        var filter = acl is null ? GuardOnly(plan) : plan.BuildFilter(acl);
        // A soft-deleted row counts as not found.
        return new PlannedReplace { Filter = FilterComposer.And(filter, soft), Update = update };
    }

    // No-ACL filter: { _id: id } plus the expected-state guards.
    private static BsonDocument GuardOnly(ReplaceDiffPlan plan)
    {
        var clauses = new BsonArray { new BsonDocument("_id", plan.Id) };
        // An empty guard document is left out rather than added as an empty clause.
        if (plan.ExpectedStateFilter is not null && plan.ExpectedStateFilter.ElementCount > 0)
            clauses.Add(plan.ExpectedStateFilter.DeepClone());
        return new BsonDocument("$and", clauses);
    }

    // Protected fields absent from the replacement or equal to the default are
    // restored to stored (set, or removed when absent).
    private static void NormalizeServerManaged(BsonDocument replacement, BsonDocument stored, IEntitySchema schema)
    {
        foreach (var node in schema.Nodes.Where(n => n.IsProtectedMetadata))
        {
            var path = node.Path.Value;
            // _id is never normalized; it was resolved before planning.
            if (path == "_id") continue;
            var segs = path.Split('.');
            // LastUpdateDate and LastUpdatedBy are always restored from the
            // stored row, whatever the caller supplied.
            var serverManagedByName = path == "LastUpdateDate" || path == "LastUpdatedBy";
            var given = Get(replacement, segs);
            // A caller's non-default value for other protected fields is kept, so the diff decides
            // whether it may change. A default or absent value falls back to the stored one.
            if (!serverManagedByName && given is not null &&
                !ReplaceDiffPlanner.IsDefaultValue(given))
                continue;                                   // differing caller value: the diff owns the verdict
            var stored_v = Get(stored, segs);
            // If the stored row has no value or holds null, the field is removed from the
            // replacement rather than set to null.
            if (stored_v is null || stored_v.IsBsonNull) Remove(replacement, segs);
            else Set(replacement, segs, stored_v.DeepClone());
        }
    }

    private static BsonValue? Get(BsonDocument doc, string[] segs)
    {
        BsonValue? current = doc;
        foreach (var s in segs)
        {
            // A missing segment, or an intermediate that is not a document, yields null rather
            // than throwing.
            if (current is null || !current.IsBsonDocument || !current.AsBsonDocument.TryGetValue(s, out current))
                return null;
        }
        return current;
    }

    private static void Set(BsonDocument doc, string[] segs, BsonValue value)
    {
        var cur = doc;
        for (var i = 0; i < segs.Length - 1; i++)
        {
            // Missing or non-document intermediates are replaced by empty documents. For "A.B", if
            // A holds a string, A becomes { B: value }.
            if (!cur.TryGetValue(segs[i], out var next) || !next.IsBsonDocument)
            {
                next = new BsonDocument();
                cur[segs[i]] = next;
            }
            cur = next.AsBsonDocument;
        }
        cur[segs[^1]] = value;
    }

    private static void Remove(BsonDocument doc, string[] segs)
    {
        var cur = doc;
        for (var i = 0; i < segs.Length - 1; i++)
        {
            // If the path does not exist, there is nothing to remove and the document is left
            // unchanged.
            if (!cur.TryGetValue(segs[i], out var next) || !next.IsBsonDocument) return;
            cur = next.AsBsonDocument;
        }
        cur.Remove(segs[^1]);
    }
}
