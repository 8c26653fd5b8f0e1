using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;

namespace ObvaRen.Data.Authorization.Gateway
{
    /// <summary>
    /// Bulk reconciliation of the document ACL id arrays on granted, selected
    /// rows (REQ-REL-004).
    ///
    /// <para>This is control data maintenance, not a business update. The
    /// operation is <see cref="DataAction.Update"/>; the caller is authorized
    /// only for the four ACL fields, which cannot be expressed through an
    /// entity policy, so it authenticates as a system actor (re-checked in
    /// <see cref="ExecuteAsync"/>) and runs with an audit reason. There is
    /// deliberately no public path from a user request to this operation.</para>
    ///
    /// <para>One pipeline-form update computes, per row and per ACL field, the
    /// resulting value from the row's current value - documents differ, so no
    /// single literal can be right for all - and writes it:</para>
    /// <list type="bullet">
    /// <item><description>Add: existing values in their original order, then
    /// the additions not already present, in request order. Idempotent.</description></item>
    /// <item><description>Remove: existing values in order, minus the removals.
    /// Rows without the value match the document and are never written.</description></item>
    /// <item><description>Replace: the exact requested array, stored deeply
    /// equal. An empty request empties the field.</description></item>
    /// </list>
    /// A field that is missing, null or not an array is first normalized to an
    /// empty array before the steps apply.
    ///
    /// <para>The filter is <c>filter AND tenant AND EntityScope(Update) AND live-only AND type-guard</c>.
    /// The type guard excludes rows whose field is not an array or null, so the
    /// pipeline never runs over a scalar; excluded rows are counted, not retried.</para>
    /// </summary>
    public sealed class AclMaintenanceOperation : DataAccessOperation<AclMaintenanceOutcome>, IAuditedOperation
    {
        private readonly ResourceRef _resource;
        private readonly BsonDocument _filter;
        private readonly IReadOnlyList<AclEdit> _edits;
        private readonly IReadOnlyList<string> _fieldNames;
        private readonly string _auditPurpose;

        /// <summary>
        /// Clock injection, consulted only when <see cref="StampLastUpdate"/>
        /// is set. Internal so tests drive both stamping branches
        /// deterministically; nothing reaches it from a public request.
        /// </summary>
        internal IClock Clock { get; set; } = SystemClock.Instance;

        public AclMaintenanceOperation(AclMaintenanceRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            // A null resource is rejected here, before any validation, so the error names the
            // request rather than a later gateway step.
            _resource = request.Resource ?? throw new ArgumentException("A resource is required.", nameof(request));
            // A null filter leaves only tenant, entity scope, live-only and the type guard in the
            // composed filter.
            _filter = request.Filter; // null = every row
            // Reason is validated before the edits, so a request failing both reports the reason
            // first.
            Reason = AclMaintenanceValidation.Reason(request.Reason);
            _edits = AclMaintenanceValidation.Edits(request.Edits);
            // One name per edit, in request order; validation guarantees each ACL field appears at
            // most once here.
            _fieldNames = _edits.Select(e => e.FieldName).ToList().AsReadOnly();
            StampLastUpdate = request.StampLastUpdate;

            // Shows up in the audit entry of this operation's decision;
            // fields/capability/kind/resource/action come from the operation
            // and the decision.
            _auditPurpose = "ACL maintenance: " + Reason + " [" + string.Join("; ", _edits.Select(Describe)) + "]";
            // Purpose and AuditPurpose carry the same string, so the decision entry and the audit
            // surface agree.
            Purpose = _auditPurpose;
        }

        public override ResourceRef Resource => _resource;
        public override DataAction Action => DataAction.Update;
        public override string Kind => "AclMaintenance";
        public string Reason { get; }
        public IReadOnlyList<AclEdit> Edits => _edits;
        public IReadOnlyList<string> FieldNames => _fieldNames;
        public bool StampLastUpdate { get; }

        // IAuditedOperation surface: the audit entry's Purpose and Fields.
        string IAuditedOperation.AuditPurpose => _auditPurpose;
        IReadOnlyList<string> IAuditedOperation.AuditFields => _fieldNames;

