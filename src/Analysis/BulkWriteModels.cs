using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;

namespace ObvaRen.Data.Authorization.Analysis
{
    /// <summary>
    /// Caller-supplied, not-yet-authorized bulk item.
    /// </summary>
    public sealed class BulkItem
    {
        public BulkItemKind Kind { get; private set; }
        public BsonDocument Filter { get; private set; }
        /// <summary>
        /// Holds the new document for Insert and the replacement for ReplaceOne; it is null for
        /// every other kind.
        /// </summary>
        public BsonDocument Document { get; private set; }        // insert or replacement
        /// <summary>
        /// A BsonValue, because an update may be either an operator document or an aggregation
        /// pipeline array.
        /// </summary>
        public BsonValue Update { get; private set; }            // update only (doc or pipeline)
        public IReadOnlyList<BsonDocument> ArrayFilters { get; private set; }

        /// <summary>Upsert: when nothing matches, the write inserts.</summary>
        public bool IsUpsert { get; private set; }

        /// <summary>Optional caller-declared stored-shaped document for
        /// replace_one.</summary>
        public BsonDocument StoredDocument { get; private set; }

        /// <summary>Per-item correlation id assigned by the caller.</summary>
        public object Tag { get; set; }

        public static BulkItem Insert(BsonDocument document)
            => new BulkItem { Kind = BulkItemKind.Insert, Document = document };

        /// <param name="upsert">Insert when the filter matches nothing.</param>
        public static BulkItem UpdateOne(BsonDocument filter, BsonValue update,
            IEnumerable<BsonDocument> arrayFilters = null, bool upsert = false)
            => new BulkItem { Kind = BulkItemKind.UpdateOne, Filter = filter,
                Update = update, ArrayFilters = arrayFilters?.ToList(), IsUpsert = upsert };

        /// <inheritdoc cref="UpdateOne"/>
        public static BulkItem UpdateMany(BsonDocument filter, BsonValue update,
            IEnumerable<BsonDocument> arrayFilters = null)
            => new BulkItem { Kind = BulkItemKind.UpdateMany, Filter = filter,
                Update = update, ArrayFilters = arrayFilters?.ToList() };

        /// <summary>Replaces one matching document.</summary>
        /// <param name="upsert">Insert the replacement when the filter matches
        /// nothing.</param>
        public static BulkItem ReplaceOne(BsonDocument filter, BsonDocument replacement,
            BsonDocument storedDocument, bool upsert = false)
            => new BulkItem { Kind = BulkItemKind.ReplaceOne, Filter = filter,
                               Document = replacement, StoredDocument = storedDocument,
                               IsUpsert = upsert };

        public static BulkItem DeleteOne(BsonDocument filter)
            => new BulkItem { Kind = BulkItemKind.DeleteOne, Filter = filter };

        public static BulkItem DeleteMany(BsonDocument filter)
            => new BulkItem { Kind = BulkItemKind.DeleteMany, Filter = filter };
    }

    /// <summary>Options for planning a bulk write.</summary>
    public sealed class BulkPlannerOptions
    {
        public BulkMode Mode { get; set; } = BulkMode.AllOrNothing;
        public FilterAnalyzerOptions Filter { get; set; }
        public UpdateAnalyzerOptions Update { get; set; }
        public ReplaceDiffOptions Replace { get; set; }
        public UpsertPlannerOptions Upsert { get; set; }

        /// <summary>
        /// Optional trusted insert transform. Default: none.
        /// </summary>
        public Func<BsonDocument, BsonDocument> TrustedInsertTransform { get; set; }
    }

    /// <summary>Result of planning one bulk item.</summary>
    public sealed class BulkItemResult
    {
        internal BulkItemResult(int index, BulkItem item) { Index = index; Item = item; }

        public int Index { get; }
        public BulkItem Item { get; }
        public bool Authorized { get; internal set; }
        public DenyCode Code { get; internal set; }
        public string Detail { get; internal set; }
        /// <summary>
        /// Defaults to an empty list so that the exception built from these results can flatten
        /// every item's fields without null checks.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string> Fields { get; internal set; } = System.Array.Empty<string>();

        /// <summary>Authorized model; null for authorized no-op returns.</summary>
        public WriteModel<BsonDocument> Model { get; internal set; }

        /// <summary>Authorized but provably nothing to do.</summary>
        public bool IsNoOp { get; internal set; }

