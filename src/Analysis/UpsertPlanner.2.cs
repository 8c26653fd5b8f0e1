using MongoDB.Bson;
using ObvaRen.Data.Authorization.Acl;

namespace ObvaRen.Data.Authorization.Analysis
{
    /// <summary>
    /// Plans an authorized upsert. The caller's filter is ANDed with the resource's Update ACL
    /// predicate. The update is analysed and the fields it touches are checked. Trusted
    /// <c>$setOnInsert</c> fields may be added. An upsert needs a filter that pins every unique
    /// key field by equality.
    /// </summary>
    public static class UpsertPlanner
    {
        /// <param name="options">Optional. When its <c>TrustedSetOnInsert</c> is non-empty, those
        /// fields are added under <c>$setOnInsert</c>. None of them may collide with a field that
        /// the caller's update writes.</param>
        public static UpsertPlan Plan(
            ResolvedResource resource,
            BsonDocument filter,
            BsonValue update,
            System.Collections.Generic.IEnumerable<BsonDocument>? arrayFilters = null,
            UpsertPlannerOptions? options = null)
        {
            if (resource is null) throw new System.ArgumentNullException(nameof(resource));
            if (filter is null) throw new System.ArgumentNullException(nameof(filter));
            if (update is null) throw new System.ArgumentNullException(nameof(update));
            options ??= new UpsertPlannerOptions();

            // A replacement document has no update operator. Upserts accept only operator updates.
            if (update.IsBsonDocument && update.AsBsonDocument.ElementCount > 0)
            {
                // Any top-level name starting with "$" counts as an operator update. An empty
                // document skips this check entirely.
                bool hasOperator = false;
                foreach (var name in update.AsBsonDocument.Names)
                {
                    if (name.StartsWith("$", System.StringComparison.Ordinal)) { hasOperator = true; break; }
                }
                if (!hasOperator)
                    throw AnalysisDeny.Unsupported(
                        "Replacement-document upserts are not supported (a database-side replace would overwrite protected metadata). "
                        + "Fetch and use ReplaceDiffPlanner, or insert.");
            }

            // An upsert may either insert or update, so it needs both Create and Update.
            resource.RequireEntity(DataAction.Create);
            resource.RequireEntity(DataAction.Update);

            // The filter must pin every key field by equality.
            var filterAnalysis = FilterAnalyzer.Analyze(filter, options.Filter);
            // When no key fields are configured, "_id" is the only key. An explicitly empty list
            // is rejected below rather than read as "no key".
            var keyFields = options.UniqueKeyFields ?? new[] { "_id" };
            if (keyFields.Count == 0)
                throw AnalysisDeny.Invalid("An upsert needs at least one unique key field.");
            foreach (var keyField in keyFields)
            {
                // Only top-level equality counts as pinning. A range, an $in, or an equality
                // nested under $or leaves the key open, so the upsert is refused.
                if (!filterAnalysis.TopLevelEquality.ContainsKey(keyField))
                    throw AnalysisDeny.Invalid($"An upsert filter must pin '{keyField}' by equality.", keyField);
            }

            var change = new FieldTouchSet();
            change.AddRange(filterAnalysis.Touches);
            // Every field pinned by equality is also recorded as a Create touch over its whole
            // subtree, because on insert the server copies those equality values into the new
            // document.
            foreach (var seed in filterAnalysis.TopLevelEquality)
                change.Add(seed.Key, DataAction.Create, TouchScope.Subtree, "upsert.filterSeed");

            // Upserts cannot contain aggregation pipelines.
            var updateOptions = options.Update ?? new UpdateAnalyzerOptions();
            // Pipelines and upsert mode are forced here whatever the caller's options say. Only
            // the conditional-operator setting is taken from them.
            var updateAnalysis = UpdateAnalyzer.Analyze(update, arrayFilters, resource.Schema, new UpdateAnalyzerOptions
            {
                AllowPipelineUpdates = false,
                IsUpsert = true,
                TreatConditionalOperatorsAsReads = updateOptions.TreatConditionalOperatorsAsReads
            });
            if (updateAnalysis.IsPipeline)
                throw AnalysisDeny.Unsupported("Update pipelines are not supported for upserts.");
            change.AddRange(updateAnalysis.RawTouches);

            // The touched fields are checked against the resource before the ACL predicate is
            // composed, so a refused field stops planning before any filter is built.
            change.Require(resource.Fields, resource.Schema, resource.Key.ToString());
            // Only the Update predicate guards the match. An insert matches no row, so it is
            // governed by Create and the trusted $setOnInsert fields.
            var matchFilter = FilterComposer.And(filter, resource.AclPredicate(DataAction.Update));

            // The caller's update is deep-cloned before trusted fields are merged, so the caller's
            // document is never changed by the plan.
            var safeUpdate = ((BsonValue)update).DeepClone().AsBsonDocument;
            if (options.TrustedSetOnInsert != null && options.TrustedSetOnInsert.ElementCount > 0)
            {
                // A trusted field that overlaps a path the caller writes is rejected rather than
                // silently overwritten.
                var callerWritten = new System.Collections.Generic.List<FieldPath>(
                    System.Linq.Enumerable.Select(updateAnalysis.Operations, o => o.Path));
                foreach (var wrapperField in options.TrustedSetOnInsert)
                {
                    var wrapperPath = AnalysisDeny.ParsePath(wrapperField.Name, "trusted $setOnInsert");
                    // Overlap is checked both ways: a trusted "a" collides with a caller write to
                    // "a.b", and a trusted "a.b" collides with a caller write to "a".
                    if (System.Linq.Enumerable.Any(callerWritten,
                            w => w.IsSameOrDescendantOf(wrapperPath) || wrapperPath.IsSameOrDescendantOf(w)))
                        throw AnalysisDeny.Invalid(
                            "A trusted $setOnInsert field collides with a field written by the caller.",
                            wrapperField.Name);
                }

                // An existing caller $setOnInsert is kept. Trusted fields are merged into it, and
                // the collision check above guarantees they never collide with a field the caller
                // writes.
                if (!safeUpdate.Contains("$setOnInsert"))
                    safeUpdate["$setOnInsert"] = new BsonDocument();
                foreach (var wrapperField in options.TrustedSetOnInsert)
                    safeUpdate["$setOnInsert"].AsBsonDocument[wrapperField.Name] = wrapperField.Value.DeepClone();
            }

            return new UpsertPlan(
                matchFilter,
                safeUpdate,
                arrayFilters is null ? new System.Collections.Generic.List<BsonDocument>()
                    : new System.Collections.Generic.List<BsonDocument>(
                        System.Linq.Enumerable.Select(arrayFilters, a => ((BsonValue)a).DeepClone().AsBsonDocument)),
                new System.Collections.Generic.List<string>(keyFields),
                updateAnalysis.Touches);
        }

        /// <summary>
        /// Reports whether the exception, or any exception in its inner chain, is a duplicate-key
        /// error.
        /// </summary>
        public static bool IsDuplicateKey(System.Exception? e)
        {
            // The whole inner chain is walked, because a driver error may be wrapped by an outer
            // exception.
            for (var current = e; current != null; current = current.InnerException)
            {
                if (current is MongoDB.Driver.MongoWriteException wx
                    && wx.WriteError?.Category == MongoDB.Driver.ServerErrorCategory.DuplicateKey)
                    return true;

                if (current is MongoDB.Driver.MongoBulkWriteException bx && bx.WriteErrors != null)
                {
                    if (System.Linq.Enumerable.Any(bx.WriteErrors,
                            x => x.Category == MongoDB.Driver.ServerErrorCategory.DuplicateKey))
                        return true;
                }

                // Command errors carry a numeric code instead of a category, so the duplicate-key
                // codes are matched directly.
                if (current is MongoDB.Driver.MongoCommandException cx &&
                    (cx.Code == 11000 || cx.Code == 11001 || cx.Code == 12582))
                    return true;
            }

            return false;
        }
    }
}
