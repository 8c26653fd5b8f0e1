/*
 * Runs an authorized bulk write as concurrent batches. The models are planned through BulkSupport.
 * In AllOrNothing mode a shared precheck runs. Otherwise unauthorized entries, and entries whose
 * row filter matches no document, are set aside as not executed. The remaining models are cut into
 * BatchSize chunks, and each chunk is written under a semaphore that allows MaxDegreeOfParallelism
 * writes at a time. Counts and error messages are merged under one lock into a
 * ParallelBulkOutcome, whose Success means only that no batch threw.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using ObvaRen.Data.Authorization.Analysis;

namespace ObvaRen.Data.Authorization.Gateway
{
    /// <summary>
    /// Result of a parallel bulk write. <b>Do not treat this as an all-changes-committed signal.</b> Success means there
    /// were no driver/server write-result errors; it is not proof of atomicity. In parallel mode some documents can be
    /// committed before a later batch fails.
    /// </summary>
    public sealed class ParallelBulkOutcome
    {
        public ParallelBulkOutcome(bool success, int totalProcessed, long modifiedCount, long matchedCount,
                                   IReadOnlyList<string> errors, IReadOnlyList<int> notExecutedItemIndexes)
        {
            Success = success; TotalProcessed = totalProcessed; ModifiedCount = modifiedCount; MatchedCount = matchedCount;
            // Null lists become empty arrays, so consumers can enumerate Errors and
            // NotExecutedItemIndexes without null checks.
            Errors = errors ?? Array.Empty<string>(); NotExecutedItemIndexes = notExecutedItemIndexes ?? Array.Empty<int>();
        }

        public bool Success { get; }
        public int TotalProcessed { get; }
        public long ModifiedCount { get; }
        public long MatchedCount { get; }
        public IReadOnlyList<string> Errors { get; }
        public IReadOnlyList<int> NotExecutedItemIndexes { get; }
    }

    /// <summary>
    /// Authorized bulk write split into batches of <see cref="BatchSize"/> that run concurrently, at most
    /// <see cref="MaxDegreeOfParallelism"/> at a time. A failed batch is recorded in the outcome and does not stop the others.
    /// </summary>
    public sealed class UpdateBulkParallelOperation<T> : WriteOperationBase<ParallelBulkOutcome> where T : class
    {
        private readonly ResourceRef _resource;
        private readonly List<WriteModel<T>> _models;
        private readonly DataAction _action;

        public UpdateBulkParallelOperation(ResourceRef resource, IEnumerable<WriteModel<T>> models,
                                           int batchSize = 1000, int maxDegreeOfParallelism = 4)
        {
            _resource = resource ?? throw new ArgumentNullException(nameof(resource));
            if (models == null) { throw new ArgumentNullException(nameof(models)); }
            if (batchSize < 1) { throw new ArgumentOutOfRangeException(nameof(batchSize)); }
            if (maxDegreeOfParallelism < 1) { throw new ArgumentOutOfRangeException(nameof(maxDegreeOfParallelism)); }
            // Materialized once, so a lazy sequence is not enumerated again and later changes to
            // the source do not reach the operation.
            _models = models.ToList();
            _action = BulkSupport.PrimaryAction(_models);
            BatchSize = batchSize; MaxDegreeOfParallelism = maxDegreeOfParallelism;
        }

        public override ResourceRef Resource => _resource;
        public override DataAction Action => _action;
        public int BatchSize { get; }
        public int MaxDegreeOfParallelism { get; }
        public BulkMode Mode { get; set; }
        public SoftDeleteMode SoftDelete { get; set; }
        public string? VersionField { get; set; }

        internal override async Task<ParallelBulkOutcome> ExecuteAsync(OperationContext context, CancellationToken cancellationToken)
        {
            // Empty input short-circuits before planning, so no precheck or database call happens.
            if (_models.Count == 0) { return new ParallelBulkOutcome(true, 0, 0, 0, null, null); }
            List<BulkEntry> entries = await BulkSupport.PlanAsync(context, StampingService, Clock, _models, SoftDelete,
                                                                  false, VersionField, cancellationToken).ConfigureAwait(false);
            var notExecuted = new List<int>();
            if (Mode == BulkMode.AllOrNothing) { await BulkSupport.PrecheckAllOrNothingAsync(context, entries, cancellationToken).ConfigureAwait(false); }
            else
            {
                // Entries denied by authorization are listed as not executed, not thrown, in the
                // non-AllOrNothing path.
                notExecuted.AddRange(entries.Where(e => !e.Result.Authorized).Select(e => e.Result.Index));
                WriteSupport.ResourceName(context);
                foreach (BulkEntry x in entries.Where(x => x.Result.Authorized && x.NeedsPrecheck && x.Result.RowFilter is not null).ToList())
                {
                    // Each precheck is a sequential count before any batch starts. A zero count
                    // records the index and clears the model, which drops it from batching below.
                    if (await WriteSupport.CountAtLeastOneAsync(context, x.Result.RowFilter!, cancellationToken).ConfigureAwait(false) == 0) { notExecuted.Add(x.Result.Index); x.Result.Model = null; }
                }
            }
            List<WriteModel<BsonDocument>> batchable = entries.Where(e => e.Result.Authorized && e.Result.Model is not null).Select(e => e.Result.Model!).ToList();
            // When everything was skipped, Success is still true; the skipped indexes are reported
            // on their own.
            if (batchable.Count == 0) { return new ParallelBulkOutcome(true, 0, 0, 0, null, Sorted(notExecuted)); }
            // Items are grouped by position divided by BatchSize. For example, 2500 models with
            // BatchSize 1000 give positions 0–999, 1000–1999 and 2000–2499, which makes three
            // batches of 1000, 1000 and 500.
            var bins = batchable.Select((m, i) => (m, i)).GroupBy(q => q.i / BatchSize).Select(g => g.Select(q => q.m).ToList()).ToList();
            var errors = new List<string>(); long modified = 0, matched = 0; var processed = 0;
            var gate = new object();
            using (var throttle = new SemaphoreSlim(MaxDegreeOfParallelism))
            {
                var tasks = bins.Select(async batch =>
                {
                    // Cancellation while waiting throws before the try block, so finally does not
                    // release a slot that was never taken.
                    await throttle.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        // A non-cancellation failure only adds its message. That batch's items are
                        // counted neither as processed nor as not executed, and other batches go
                        // on. Cancellation is rethrown.
                        BulkWriteResult<BsonDocument> result = await WriteSupport.BulkWriteAsync(context, batch, false, cancellationToken).ConfigureAwait(false);
                        // Shared totals change only under the lock. Modified and matched counts
                        // are added only for acknowledged results, but processed counts every
                        // batch that returned.
                        lock (gate) { if (result.IsAcknowledged) { modified += result.ModifiedCount; matched += result.MatchedCount; } processed += batch.Count; }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { lock (gate) { errors.Add(ex.Message); } }
                    finally { throttle.Release(); }
                }).ToList();
                // Waits for every batch. A cancelled batch makes this await throw instead of
                // returning an outcome.
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            // Success ignores skipped items and reflects only whether any batch threw. Batches
            // that finished before a failure stay committed.
            return new ParallelBulkOutcome(errors.Count == 0, processed, modified, matched, errors, Sorted(notExecuted));
        }
        /// <summary>
        /// Sorts in place and returns the same list, so indexes are reported in ascending order.
        /// </summary>
        private static List<int> Sorted(List<int> l) { l.Sort(); return l; }
    }
}