        /// <summary>ALL-mode only: the filter that re-checks the row at
        /// execution time (null when the item has none).</summary>
        public BsonDocument RowFilter { get; internal set; }
    }

    /// <summary>Thrown for ALL-mode denial and execution-time re-check failures.</summary>
    public sealed class BulkAuthorizationException : DataAccessDeniedException
    {
        public BulkAuthorizationException(DenyCode code, string detail, string resource,
            IReadOnlyList<BulkItemResult> items)
            : base(code, detail, resource, items.SelectMany(i => i.Fields).Distinct())
        {
            Items = items;
        }

        public IReadOnlyList<BulkItemResult> Items { get; }
    }

    /// <summary>Per-item outcome of a partial-execution result.</summary>
    public sealed class BulkItemOutcome
    {
        public BulkItemOutcome(int index, BulkOutcome outcome, DenyCode code)
        { Index = index; Outcome = outcome; Code = code; }
        public int Index { get; }
        public BulkOutcome Outcome { get; }
        public DenyCode Code { get; }
    }

    /// <summary>Execution report: per-item outcomes plus driver counts.</summary>
    public sealed class BulkExecutionReport
    {
        public BulkExecutionReport(IReadOnlyList<BulkItemOutcome> items,
            long matched, long modified, long deleted, long inserted, long upserted)
        {
            Items = items;
            MatchedCount = matched;
            ModifiedCount = modified;
            DeletedCount = deleted;
            InsertedCount = inserted;
            UpsertedCount = upserted;
        }

        public IReadOnlyList<BulkItemOutcome> Items { get; }
        public long MatchedCount { get; }
        public long ModifiedCount { get; }
        public long DeletedCount { get; }
        public long InsertedCount { get; }
        public long UpsertedCount { get; }

        /// <summary>True when every item executed or was a no-op.</summary>
        public bool AllExecuted => Items.All(i => i.Outcome == BulkOutcome.Executed
            || i.Outcome == BulkOutcome.NoOp);
    }

    /// <summary>A bulk write plan: per-item results plus ready write models.</summary>
    public sealed class BulkPlan
    {
        internal BulkPlan(BulkMode mode, IReadOnlyList<BulkItemResult> items)
        { Mode = mode; Items = items; }

        public BulkMode Mode { get; }
        public IReadOnlyList<BulkItemResult> Items { get; }

        /// <summary>
        /// Built again as a new list on every access.
        /// </summary>
        public IReadOnlyList<BulkItemResult> Denied => Items.Where(i => !i.Authorized).ToList();
        public bool HasDenials => Items.Any(i => !i.Authorized);

        /// <summary>The authorized models, in order.</summary>
        public IReadOnlyList<WriteModel<BsonDocument>> Models
            => Items.Where(i => i.Authorized && i.Model != null).Select(i => i.Model).ToList();

