/*
 * Turns a caller's typed bulk write models into authorized BSON write models. PlanAsync converts
 * each model with ToItem and loads the stored rows that replacements target through
 * FetchStoredAsync. It then plans each item as an insert, a replacement diff, or a row-filtered
 * update or delete, and records a per-item BulkItemResult instead of failing the whole batch.
 * PrecheckAllOrNothingAsync and Denial serve callers that need every item authorized, and every
 * targeted row present, before anything is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using ObvaRen.Data.Authorization.Analysis;
using ObvaRen.Data.Authorization.Compat;

namespace ObvaRen.Data.Authorization.Gateway
{
    internal static class BulkSupport
    {
        /// <summary>
        /// Largest number of _id values put in one $in query when loading replacement targets; 2500
        /// targets become queries of 1000, 1000 and 500.
        /// </summary>
        private const int StoredFetchChunk = 1000;


        /// <summary>
        /// Any delete model returns Delete at once. Otherwise any non-insert model makes the result
        /// Update, and a list of only inserts, or an empty list, stays Create. For example, insert
        /// then updateOne gives Update, while insert, updateOne, deleteOne returns Delete at the
        /// third model.
        /// </summary>
        public static DataAction PrimaryAction<T>(IEnumerable<WriteModel<T>> models)
        {
            var action = DataAction.Create;
            foreach (WriteModel<T> model in models)
            {
                if (model is DeleteOneModel<T> || model is DeleteManyModel<T>)
                {
                    return DataAction.Delete;
                }
                if (!(model is InsertOneModel<T>))
                {
                    action = DataAction.Update;
                }
            }
            return action;
        }

        /// <summary>
        /// Renders one typed model into a BulkItem with BSON filters and updates, refusing caller
        /// collation, index hints and upserts. Inserts carry none of these options, so only their
        /// document is converted. Replacements get no array filters, and a null or unknown model
        /// type throws through AnalysisDeny.
        /// </summary>
        public static BulkItem ToItem<T>(WriteModel<T> model, IBsonSerializer<T> serializer)
        {
            if (model == null)
            {
                throw AnalysisDeny.Invalid("Null bulk item.");
            }
            switch (model)
            {
                case InsertOneModel<T> m:
                    return BulkItem.Insert(WriteSupport.ToBson(m.Document));
                case UpdateOneModel<T> m:
                    RejectOptions(m.Collation, m.Hint);
                    RejectUpsert(m.IsUpsert);
                    return BulkItem.UpdateOne(
                        CAnalysisCompat.RenderFilter(m.Filter, serializer),
                        CAnalysisCompat.RenderUpdate(m.Update, serializer),
                        RenderArrayFilters(m.ArrayFilters));
                case UpdateManyModel<T> m:
                    RejectOptions(m.Collation, m.Hint);
                    RejectUpsert(m.IsUpsert);
                    return BulkItem.UpdateMany(
                        CAnalysisCompat.RenderFilter(m.Filter, serializer),
                        CAnalysisCompat.RenderUpdate(m.Update, serializer),
                        RenderArrayFilters(m.ArrayFilters));
                case ReplaceOneModel<T> m:
                    RejectOptions(m.Collation, m.Hint);
                    RejectUpsert(m.IsUpsert);
                    return BulkItem.ReplaceOne(CAnalysisCompat.RenderFilter(m.Filter, serializer), WriteSupport.ToBson(m.Replacement), null);
                case DeleteOneModel<T> m:
                    RejectOptions(m.Collation, m.Hint);
                    return BulkItem.DeleteOne(CAnalysisCompat.RenderFilter(m.Filter, serializer));
                case DeleteManyModel<T> m:
                    RejectOptions(m.Collation, m.Hint);
                    return BulkItem.DeleteMany(CAnalysisCompat.RenderFilter(m.Filter, serializer));
                default:
                    throw AnalysisDeny.Unsupported(
                        "Unsupported bulk write model " + model.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Null is the only accepted value for both; collation is checked first, so a model
        /// carrying both reports the collation message.
        /// </summary>
        private static void RejectOptions(Collation collation, BsonValue hint)
        {
            if (collation != null)
            {
                throw AnalysisDeny.Unsupported(
                    "Caller collation is not permitted (the ACL predicate requires the simple collation).");
            }
            if (hint != null)
            {
                throw AnalysisDeny.Unsupported("Caller index hints are not permitted.");
            }
        }


        private static void RejectUpsert(bool isUpsert)
        {
            if (isUpsert)
            {
                throw AnalysisDeny.Unsupported(
                    "Upserts are not part of a bulk write; use UpsertOne/UpsertMany (they distinguish create and update authority).");
            }
        }

        /// <summary>
        /// A null list stays null, so the item has no array filters. Denials raised while rendering
        /// pass through unchanged; any other exception becomes an Unsupported denial that names
        /// only the exception type.
        /// </summary>
        private static IEnumerable<BsonDocument> RenderArrayFilters(IEnumerable<ArrayFilterDefinition> filters)
        {
            if (filters == null)
            {
                return null;
            }
            try
            {
                return CAnalysisCompat.RenderArrayFilters(filters);
            }
            catch (Exception ex) when (ex is not DataAccessDeniedException)
            {
                throw AnalysisDeny.Unsupported(
                    "arrayFilters must be BsonDocument based (typed array filters cannot be validated): " + ex.GetType().Name);
            }
        }


        /// <summary>
        /// Returns one entry per model in input order, with Result.Index equal to the model's
        /// position. A model that fails conversion or planning gets a denied result instead of
        /// stopping the batch. Authorized becomes true only after an item's planning finishes
        /// without a denial.
        /// </summary>
        public static async Task<List<BulkEntry>> PlanAsync<T>(
            OperationContext ctx, IAclStampingService stamper, IClock clock,
            IReadOnlyList<WriteModel<T>> models, SoftDeleteMode softMode,
            bool requireGrantForDefaults, string versionField,
            CancellationToken ct)
            where T : class
        {
            var serializer = WriteSupport.SerializerFor<T>();
            // The soft-delete predicate for the chosen mode; it is passed to the stored-row fetch,
            // to replacement planning and to the update and delete filters.
            var soft = WriteSupport.SoftDeletePredicate(ctx, softMode);

            var entries = new List<BulkEntry>(models.Count);
            // Kept parallel to entries so later passes can index both by i; a null slot marks a
            // model that failed conversion.
            var items = new BulkItem[models.Count];
            for (var i = 0; i < models.Count; i++)
            {
                BulkItem item = null;
                DataAccessDeniedException denial = null;
                try
                {
                    item = ToItem(models[i], serializer);
                }
                catch (DataAccessDeniedException ex)
                {
                    denial = ex;
                }
                items[i] = item;
                var entry = new BulkEntry
                {
                    Result = new BulkItemResult(i, item),
                    Kind = item?.Kind ?? BulkItemKind.Insert
                };
                if (denial != null)
                {
                    Deny(entry.Result, denial);
                }
                entries.Add(entry);
            }

            // Only replacements whose filter is a plain _id equality are fetched; any other
            // replacement is rejected later by PlanReplace.
            var replaceTargets = new List<BsonValue>();
            for (var i = 0; i < items.Length; i++)
            {
                if (items[i] is { Kind: BulkItemKind.ReplaceOne } && FilterAnalyzer.IsSimpleIdEquality(items[i].Filter, out var id))
                {
                    replaceTargets.Add(id);
                }
            }

            var stored = await FetchStoredAsync(ctx, replaceTargets, soft, ct).ConfigureAwait(false);
            var aclUpdate = WriteSupport.AclFor(ctx, DataAction.Update);

            for (var i = 0; i < items.Length; i++)
            {
                var e = entries[i];
                if (items[i] is null)
                {
                    continue;
                }
                var item = items[i];
                try
                {
                    switch (item.Kind)
                    {
                        case BulkItemKind.Insert:
                            // The double cast holds because an Insert kind comes only from an
                            // InsertOneModel in ToItem, and items denied in conversion never reach
                            // this point.
                            await PlanInsertAsync(ctx, stamper, clock,
                                ((InsertOneModel<T>)(object)models[i]).Document, e.Result,
                                requireGrantForDefaults, ct).ConfigureAwait(false);
                            break;
                        case BulkItemKind.ReplaceOne:
                            PlanReplace(ctx, clock, item, stored, e, soft, aclUpdate, versionField);
                            break;
                        default:
                            PlanWithPlanner(ctx, item, e, soft);
                            break;
                    }
                    e.Result.Authorized = true;
                }
                catch (DataAccessDeniedException ex)
                {
                    Deny(e.Result, ex);
                }
            }

            return entries;
        }

        /// <summary>
        /// Clears Model and RowFilter so a denied item is neither written nor prechecked, whatever
        /// planning had set before the denial.
        /// </summary>
        private static void Deny(BulkItemResult r, DataAccessDeniedException ex)
        {
            r.Authorized = false;
            r.Code = ex.Code;
            r.Detail = ex.Message;
            r.Fields = ex.Fields;
            r.Model = null;
            r.RowFilter = null;
        }

        /// <summary>
        /// The _id is ensured after preparation, so the BSON insert model always carries one; the
        /// prepared entity, not the caller's, is what gets written.
        /// </summary>
        private static async Task PlanInsertAsync<T>(
            OperationContext ctx, IAclStampingService stamper, IClock clock, T entity,
            BulkItemResult r, bool requireGrantForDefaults, CancellationToken ct)
            where T : class
        {
            var prepared = await InsertSupport.PrepareAsync(ctx, stamper, clock, entity,
                requireGrantForDefaults, ct).ConfigureAwait(false);
            WriteSupport.EnsureId(prepared);
            r.Model = new InsertOneModel<BsonDocument>(WriteSupport.ToBson(prepared));
        }

        /// <summary>
        /// Checks in order that the resource allows entity updates, that the filter is a single _id
        /// equality, that a replacement document exists, and that any _id it holds equals the
        /// target. The target must then be among the rows FetchStoredAsync returned, which were
        /// already narrowed by the update ACL and soft-delete predicate. A missing row and an
        /// inaccessible row therefore give the same RowAclDenied denial.
        /// </summary>
        private static void PlanReplace(
            OperationContext ctx, IClock clock, BulkItem item,
            Dictionary<string, BsonDocument> stored, BulkEntry e,
            BsonDocument soft, BsonDocument aclUpdate, string versionField)
        {
            ctx.Resource.RequireEntity(DataAction.Update);
            if (!FilterAnalyzer.IsSimpleIdEquality(item.Filter, out var id))
            {
                throw AnalysisDeny.Invalid("A replacement must target a single _id.");
            }
            if (item.Document == null)
            {
                throw AnalysisDeny.Invalid("A replacement requires the new document.");
            }
            if (item.Document.TryGetValue("_id", out var body) && !ReplaceDiffPlanner.ValuesEqual(body, id))
            {
                throw AnalysisDeny.Invalid("The replacement _id does not match its target.");
            }
            if (!stored.TryGetValue(Key(id), out var storedDoc))
            {
                throw new DataAccessDeniedException(
                    DenyCode.RowAclDenied, "Row not found or not accessible.", WriteSupport.ResourceName(ctx));
            }
            // Cloned so the caller's document is not changed when _id is written into it; setting
            // _id also covers bodies that omit it.
            var replacement = (BsonDocument)item.Document.DeepClone();
            replacement["_id"] = id;
            var planned = ReplaceSupport.Plan(ctx, clock, replacement, storedDoc, versionField, true, aclUpdate, soft);
            // Set before the no-op check; a no-op keeps a null Model, so neither run path writes
            // it.
            e.ExpectsSingleRow = true;
            if (planned == null)
            {
                e.Result.IsNoOp = true;
                return;
            }
            e.Result.Model = new UpdateOneModel<BsonDocument>(planned.Filter, planned.Update);
            e.Result.RowFilter = planned.Filter;
        }

        /// <summary>
        /// Runs BulkPlanner on this one item in PartialByRow mode, against a resource granting the
        /// write action plus read. Its denial is turned into an exception so PlanAsync records it
        /// like any other. The model and row filter are both narrowed by the soft-delete predicate;
        /// when a row filter exists, the item expects one row and needs a precheck under
        /// all-or-nothing.
        /// </summary>
        private static void PlanWithPlanner(
            OperationContext ctx, BulkItem item, BulkEntry e, BsonDocument soft)
        {
            var action = item.Kind is BulkItemKind.DeleteOne or BulkItemKind.DeleteMany
                ? DataAction.Delete : DataAction.Update;
            var partial = WriteSupport.PlannerResource(ctx, action, DataAction.Read);
            var report = BulkPlanner.Plan(partial, new[] { item }, new BulkPlannerOptions { Mode = BulkMode.PartialByRow });
            var r0 = report.Items[0];
            if (!r0.Authorized)
            {
                throw new DataAccessDeniedException(r0.Code, r0.Detail, WriteSupport.ResourceName(ctx), r0.Fields);
            }
            e.Result.Model = WithSoftDelete(r0.Model, soft);
            e.Result.RowFilter = r0.RowFilter == null ? null : FilterComposer.And(r0.RowFilter, soft);
            e.ExpectsSingleRow = r0.RowFilter != null;
            e.NeedsPrecheck = r0.RowFilter != null;
        }

        /// <summary>
        /// Renders each update or delete filter to a BsonDocument and ANDs it with soft, copying
        /// IsUpsert and ArrayFilters onto new update models. With no soft predicate, or for any
        /// other model type, the model is returned unchanged.
        /// </summary>
        private static WriteModel<BsonDocument> WithSoftDelete(WriteModel<BsonDocument> model, BsonDocument soft)
        {
            if (soft == null || model is null)
            {
                return model;
            }
            FilterDefinition<BsonDocument> Narrow(FilterDefinition<BsonDocument> f) =>
                FilterComposer.And(CAnalysisCompat.RenderFilter(f, MongoDB.Bson.Serialization.Serializers.BsonDocumentSerializer.Instance), soft);
            return model switch
            {
                UpdateOneModel<BsonDocument> m => new UpdateOneModel<BsonDocument>(Narrow(m.Filter), m.Update)
                {
                    IsUpsert = m.IsUpsert,
                    ArrayFilters = m.ArrayFilters
                },
                UpdateManyModel<BsonDocument> m => new UpdateManyModel<BsonDocument>(Narrow(m.Filter), m.Update)
                {
                    IsUpsert = m.IsUpsert,
                    ArrayFilters = m.ArrayFilters
                },
                DeleteOneModel<BsonDocument> m => new DeleteOneModel<BsonDocument>(Narrow(m.Filter)),
                DeleteManyModel<BsonDocument> m => new DeleteManyModel<BsonDocument>(Narrow(m.Filter)),
                _ => model
            };
        }

        /// <summary>
        /// Both lookup sides go through this JSON rendering with ordinal comparison, so a target
        /// finds its stored row only when both _id values render identically, which also keeps
        /// values of different BSON types apart.
        /// </summary>
        private static string Key(BsonValue id) => id.ToJson();

        /// <summary>
        /// Ids with no accessible, non-soft-deleted row are simply absent from the map, and
        /// duplicate ids end up as one entry. An empty id list returns an empty map without
        /// querying.
        /// </summary>
        private static async Task<Dictionary<string, BsonDocument>> FetchStoredAsync(
            OperationContext ctx, List<BsonValue> ids, BsonDocument soft, CancellationToken ct)
        {
            var map = new Dictionary<string, BsonDocument>(StringComparer.Ordinal);
            if (ids.Count == 0)
            {
                return map;
            }
            var acl = WriteSupport.AclFor(ctx, DataAction.Update);
            // Pairs each id with its position and groups by position / StoredFetchChunk, so chunk
            // 0 holds positions 0 to 999.
            foreach (var chunk in ids.Select((id, i) => (id, i)).GroupBy(x => x.i / StoredFetchChunk))
            {
                var idFilter = new BsonDocument("_id",
                    new BsonDocument("$in", new BsonArray(chunk.Select(x => x.id))));
                var query = FilterComposer.And(idFilter, acl, soft);
                foreach (var doc in await WriteSupport.FindManyAsync(ctx, query, ct).ConfigureAwait(false))
                {
                    map[Key(doc["_id"])] = doc;
                }
            }
            return map;
        }


        /// <summary>
        /// Without a detail, the message names the item, as in "Bulk item 3 denied: " followed by
        /// its reason; every item's result is attached to the exception.
        /// </summary>
        public static BulkAuthorizationException Denial(List<BulkEntry> entries, BulkItemResult first,
            string resource, string detail = null)
        {
            return new BulkAuthorizationException(
                first.Code,
                detail ?? ("Bulk item " + first.Index + " denied: " + first.Detail),
                resource,
                entries.Select(x => x.Result).ToList());
        }

        /// <summary>
        /// Fails on the first denied item before touching the database. It then checks, one entry
        /// at a time, that each row-filtered item still matches at least one row, and the first
        /// empty match throws RowAclDenied with all results.
        /// </summary>
        public static async Task PrecheckAllOrNothingAsync(
            OperationContext ctx, List<BulkEntry> entries, CancellationToken ct)
        {
            var resource = WriteSupport.ResourceName(ctx);
            var denied = entries.Select(e => e.Result).FirstOrDefault(r => !r.Authorized);
            if (denied != null)
            {
                throw Denial(entries, denied, resource);
            }

            foreach (var entry in entries.Where(x => x.NeedsPrecheck && x.Result.RowFilter != null))
            {
                var count = await WriteSupport.CountAtLeastOneAsync(ctx, entry.Result.RowFilter, ct).ConfigureAwait(false);
                if (count == 0)
                {
                    throw new BulkAuthorizationException(
                        DenyCode.RowAclDenied,
                        "Row not found or not accessible for item " + entry.Result.Index + ".",
                        resource,
                        entries.Select(x => x.Result).ToList());
                }
            }
        }
    }
}
