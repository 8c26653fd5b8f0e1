using MongoDB.Bson;
using MongoDB.Driver;
using ObvaRen.Data.Authorization.Acl;
using ObvaRen.Data.Authorization.Analysis;

namespace ObvaRen.Data.Authorization.Gateway
{
    internal sealed class PlannedUpsert
    {
        public int Index;
        public BsonDocument Filter = null!;
        public BsonDocument Update = null!;
        public IReadOnlyList<BsonDocument>? ArrayFilters;
    }

    internal static class UpsertSupport
    {
        private const string IdField = "_id";
        private const string DiscriminatorField = "_t";

        public static async Task<PlannedUpsert?> PlanAsync<T>(
            OperationContext ctx,
            IAclStampingService stamper,
            IClock clock,
            T entity,
            SoftDeleteMode soft,
            int index,
            CancellationToken ct)
            where T : class
        {
            // Checked here because the bulk path calls this method without going through the
            // single-operation constructor.
            if (entity is null) throw new ArgumentNullException(nameof(entity));

            var resource = ctx.Resource;
            // Both rights are required because the same request may either insert or update.
            resource.RequireEntity(DataAction.Create);
            resource.RequireEntity(DataAction.Update);

            var doc = WriteSupport.ToBson(entity);
            // Returning null rather than throwing lets the bulk path mark just this item
            // NotExecuted.
            if (!doc.TryGetValue(IdField, out var id) || WriteSupport.IsBlankId(id))
            {
                // No _id, so there is nothing to match and upsert on.
                return null;
            }

            var set = new BsonDocument();
            foreach (var element in doc)
            {
                if (element.Name == IdField) continue;
                // Null and undefined fields are left out of $set, so an upsert never clears a
                // stored value just because the entity left it unset.
                if (element.Value is null || element.Value.IsBsonNull) continue;
                if (element.Value.BsonType == BsonType.Undefined) continue;
                if (AclFields.IsDiscardedField(element.Name)) continue;
                // The soft-delete state is written only by the insert branch (not deleted) and by
                // SoftDeleteOperation/RestoreOperation, as with protected metadata.
                if (element.Name == WriteSupport.SoftDeleteField(ctx)) continue;

                if (FieldPath.TryParse(element.Name, out var path)
                    && resource.Schema.TryResolve(path, out var node)
                    && node.IsProtectedMetadata)
                {
                    // Protected metadata is never taken from the caller's entity.
                    continue;
                }

                set[element.Name] = element.Value;
            }

            // This happens when every field was _id, null, discarded, soft-delete or protected. An
            // update made only of trusted stamps is refused.
            if (set.ElementCount == 0)
            {
                throw AnalysisDeny.Invalid(
                    "The entity supplies no business field to upsert.");
            }

            var trusted = new BsonDocument();
            if (WriteSupport.UsesRowAcl(ctx))
            {
                // With row ACL on, upserting without a stamper would insert rows with no trusted
                // ACL. This throws instead of going ahead unstamped.
                if (stamper is null)
                {
                    throw new InvalidOperationException(
                        "No IAclStampingService was assigned by the executor; refusing to upsert without trusted ACL metadata.");
                }

                // The stamper gets a copy, so the caller's entity is never changed by stamping.
                var resident = Clone(entity, doc);
                var stamped = await stamper
                    .StampAsync(resident, ctx.Actor, ctx.Resource.Key.TenantId, ct)
                    .ConfigureAwait(false)
                    ?? throw new InvalidOperationException("The ACL stamping service returned null.");

                var stamp = WriteSupport.ReadStamp(WriteSupport.ToBson(stamped));
                foreach (var field in AclFields.DecisionFields)
                {
                    // Trusted ACL values go only into the insert branch, so an existing row keeps
                    // its current ACL.
                    trusted[field] = new BsonArray(stamp.ValuesFor(field));
                }
            }

            foreach (var empty in WriteSupport.EmptyDiscardedAclValues(ctx))
            {
                trusted[empty.Key] = empty.Value;
            }

            foreach (var stamp in WriteSupport.TrustedInsertValues(ctx, clock.UtcNow, includeLastUpdate: false))
            {
                trusted[stamp.Key] = WriteSupport.ToBsonValue(stamp.Value);
            }

            // The discriminator is copied into the trusted insert values so a newly inserted row
            // can still be read back as the right type.
            if (doc.TryGetValue(DiscriminatorField, out var discriminator))
            {
                trusted[DiscriminatorField] = discriminator;
            }

            var rawUpdate = new BsonDocument("$set", set);

            var plan = UpsertPlanner.Plan(
                WriteSupport.PlannerResource(
                    ctx,
                    [DataAction.Create, DataAction.Update]),
                new BsonDocument(IdField, id),
                rawUpdate,
                options: new UpsertPlannerOptions
                {
                    TrustedSetOnInsert = trusted
                });

            // Cloned before stamping LastUpdate, so the planner's own document is left untouched.
            var update = (BsonDocument)plan.Update.DeepClone();

            WriteSupport.AddLastUpdateStamp(update, ctx, clock.UtcNow);

            // Soft-delete is combined into the filter. A soft-deleted row with the same _id does
            // not match, so the upsert tries to insert and can hit a duplicate key.
            var filter = FilterComposer.And(plan.Filter, WriteSupport.SoftDeletePredicate(ctx, soft));

            return new PlannedUpsert
            {
                Index = index,
                Filter = filter,
                Update = update,
                ArrayFilters = plan.ArrayFilters
            };
        }