        private static string Describe(AclEdit e)
        {
            var text = e.Kind + " " + e.FieldName;
            return e.Kind == AclEditKind.Replace && e.Values.Count == 0 ? text + " (emptied)" : text;
        }

        internal override async Task<AclMaintenanceOutcome> ExecuteAsync(OperationContext ctx, CancellationToken cancellationToken)
        {
            var resourceName = ctx.Resource.Key.ToString();

            // Defense in depth: the policy does not know the write shape, and
            // writing an ACL array the row does not carry would fabricate one.
            // Resolved here because the resource is only available with the
            // OperationContext.
            if (ctx.Registered is null || !ctx.Registered.HasRowAcl)
                throw new DataAccessDeniedException(DenyCode.InvalidPlan,
                    "ACL maintenance requires a resource registered with document ACL arrays (HasRowAcl).",
                    resourceName, _fieldNames);

            // The entity check runs before the field check, so a resource without an Update entity
            // is refused before protected fields are consulted.
            ctx.Resource.RequireEntity(DataAction.Update);
            AuthorizeAclFields(ctx, resourceName);
            // Runs after field authorization so a denied caller learns nothing about filter
            // readability.
            WriteSupport.RequireFilterReadable(ctx, _filter);

            // The configured field names are validated against the known ACL
            // arrays at construction, so they are never request data.
            var scope = WriteSupport.Compose(ctx, _filter, DataAction.Update,
                WriteSupport.SoftDeletePredicate(ctx, SoftDeleteMode.Exclude));
            // The guard lists every edited field, so a row is applied only when all of them are
            // missing, null or arrays.
            var applicable = TypeGuard(_fieldNames);
            // Cloned per side because the guard is reused by the skipped count.
            var applyFilter = new BsonDocument("$and", new BsonArray { scope.DeepClone(), applicable.DeepClone() });
            // Rows in scope that fail the guard; scope plus $nor of the guard counts exactly the
            // excluded rows.
            var skippedFilter = new BsonDocument("$and", new BsonArray
            {
                scope.DeepClone(),
                new BsonDocument("$nor", new BsonArray { applicable.DeepClone() })
            });

            // The clock is read once per run, so every stamped row carries the same timestamp.
            var stage = BuildSetStage(ctx, Clock.UtcNow);
            var result = await UpdateManyAsync(ctx, applyFilter, stage, cancellationToken).ConfigureAwait(false);
            // The count runs after the update; rows changed between the two calls can shift it.
            var skipped = await CountAsync(ctx, skippedFilter, cancellationToken).ConfigureAwait(false);
            // An unacknowledged write reports zero matched and modified, but still reports the
            // skipped count.
            return result.IsAcknowledged
                ? new AclMaintenanceOutcome(result.MatchedCount, result.ModifiedCount, skipped)
                : new AclMaintenanceOutcome(0, 0, skipped);
        }

