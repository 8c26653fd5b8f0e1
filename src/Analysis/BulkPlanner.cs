/*
 * Turns a batch of bulk write items into MongoDB write models, one result per item in input order.
 * Plan runs PlanItem on every item and catches each DataAccessDeniedException into that item's
 * result, so later items are still analyzed after a denial. PlanItem checks entity and field
 * permissions for the item's kind and ANDs the resource's ACL row predicate onto the caller's
 * filter. Replacements become diff updates through ReplaceDiffPlanner, and upserts go through
 * UpsertPlanner. In AllOrNothing mode the finished plan is turned into a thrown exception if any
 * item was denied.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MongoDB.Bson;
using MongoDB.Driver;

using ObvaRen.Data.Authorization.Acl;

namespace ObvaRen.Data.Authorization.Analysis
{
    /// <summary>
    /// The whole-batch pre-pass: analyze every operation, assemble permitted rewritten models in original
    /// order, stop-and-report denials.
    /// </summary>
    public static class BulkPlanner
    {
        /// <summary>
        /// Throws in <see cref="BulkMode.AllOrNothing"/> on the first denial (with the full result list);
        /// returns the plan in permitted-only mode.
        /// </summary>
        public static BulkPlan Plan(ResolvedResource resource, IReadOnlyList<BulkItem> items, BulkPlannerOptions options = null)
        {
            if (resource == null) throw new ArgumentNullException(nameof(resource));
            if (items == null) throw new ArgumentNullException(nameof(items));
            // A null options argument means default options.
            options = options ?? new BulkPlannerOptions();

            // Each result keeps its item's index, so denied items still line up with their inputs.
            var results = new List<BulkItemResult>();
            for (var i = 0; i < items.Count; i++)
            {
                var result = new BulkItemResult(i, items[i]);
                try
                {
                    // A null item becomes a denial for that index instead of ending the loop.
                    if (items[i] == null) throw AnalysisDeny.Invalid("Null bulk item.");
                    PlanItem(resource, items[i], result, options);
                    // Authorized is set only when PlanItem returns without throwing.
                    result.Authorized = true;
                }
                catch (DataAccessDeniedException deny)
                {
                    // Only DataAccessDeniedException is caught here; any other exception leaves
                    // Plan. Model and RowFilter are cleared so a denied item carries no write.
                    result.Authorized = false;
                    result.Code = deny.Code;
                    result.Detail = deny.Message;
                    result.Fields = deny.Fields;
                    result.Model = null;
                    result.RowFilter = null;
                }
                results.Add(result);
            }

            var plan = new BulkPlan(options.Mode, results);
            // Every item has already been analyzed, so the exception carries the full result list
            // and reports the first entry of Denied.
            if (options.Mode == BulkMode.AllOrNothing && plan.HasDenials)
                throw new BulkAuthorizationException(
                    plan.Denied[0].Code,
                    "Bulk item " + plan.Denied[0].Index + " denied: " + plan.Denied[0].Detail,
                    resource.Key.ToString(),
                    results);
            return plan;
        }

        private static void PlanItem(ResolvedResource res, BulkItem item, BulkItemResult r, BulkPlannerOptions o)
        {
            var resKey = res.Key.ToString();
            switch (item.Kind)
            {
                case BulkItemKind.Insert:
                {
                    res.RequireEntity(DataAction.Create);
                    if (item.Document == null) throw AnalysisDeny.Invalid("Insert requires a document.");
                    // The clone keeps the removal below from changing the caller's document.
                    var doc = item.Document.DeepClone().AsBsonDocument;
                    // Discarded ACL fields are dropped before the create check, so they never need
                    // a create grant.
                    foreach (var discarded in AclFields.DiscardedFields) doc.Remove(discarded);
                    UpdateAnalyzer.DocumentCreateTouches(doc, res.Schema).Require(res.Fields, res.Schema, resKey);
                    // The transform runs after the field check, so fields it adds are not checked
                    // against create grants. A null return is denied.
                    if (o.TrustedInsertTransform != null)
                        doc = o.TrustedInsertTransform(doc) ?? throw AnalysisDeny.Invalid("TrustedInsertTransform returned null.");
                    r.Model = new InsertOneModel<BsonDocument>(doc);
                    return;
                }
                case BulkItemKind.UpdateOne:
                case BulkItemKind.UpdateMany:
                {
                    if (item.IsUpsert)
                    {
                        // Upsert planning is single-document only.
                        if (item.Kind == BulkItemKind.UpdateMany)
                            throw AnalysisDeny.Unsupported("UpdateMany with upsert is not supported.");
                        // A missing filter counts as an empty one. UpsertPlanner's filter, update
                        // and array filters are used as returned, with IsUpsert set on the model.
                        var uplan = UpsertPlanner.Plan(res, item.Filter ?? new BsonDocument(), item.Update, item.ArrayFilters, o.Upsert);
                        r.Model = BuildUpdate(true, uplan.Filter, uplan.Update, uplan.ArrayFilters, true);
                        return;
                    }
                    res.RequireEntity(DataAction.Update);
                    var filter = item.Filter ?? new BsonDocument();
                    // Filter fields count as reads, so filtering on an unreadable field denies the
                    // item.
                    FilterAnalyzer.Analyze(filter, o.Filter).RequireReadable(res.Fields, res.Schema, resKey);
                    // The caller's update options are copied with IsUpsert forced to false for
                    // this non-upsert path.
                    UpdateAnalyzer.Analyze(item.Update, item.ArrayFilters, res.Schema,
                        WithUpsert(o.Update, isUpsert: false)).RequireAuthorized(res.Fields, resKey);
                    // The ACL predicate is ANDed on, so only rows the caller may update can match.
                    var rowFilter = FilterComposer.And(filter, res.AclPredicate(DataAction.Update));
                    var one = item.Kind == BulkItemKind.UpdateOne;
                    r.Model = BuildUpdate(one, rowFilter, item.Update, item.ArrayFilters, false);
                    // A row filter is recorded only for the single-document kind.
                    if (one) r.RowFilter = rowFilter; // single-document acknowledgment verification
                    return;
                }
                case BulkItemKind.ReplaceOne:
                {
                    if (item.IsUpsert)
                        throw AnalysisDeny.Unsupported(
                            "Replacement upserts are not supported; use ReplaceDiffPlanner after fetching, or insert.");
                    res.RequireEntity(DataAction.Update);
                    // The filter must be a plain _id equality, and its value is captured for the
                    // stored-document check.
                    if (!FilterAnalyzer.IsSimpleIdEquality(item.Filter, out var idValue))
                        throw AnalysisDeny.Invalid("A replacement must target a single _id.");
                    if (item.StoredDocument == null)
                        throw AnalysisDeny.Invalid("A replacement requires the stored document (fetched through the control path).");
                    if (item.Document == null) throw AnalysisDeny.Invalid("A replacement requires the new document.");
                    // The stored document's _id must equal the target id; otherwise the diff would
                    // be computed against some other document.
                    if (!item.StoredDocument.Contains("_id") || !ReplaceDiffPlanner.ValuesEqual(item.StoredDocument["_id"], idValue))
                        throw AnalysisDeny.Invalid("The stored document does not match the replacement target.");
                    var diff = ReplaceDiffPlanner.Plan(item.StoredDocument, item.Document, res.Schema, res.Fields, o.Replace, resKey);
                    // An identical replacement yields no model. The item still counts as
                    // authorized, with IsNoOp set and Model left null.
                    if (diff.IsNoOp) { r.IsNoOp = true; return; }
                    // The diff builds its own filter around the ACL predicate, and the replacement
                    // is sent as an update rather than a whole-document replace.
                    var rowFilter = diff.BuildFilter(res.AclPredicate(DataAction.Update));
                    r.Model = new UpdateOneModel<BsonDocument>(rowFilter, diff.Update);
                    r.RowFilter = rowFilter; // single-document acknowledgment verification
                    return;
                }
                case BulkItemKind.DeleteOne:
                case BulkItemKind.DeleteMany:
                {
                    res.RequireEntity(DataAction.Delete);
                    // With no filter, DeleteMany removes every row the ACL predicate lets the
                    // caller delete.
                    var filter = item.Filter ?? new BsonDocument();
                    FilterAnalyzer.Analyze(filter, o.Filter).RequireReadable(res.Fields, res.Schema, resKey);
                    var rowFilter = FilterComposer.And(filter, res.AclPredicate(DataAction.Delete));
                    if (item.Kind == BulkItemKind.DeleteOne)
                    {
                        r.Model = new DeleteOneModel<BsonDocument>(rowFilter);
                        r.RowFilter = rowFilter; // single-document acknowledgment verification
                    }
                    else r.Model = new DeleteManyModel<BsonDocument>(rowFilter);
                    return;
                }
                default:
                    // Any kind not listed above is denied as unsupported.
                    throw AnalysisDeny.Unsupported("Unsupported bulk item kind.");
            }
        }

        /// <summary>
        /// With null options, pipeline updates are disallowed and conditional operators are treated
        /// as reads.
        /// </summary>
        private static UpdateAnalyzerOptions WithUpsert(UpdateAnalyzerOptions o, bool isUpsert) => new UpdateAnalyzerOptions
        {
            AllowPipelineUpdates = o != null && o.AllowPipelineUpdates,
            TreatConditionalOperatorsAsReads = o == null || o.TreatConditionalOperatorsAsReads,
            IsUpsert = isUpsert,
        };

        private static WriteModel<BsonDocument> BuildUpdate(bool one, BsonDocument filter,
            BsonValue update, IReadOnlyList<BsonDocument> arrayFilters, bool upsert)
        {
            // The cast uses the driver's conversion from BsonDocument to a filter definition.
            var fd = (FilterDefinition<BsonDocument>)filter;
            UpdateDefinition<BsonDocument> ud;
            // An array update is treated as an aggregation pipeline, and each stage must be a
            // document.
            if (update.IsBsonArray)
                ud = Builders<BsonDocument>.Update.Pipeline(PipelineDefinition<BsonDocument, BsonDocument>
                    .Create(update.AsBsonArray.Select(s => s.AsBsonDocument)));
            else ud = new BsonDocumentUpdateDefinition<BsonDocument>(update.AsBsonDocument);

            // An empty array-filter list is mapped to null, so the model carries no array filters.
            var afs = arrayFilters == null || arrayFilters.Count == 0
                ? null
                : arrayFilters.Select(a => (ArrayFilterDefinition)new BsonDocumentArrayFilterDefinition<BsonDocument>(a)).ToList();
            return one
                ? new UpdateOneModel<BsonDocument>(fd, ud) { IsUpsert = upsert, ArrayFilters = afs }
                : new UpdateManyModel<BsonDocument>(fd, ud) { IsUpsert = upsert, ArrayFilters = afs };
        }
    }
}