        private static T Clone<T>(T entity, BsonDocument doc)
            where T : class
        {
            return entity is BsonDocument
                ? (T)(object)doc.DeepClone()
                : MongoDB.Bson.Serialization.BsonSerializer.Deserialize<T>(doc);
        }

        public static async Task<UpdateOutcome> ExecuteOneAsync(
            OperationContext ctx,
            PlannedUpsert p,
            CancellationToken ct)
        {
            const int maxAttempts = 2;

            // There is no loop exit other than return or throw. A duplicate key on the first
            // attempt is retried once; on the second it throws.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    var result = await WriteSupport.UpdateAsync(
                            ctx,
                            false,
                            p.Filter,
                            p.Update,
                            p.ArrayFilters,
                            true,
                            ct)
                        .ConfigureAwait(false);

                    // An upsert counts as an insert only when the server acknowledged the write
                    // and reported an upserted id.
                    var inserted = result.IsAcknowledged && result.UpsertedId is not null ? 1 : 0;
                    return WriteSupport.ToOutcome(result, inserted);
                }
                catch (Exception ex) when (WriteSupport.IsDuplicateKey(ex))
                {
                    if (attempt + 1 >= maxAttempts)
                    {
                        throw new UpsertConflictException(ex);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Upserts one entity by <c>_id</c>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The <c>$set</c> payload is planned by <see cref="UpsertPlanner"/>. Server-managed fields are
    /// withheld from the body; they are instead written inside the upsert's insert branch from
    /// trusted values, together with the discriminator.</para>
    /// <para>
    /// The filter is composed by <see cref="FilterComposer"/> with the soft-delete predicate.
    /// </para>
    /// <para>
    /// A unique-key conflict is a database outcome, not a filtered non-match, and is never reported as
    /// a zero count: it is retried once and then surfaced.
    /// </para>
    /// <para>
    /// A missing or empty <c>_id</c> yields an outcome of all zeroes. There is nothing to match.
    /// </para>
    /// <para>
    /// Upsert requires both <see cref="DataAction.Create"/> and <see cref="DataAction.Update"/> on
    /// the entity.
    /// </para>
    /// </remarks>
    public sealed class UpsertOneOperation<T> : WriteOperationBase<UpdateOutcome>
        where T : class
    {
        private readonly ResourceRef _resource;
        private readonly T _entity;

        public UpsertOneOperation(ResourceRef resource, T entity)
        {
            _resource = resource ?? throw new ArgumentNullException(nameof(resource));
            _entity = entity ?? throw new ArgumentNullException(nameof(entity));
        }

        public override ResourceRef Resource => _resource;

        public override DataAction Action => DataAction.Update;

        /// <summary>
        /// How the planned filter treats soft-deleted rows.
        /// </summary>
        public SoftDeleteMode SoftDelete { get; set; }

        internal override async Task<UpdateOutcome> ExecuteAsync(
            OperationContext context,
            CancellationToken cancellationToken)
        {
            var planned = await UpsertSupport
                .PlanAsync(context, StampingService, Clock, _entity, SoftDelete, 0, cancellationToken)
                .ConfigureAwait(false);

            if (planned is null)
            {
                // All zeroes means there was no _id, not that nothing matched.
                return new UpdateOutcome(0, 0, 0);
            }

            return await UpsertSupport.ExecuteOneAsync(context, planned, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