        /// <remarks>
        /// The authorizer's protected-field determination is consulted
        /// directly. An authorizer that does not implement that port cannot
        /// decide at all, and ACL fields stay protected.
        /// </remarks>
        private void AuthorizeAclFields(OperationContext ctx, string resourceName)
        {
            if (ctx.Resource.Fields is not IProtectedFieldAuthorizer protectedFields)
                throw new DataAccessDeniedException(DenyCode.ProtectedMetadata,
                    "The field authorizer cannot decide ACL maintenance; ACL fields stay protected.",
                    resourceName, _fieldNames);

            // Parsed once so the same FieldPath values are compared against Allowed and Denied.
            var requested = _fieldNames.Select(FieldPath.Parse).ToList();
            var decisions = protectedFields.AuthorizeProtectedFieldUpdate(requested);

            // Fail list semantics: missing from the result counts as denied.
            var denied = new Dictionary<FieldPath, DenyCode>();
            // Explicit denials are kept with their own codes; requested fields absent from both
            // lists then become NoApplicablePolicy.
            foreach (var kv in decisions.Denied) denied[kv.Key] = kv.Value;
            foreach (var field in requested)
                if (!decisions.Allowed.Contains(field) && !denied.ContainsKey(field))
                    denied[field] = DenyCode.NoApplicablePolicy;

            if (denied.Count == 0) return;

            // The first code in this fixed order present among the denials is reported, so an
            // actor or tenant denial outranks a field-level one.
            var code = new[]
            {
                DenyCode.NoActor, DenyCode.TenantNotPermitted, DenyCode.PolicyUnavailable,
                DenyCode.ExplicitFalse, DenyCode.FieldNotPermitted, DenyCode.ProtectedMetadata,
                DenyCode.NoApplicablePolicy, DenyCode.InvalidPlan
            }.FirstOrDefault(denied.Values.Contains);
            // A code outside the ordered list falls back to the first denial's code.
            if (code == default) code = denied.Values.First();

            throw new DataAccessDeniedException(code,
                "ACL maintenance is not permitted for the requested ACL field(s).",
                resourceName, denied.Keys.Select(k => k.Value).OrderBy(x => x, StringComparer.Ordinal));
        }

        /// <summary>
        /// The applicability precondition: every ACL field of a selected row is
        /// either missing, null or an array. Any other value type (a scalar) is
        /// excluded, so the pipeline never runs a set expression over it; the
        /// excluded rows are counted, not retried.
        /// </summary>
        internal static BsonDocument TypeGuard(IEnumerable<string> fields)
        {
            var per = new BsonArray();
            foreach (var f in fields)
                per.Add(new BsonDocument("$or", new BsonArray
                {
                    new BsonDocument(f, new BsonDocument("$exists", false)),
                    new BsonDocument(f, new BsonDocument("$type", new BsonArray { "array", "null" }))
                }));
            // A single field returns its $or directly; more fields are combined with $and.
            return per.Count == 1 ? per[0].AsBsonDocument : new BsonDocument("$and", per);
        }

        /// <summary>
        /// The single <c>$set</c> stage of the pipeline: one computed expression
        /// per edited ACL field, plus - when asked - the system stamps under the
        /// condition that at least one ACL field changes.
        /// </summary>
        internal BsonDocument BuildSetStage(OperationContext ctx, DateTime now)
        {
            var set = new BsonDocument();
            var changes = new BsonArray();
            var applied = new List<KeyValuePair<string, BsonValue>>();

            foreach (var e in _edits)
            {
                var expression = Expression(e);
                applied.Add(new KeyValuePair<string, BsonValue>(e.FieldName, expression));
                // Each entry is true when the computed value differs from the stored one; the same
                // expression is cloned so the $set and the comparison do not share a node.
                changes.Add(new BsonDocument("$ne", new BsonArray { expression.DeepClone(), "$" + e.FieldName }));
            }

            if (StampLastUpdate)
            {
                // One change alone is used as-is; several are joined by $or, so any changed ACL
                // field triggers the stamps.
                var condition = changes.Count == 1 ? changes[0] : new BsonDocument("$or", changes);
                // Stamps are set only if the schema resolves the element, so no stamp field is
                // invented on a resource without it.
                if (SchemaHas(ctx, "LastUpdateDate")) set["LastUpdateDate"] = Conditional(condition, WriteSupport.ToBsonValue(now), "LastUpdateDate");
                if (SchemaHas(ctx, "LastUpdatedBy")) set["LastUpdatedBy"] = Conditional(condition, ctx.Actor.UserId, "LastUpdatedBy");
            }

            // ACL fields last, so a stamped field name cannot collide.
            foreach (var kv in applied) set[kv.Key] = kv.Value;

            // The whole result is one $set stage, so every field is computed from the row as it
            // was before the update.
            return new BsonDocument("$set", set);
        }

        /// <summary>Per-document conditional inside an expression: new value
        /// when the condition holds, the existing value otherwise (leaving an
        /// untouched row byte-identical).</summary>
        private static BsonDocument Conditional(BsonValue condition, BsonValue newValue, string field)
        {
            // $literal keeps a stamped value from being read as a field path or operator, e.g. a
            // user id starting with '$'.
            return new BsonDocument("$cond", new BsonDocument
                {
                    { "if", condition.DeepClone() },
                    { "then", new BsonDocument("$literal", newValue) },
                    { "else", "$" + field }
                });
        }

