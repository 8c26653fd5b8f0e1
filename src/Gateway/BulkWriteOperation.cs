/*
 * Runs a bulk write through the authorization gateway. The constructor snapshots the models and
 * fixes the reported action. ExecuteAsync plans every item through BulkSupport.PlanAsync, then,
 * depending on Mode, either prechecks and sends one bulk write or writes each authorized item
 * alone. Both paths return a BulkOutcome of summed counts, and the partial path also lists items
 * that were not applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using ObvaRen.Data.Authorization.Analysis;

namespace ObvaRen.Data.Authorization.Gateway
{
    public sealed class BulkWriteOperation<T> : WriteOperationBase<BulkOutcome>
        where T : class
    {
        private readonly ResourceRef _resource;
        private readonly List<WriteModel<T>> _models;
        private readonly DataAction _action;

        /// <summary>
        /// Used only by the all-or-nothing path's single bulk write; the partial path always sends
        /// one ordered model at a time.
        /// </summary>
        public bool Ordered { get; set; } = true;

        public BulkWriteOperation(ResourceRef resource, IEnumerable<WriteModel<T>> models)
        {
            _resource = resource ?? throw new ArgumentNullException(nameof(resource));
            if (models == null)
            {
                throw new ArgumentNullException(nameof(models));
            }
            // Copied once, so PrimaryAction and later execution see the same models even if the
            // caller's sequence changes.
            _models = models.ToList();
            _action = BulkSupport.PrimaryAction(_models);
        }

        public override ResourceRef Resource => _resource;

        public override DataAction Action => _action;

        public BulkMode Mode { get; set; }

        public SoftDeleteMode SoftDelete { get; set; }

        public bool RequireGrantForDefaultValues { get; set; }

        public string VersionField { get; set; }

        /// <summary>
        /// Awaited after the precheck passes and before the write, and only on the all-or-nothing
        /// path.
        /// </summary>
        internal Func<Task> AfterPrecheck { get; set; }

        internal override async Task<BulkOutcome> ExecuteAsync(OperationContext context, CancellationToken cancellationToken)
        {
            // An empty batch returns zero counts without planning or touching the database.
            if (_models.Count == 0)
            {
                return new BulkOutcome(0, 0, 0, 0, 0);
            }

            var entries = await BulkSupport.PlanAsync(
                context, StampingService, Clock, _models, SoftDelete,
                RequireGrantForDefaultValues, VersionField, cancellationToken).ConfigureAwait(false);

            return Mode == BulkMode.AllOrNothing
                ? await RunAllOrNothingAsync(context, entries, cancellationToken).ConfigureAwait(false)
                : await RunPartialAsync(context, entries, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The precheck throws on any denial or missing row, so nothing is written unless every
        /// item passed. Models left null, such as no-op replacements, are skipped, and a batch of
        /// only those returns zero counts; an unacknowledged write also reports zero.
        /// </summary>
        private async Task<BulkOutcome> RunAllOrNothingAsync(
            OperationContext ctx, List<BulkEntry> entries, CancellationToken ct)
        {
            await BulkSupport.PrecheckAllOrNothingAsync(ctx, entries, ct).ConfigureAwait(false);

            if (AfterPrecheck != null)
            {
                await AfterPrecheck().ConfigureAwait(false);
            }

            var models = entries
                .Where(e => e.Result.Model != null)
                .Select(e => e.Result.Model)
                .ToList();
            if (models.Count == 0)
            {
                return new BulkOutcome(0, 0, 0, 0, 0);
            }

            var written = await WriteSupport.BulkWriteAsync(ctx, models, Ordered, ct).ConfigureAwait(false);
            if (!written.IsAcknowledged)
            {
                return new BulkOutcome(0, 0, 0, 0, 0);
            }

            // With no multi-row entries, each single-row update or replace should match a row and
            // each single delete should delete one. For example, three single updates with
            // MatchedCount 2 mean a row became inaccessible after the precheck. Because the write
            // has already happened, this raises a conflict rather than a denial.
            var anyMany = entries.Any(e => e.IsMany);
            if (!anyMany)
            {
                var singles = entries.Count(e => e.Result.Model != null && e.ExpectsSingleRow && e.Result.Model is not DeleteOneModel<BsonDocument>);
                var singlesDeletes = entries.Count(e => e.Result.Model is DeleteOneModel<BsonDocument>);
                if (written.MatchedCount < singles || written.DeletedCount < singlesDeletes)
                {
                    throw new DataAccessConflictException(
                        "A target row stopped being accessible while the bulk write ran; the remaining items were applied.",
                        WriteSupport.ResourceName(ctx));
                }
            }

            return new BulkOutcome(
                written.InsertedCount, written.MatchedCount, written.ModifiedCount,
                written.DeletedCount, written.Upserts.Count);
        }

        /// <summary>
        /// Writes authorized items one at a time in input order. Denied items go to the
        /// not-executed list, while items with no model and unacknowledged writes are skipped
        /// without being listed. A write that matched, deleted, inserted and upserted nothing is
        /// listed, such as an update whose row vanished after planning.
        /// </summary>
        private async Task<BulkOutcome> RunPartialAsync(
            OperationContext ctx, List<BulkEntry> entries, CancellationToken ct)
        {
            long inserted = 0, matched = 0, modified = 0, deleted = 0, upserted = 0;
            var notExecuted = new List<int>();
            foreach (var entry in entries)
            {
                if (!entry.Result.Authorized)
                {
                    notExecuted.Add(entry.Result.Index);
                    continue;
                }
                if (entry.Result.Model == null)
                {
                    continue;
                }
                var one = await WriteSupport.BulkWriteAsync(ctx, new[] { entry.Result.Model }, true, ct).ConfigureAwait(false);
                if (!one.IsAcknowledged)
                {
                    continue;
                }
                inserted += one.InsertedCount;
                matched += one.MatchedCount;
                modified += one.ModifiedCount;
                deleted += one.DeletedCount;
                upserted += one.Upserts.Count;
                if (one.MatchedCount + one.DeletedCount + one.InsertedCount + one.Upserts.Count == 0)
                {
                    notExecuted.Add(entry.Result.Index);
                }
            }
            return new BulkOutcome(inserted, matched, modified, deleted, upserted, notExecuted);
        }
    }
}