        /// <summary>
        /// Executes this plan. AllOrNone fails the whole request with
        /// <see cref="BulkAuthorizationException"/> while any item is denied,
        /// re-checks every row filter before the write, and aborts the caller's
        /// transaction when fewer rows were matched or deleted than re-checked.
        /// Partial executes every authorized item one at a time and reports
        /// per-item outcomes.
        /// </summary>
        public async Task<BulkExecutionReport> ExecuteAsync(IMongoCollection<BsonDocument> collection,
            IClientSessionHandle session = null, CancellationToken cancellationToken = default)
        {
            if (collection == null) throw new ArgumentNullException(nameof(collection));

            // With any denial, nothing is re-checked or written, and the code reported is the
            // first denied item's.
            if (Mode == BulkMode.AllOrNothing && HasDenials)
                throw new BulkAuthorizationException(Denied[0].Code,
                    "Bulk request contains denied items.", null, Items);

            // Execution-time re-check for items that carry a row filter.
            if (Mode == BulkMode.AllOrNothing)
            {
                // Each re-check is a separate count with a limit of one, so a row can still change
                // between this check and the write; the count test after the write covers that
                // case.
                foreach (var item in Items.Where(i => i.RowFilter != null))
                {
                    long count = session == null
                        ? await collection.CountDocumentsAsync(item.RowFilter,
                            new CountOptions { Limit = 1 }, cancellationToken).ConfigureAwait(false)
                        : await collection.CountDocumentsAsync(session, item.RowFilter,
                            new CountOptions { Limit = 1 }, cancellationToken).ConfigureAwait(false);
                    // Zero means the row is gone or is now outside the filter that granted access;
                    // the exception is thrown before any write.
                    if (count == 0)
                        throw new BulkAuthorizationException(DenyCode.RowAclDenied,
                            "Row not found or not accessible for item " + item.Index + ".",
                            null, Items);
                }

                var models = Models;
                long matched = 0, modified = 0, deleted = 0, inserted = 0, upserted = 0;
                if (models.Count > 0)
                {
                    // Ordered, so the server stops at the first failed write and the models run in
                    // plan order.
                    var options = new BulkWriteOptions { IsOrdered = true };
                    var result = session == null
                        ? await collection.BulkWriteAsync(models, options, cancellationToken).ConfigureAwait(false)
                        : await collection.BulkWriteAsync(session, models, options, cancellationToken).ConfigureAwait(false);

                    // Unacknowledged writes must not be treated as committed or no-op evidence.
                    if (result.IsAcknowledged)
                    {
                        matched = result.MatchedCount;
                        modified = result.ModifiedCount;
                        deleted = result.DeletedCount;
                        inserted = result.InsertedCount;
                        // Upserts are counted from the list of upserted ids, because a count
                        // property is not used here.
                        upserted = result.Upserts.Count;
                    }

                    // Fewer matched or deleted rows than re-checked rows means a row
                    // changed under concurrency.
                    var rowItems = Items.Count(i => i.RowFilter != null);
                    // This can only be enforced inside a transaction; without one, writes already
                    // applied stay and no exception is raised. Example: three row items that
                    // matched two rows abort the transaction.
                    if (session is { IsInTransaction: true } && result.IsAcknowledged
                        && matched + deleted < rowItems)
                    {
                        await session.AbortTransactionAsync(cancellationToken).ConfigureAwait(false);
                        throw new BulkAuthorizationException(DenyCode.RowAclDenied,
                            "A row changed or became inaccessible during the bulk write; " +
                            "the transaction was aborted.", null, Items);
                    }
                }

                return new BulkExecutionReport(
                    Items.Select(i => new BulkItemOutcome(i.Index,
                        i.IsNoOp ? BulkOutcome.NoOp : BulkOutcome.Executed, DenyCode.None)).ToList(),
                    matched, modified, deleted, inserted, upserted);
            }

            // Partial: execute authorized items one at a time and report per-item outcomes.
            {
                var outcomes = new List<BulkItemOutcome>();
                long matched = 0, modified = 0, deleted = 0, inserted = 0, upserted = 0;
                // A failed driver call propagates out of the loop, so items after it get no
                // outcome and earlier writes stay applied.
                foreach (var item in Items)
                {
                    if (!item.Authorized)
                    { outcomes.Add(new BulkItemOutcome(item.Index, BulkOutcome.Denied, item.Code)); continue; }
                    // An authorized item without a model has nothing to send and is reported as a
                    // no-op.
                    if (item.Model == null)
                    { outcomes.Add(new BulkItemOutcome(item.Index, BulkOutcome.NoOp, DenyCode.None)); continue; }

                    var models = new[] { item.Model };
                    var options = new BulkWriteOptions { IsOrdered = true };
                    var result = session == null
                        ? await collection.BulkWriteAsync(models, options, cancellationToken).ConfigureAwait(false)
                        : await collection.BulkWriteAsync(session, models, options, cancellationToken).ConfigureAwait(false);
                    // An unacknowledged write has no counts; it was sent, so it counts as executed.
                    if (result.IsAcknowledged)
                    {
                        matched += result.MatchedCount; modified += result.ModifiedCount;
                        deleted += result.DeletedCount; inserted += result.InsertedCount;
                        upserted += result.Upserts.Count;
                    }
                    // An item that matched, deleted, inserted or upserted nothing
                    // did not take effect.
                    bool executed = !result.IsAcknowledged || result.MatchedCount + result.DeletedCount
                        + result.InsertedCount + result.Upserts.Count > 0;
                    outcomes.Add(new BulkItemOutcome(item.Index,
                        executed ? BulkOutcome.Executed : BulkOutcome.NoMatch, DenyCode.None));
                }
                return new BulkExecutionReport(outcomes, matched, modified, deleted, inserted, upserted);
            }
        }
    }
}