        /// <summary>
        /// The resulting value of one ACL field for every selected row, from
        /// the row's own current value (normalized to an empty array when it is
        /// missing, null or not an array).
        /// </summary>
        private static BsonValue Expression(AclEdit e)
        {
            var field = "$" + e.FieldName;

            // A fresh document per call, because the same subtree cannot be attached twice in
            // BSON.
            BsonDocument Base() => new BsonDocument("$cond", new BsonDocument
            {
                { "if", new BsonDocument("$isArray", field) },
                { "then", field },
                { "else", new BsonDocument("$literal", new BsonArray()) }
            });

            // $literal keeps requested ids as data; validation already rejects values starting
            // with '$'.
            var requested = new BsonDocument("$literal", new BsonArray(e.Values));

            switch (e.Kind)
            {
                case AclEditKind.Add:
                    // Idempotent append: the additions already present are
                    // dropped, so re-running adds nothing.
                    var existing = new BsonDocument("$filter", new BsonDocument
                    {
                        { "input", requested },
                        { "as", "aclValue" },
                        { "cond", new BsonDocument("$not", new BsonArray
                            {
                                new BsonDocument("$in", new BsonArray { "$$aclValue", Base() })
                            }) }
                    });
                    // Example: stored [a,b], adding [b,c] gives [a,b,c]; running it again gives
                    // [a,b,c].
                    return new BsonDocument("$concatArrays", new BsonArray { Base(), existing });

                // Example: stored [a,b,c], removing [b,x] gives [a,c]; a row without b or x
                // computes its own value and is not modified.
                case AclEditKind.Remove:
                    var kept = new BsonDocument("$filter", new BsonDocument
                    {
                        { "input", field },
                        { "as", "aclEntry" },
                        { "cond", new BsonDocument("$not", new BsonArray
                            {
                                new BsonDocument("$in", new BsonArray { "$$aclEntry", requested.DeepClone() })
                            }) }
                    });
                    // Rows whose field is not an array keep their value as it is.
                    return new BsonDocument("$cond", new BsonDocument
                    {
                        { "if", new BsonDocument("$isArray", field) },
                        { "then", kept },
                        { "else", field }
                    });

                case AclEditKind.Replace:
                    // Replace ignores the stored value; an empty request writes [].
                    return requested;

                default:
                    // Reached only if validation is bypassed, since Edits rejects undefined kinds.
                    throw new DataAccessDeniedException(DenyCode.InvalidPlan, "Unknown ACL edit kind.", null, null);
            }
        }

        private static bool SchemaHas(OperationContext ctx, string element)
            => ctx.Resource.Schema.TryResolve(FieldPath.Parse(element), out _);

        private static Task<UpdateResult> UpdateManyAsync(OperationContext ctx, BsonDocument filter, BsonDocument stage, CancellationToken ct)
        {
            var col = ctx.Collection<BsonDocument>();
            FilterDefinition<BsonDocument> f = filter;
            UpdateDefinition<BsonDocument> u = Builders<BsonDocument>.Update.Pipeline(PipelineDefinition<BsonDocument, BsonDocument>.Create(new[] { stage }));
            var options = new UpdateOptions { IsUpsert = false };
            // A context session keeps the update inside the caller's transaction; without one it
            // runs on its own.
            return ctx.Session is null ? col.UpdateManyAsync(f, u, options, ct) : col.UpdateManyAsync(ctx.Session, f, u, options, ct);
        }

        private static Task<long> CountAsync(OperationContext ctx, BsonDocument filter, CancellationToken ct)
        {
            var col = ctx.Collection<BsonDocument>();
            FilterDefinition<BsonDocument> f = filter;
            // Counted in the same session as the update, when there is one.
            return ctx.Session is null ? col.CountDocumentsAsync(f, null, ct) : col.CountDocumentsAsync(ctx.Session, f, null, ct);
        }
    }

