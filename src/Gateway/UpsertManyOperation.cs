using MongoDB.Bson;
using MongoDB.Driver;
using ObvaRen.Data.Authorization.Analysis;

namespace ObvaRen.Data.Authorization.Gateway
{
    /// <summary>
    /// Upserts entities by <c>_id</c> in one bulk write.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Each entity is planned as its own filter/update pair, exactly as
    /// <see cref="UpsertOneOperation{T}"/> does, and all of them go to the server in one
    /// <c>BulkWrite</c>.
    /// </para>
    /// <para>
    /// A per-item failure is a data error about that item's own data. An ID-less entity is
    /// <c>NotExecuted</c>; a unique-key conflict that survives a retry is reported the same way
    /// rather than being allowed to abort the rest of the batch.
    /// </para>
    /// <para>
    /// Anything that is not a per-item data error, such as a connectivity or server failure, still
    /// propagates: it cannot be attributed to one item, and swallowing it would report a batch as
    /// fully processed when it was not.
    /// </para>
    /// </remarks>
    public sealed class UpsertManyOperation<T> : WriteOperationBase<BulkOutcome>
        where T : class
    {
        private readonly ResourceRef _resource;
        private readonly List<T> _entities;

        public UpsertManyOperation(ResourceRef resource, IEnumerable<T> entities)
        {
            _resource = resource ?? throw new ArgumentNullException(nameof(resource));
            ArgumentNullException.ThrowIfNull(entities);
            // The input is copied to a list here, so it is enumerated only once and later changes
            // to the caller's sequence do not matter. Indexes refer to this list.
            _entities = entities.ToList();
            if (_entities.Any(e => e is null))
            {
                throw new ArgumentException("The entity list must not contain null.", nameof(entities));
            }
        }

        public override ResourceRef Resource => _resource;

        public override DataAction Action => DataAction.Update;

        public SoftDeleteMode SoftDelete { get; set; }

        internal override async Task<BulkOutcome> ExecuteAsync(
            OperationContext context,
            CancellationToken cancellationToken)
        {
            // Checked once before planning, so a caller without these rights fails before any
            // stamping calls.
            context.Resource.RequireEntity(DataAction.Create);
            context.Resource.RequireEntity(DataAction.Update);

            var notExecuted = new List<int>();
            var planned = new List<PlannedUpsert>();

            for (var i = 0; i < _entities.Count; i++)
            {
                var plan = await UpsertSupport
                    .PlanAsync(context, StampingService, Clock, _entities[i], SoftDelete, i, cancellationToken)
                    .ConfigureAwait(false);

                if (plan is null)
                {
                    notExecuted.Add(i);
                    continue;
                }

                planned.Add(plan);
            }

            // Nothing is sent to the server when every entity lacked an _id.
            if (planned.Count == 0)
            {
                return new BulkOutcome(0, 0, 0, 0, 0, notExecuted);
            }

            long matched = 0, modified = 0, upserted = 0;
            var retry = new List<PlannedUpsert>();

            // Array filters from the plan are not passed to these models. The single-item retry
            // path does pass them.
            var models = planned.Select(p => (WriteModel<BsonDocument>)new UpdateOneModel<BsonDocument>(
                    (FilterDefinition<BsonDocument>)p.Filter,
                    (UpdateDefinition<BsonDocument>)p.Update)
                { IsUpsert = true })
                .ToList();

            try
            {
                var result = await WriteSupport.BulkWriteAsync(context, models, false, cancellationToken)
                    .ConfigureAwait(false);
                if (result.IsAcknowledged)
                {
                    matched += result.MatchedCount;
                    modified += result.ModifiedCount;
                    upserted += result.Upserts.Count;
                }
            }
            catch (MongoBulkWriteException<BsonDocument> ex)
                when (ex.WriteErrors.Count > 0
                      && ex.WriteErrors.All(w => w.Category == ServerErrorCategory.DuplicateKey))
            {
                // Writes the server recorded still count, so a key conflict on one item does not
                // discard them; each conflicting item is retried on its own.
                if (ex.Result is not null && ex.Result.IsAcknowledged)
                {
                    matched += ex.Result.MatchedCount;
                    modified += ex.Result.ModifiedCount;
                    upserted += ex.Result.Upserts.Count;
                }

                foreach (var error in ex.WriteErrors)
                {
                    // Error indexes refer to positions in the models list, which line up with
                    // planned, not with the original entity positions.
                    retry.Add(planned[error.Index]);
                }
            }
            // All other exceptions are not caught by design: they are whole-batch failures, or
            // connectivity failures that cannot be attributed to one item. Swallowing them here would
            // report a batch as fully processed when it was not, which is the failure mode this
            // operation exists to avoid. They propagate.

            foreach (var p in retry.OrderBy(p => p.Index))
            {
                try
                {
                    var result = await UpsertSupport.ExecuteOneAsync(context, p, cancellationToken)
                        .ConfigureAwait(false);
                    matched += result.Matched;
                    modified += result.Modified;
                    upserted += result.Upserted;
                }
                catch (UpsertConflictException)
                {
                    // A unique-key conflict that survived a retry is a data error about this item,
                    // like an ID-less entity, so only this item is reported NotExecuted.
                    notExecuted.Add(p.Index);
                }
            }

            // Sorted because retry failures are added after the ID-less entries.
            notExecuted.Sort();

            // Inserted is folded into Upserted.
            return new BulkOutcome(0, matched, modified, 0, upserted, notExecuted);
        }
    }
}