    /// <summary>
    /// Inputs validated before any resolver, gateway or data context work
    /// (REQ-REL-004, NFR-005/NFR-008/NFR-009): the audit reason, the set of
    /// edits, and "many but bounded" in both dimensions.
    /// </summary>
    internal static class AclMaintenanceValidation
    {
        public static string Reason(string? reason)
        {
            var value = reason?.Trim();
            // Whitespace-only reasons trim to empty and are rejected.
            if (string.IsNullOrEmpty(value))
                throw new ArgumentException("A reason is required for ACL maintenance.", "request");
            // Length is checked after trimming, so surrounding whitespace does not count toward
            // 200.
            if (value.Length > 200)
                throw new ArgumentException("The reason is longer than 200 characters.", "request");
            if (value.Any(char.IsControl))
                throw new ArgumentException("The reason must not contain control characters.", "request");
            return value;
        }

        public static IReadOnlyList<AclEdit> Edits(IReadOnlyList<AclEdit>? edits)
        {
            if (edits is null || edits.Count == 0)
                throw new ArgumentException("At least one ACL edit is required.", "request");
            // Eight edits at most, one per AclField, so duplicates fail even below this limit.
            if (edits.Count > 8)
                throw new ArgumentException("At most 8 ACL edits are allowed per request.", "request");

            var fields = new HashSet<AclField>();
            var result = new List<AclEdit>(edits.Count);

            for (var i = 0; i < edits.Count; i++)
            {
                var edit = edits[i];
                if (edit is null)
                    throw new ArgumentException($"Edit {i} is null.", "request");
                if (!Enum.IsDefined(typeof(AclField), edit.Field))
                    throw new ArgumentException($"Edit {i} names an undefined ACL field.", "request");
                if (!Enum.IsDefined(typeof(AclEditKind), edit.Kind))
                    throw new ArgumentException($"Edit {i} has an undefined kind.", "request");
                // A second edit on the same field is refused; combined changes must be a single
                // Replace.
                if (!fields.Add(edit.Field))
                    throw new ArgumentException($"Edit {i}: {edit.FieldName} is edited twice; use one edit per ACL field (Replace for combined changes).", "request");

                result.Add(new AclEdit(edit.Field, edit.Kind, Values(edit, i)));
            }

            return result.AsReadOnly();
        }

        private static List<string> Values(AclEdit edit, int index)
        {
            var values = edit.Values ?? Array.Empty<string>();
            // Only Replace may carry no values; that empties the field.
            if (values.Count == 0 && edit.Kind != AclEditKind.Replace)
                throw new ArgumentException($"Edit {index} ({edit.Kind}) needs at least one value.", "request");
            if (values.Count > 100)
                throw new ArgumentException($"Edit {index} has more than 100 values.", "request");

            // Trimmed, because field equality is ordinal: " sg:x" must not be
            // stored beside "sg:x". Ordinal duplicate detection after trimming.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<string>(values.Count);
            for (var v = 0; v < values.Count; v++)
            {
                var context = $"Edit {index}, value {v}";
                // A null entry becomes null here and is reported as blank.
                var value = values[v]?.Trim();
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentException($"{context} is blank.", "request");
                if (value.Length > 256)
                    throw new ArgumentException($"{context} is longer than 256 characters.", "request");
                if (value.Any(char.IsControl))
                    throw new ArgumentException($"{context} contains control characters.", "request");
                if (value.IndexOf('*') >= 0)
                    throw new ArgumentException($"{context} is a wildcard; wildcard / anyone tokens are not allowed.", "request");
                // Checked after trimming, so " $x" is also refused.
                if (value[0] == '$')
                    throw new ArgumentException($"{context} starts with '$'.", "request");
                // Duplicates are found after trimming, so "a" and " a" collide.
                if (!seen.Add(value))
                    throw new ArgumentException($"{context} is a duplicate.", "request");

                result.Add(value);
            }

            return result;
        }
    }
}
