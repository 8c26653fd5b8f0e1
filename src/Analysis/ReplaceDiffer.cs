/*
 * Plans the update that turns a stored document into a caller's replacement while writing only
 * permitted changes. Plan runs Diff over the union of field names, recursing into mapped objects.
 * It then packs the changes into $set and $unset and records each one as an update touch. Each
 * change also pins its stored value, or its absence, in a guard, and the version field is added to
 * it. BuildFilter joins that guard with the id and the row ACL predicate for the conditional
 * write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace ObvaRen.Data.Authorization.Analysis
{
    public sealed class ReplaceDiffOptions
    {
        /// <summary>
        /// Field whose stored value is pinned in the guard even when the replacement leaves it
        /// unchanged.
        /// </summary>
        public string VersionField { get; set; }
        /// <summary>
        /// Replaces the built-in IsDefaultValue when set; it decides which values for fields the
        /// stored document lacks are ignored.
        /// </summary>
        public Func<BsonValue, bool> IsDefaultValue { get; set; }
    }

    public sealed class ReplaceChange
    {
        /// <summary>
        /// NewValue is null when IsUnset is true.
        /// </summary>
        public ReplaceChange(string rawPath, FieldPath path, BsonValue newValue, bool unset)
        {
            RawPath = rawPath;
            Path = path;
            NewValue = newValue;
            IsUnset = unset;
        }
        public string RawPath { get; }
        public FieldPath Path { get; }
        public BsonValue NewValue { get; }
        public bool IsUnset { get; }
    }

    public sealed class ReplacePreserved
    {
        /// <summary>
        /// Reason is the text Diff gives for keeping the stored value.
        /// </summary>
        public ReplacePreserved(string rawPath, FieldPath path, string reason)
        {
            RawPath = rawPath; Path = path; Reason = reason;
        }
        public string RawPath { get; }
        public FieldPath Path { get; }
        public string Reason { get; }
    }

    public sealed class ReplaceDiffPlan
    {
        internal ReplaceDiffPlan(BsonValue id, BsonDocument update, IReadOnlyList<ReplaceChange> changes, IReadOnlyList<ReplacePreserved> preserved, BsonDocument guard, FieldTouchSet touches)
        {
            Id = id;
            Update = update;
            Changes = changes;
            Preserved = preserved;
            ExpectedStateFilter = guard;
            Touches = touches;
        }

        public BsonValue Id { get; }

        /// <summary>Null when the rewrite changes nothing.</summary>
        public BsonDocument Update { get; }
        /// <summary>
        /// A plan holding only preserved fields is still a no-op.
        /// </summary>
        public bool IsNoOp { get { return Update == null; } }
        public IReadOnlyList<ReplaceChange> Changes { get; }
        public IReadOnlyList<ReplacePreserved> Preserved { get; }
        /// <summary>
        /// Maps each changed raw path to its stored value, or to { $exists: false } when it was
        /// missing, plus the version field.
        /// </summary>
        public BsonDocument ExpectedStateFilter { get; }
        public FieldTouchSet Touches { get; }

        /// <summary>
        /// Combines the id, the row's ACL predicate and, when present, the expected-state guard into one filter.
        /// </summary>
        public BsonDocument BuildFilter(BsonDocument aclUpdatePredicate)
        {
            // The filter is refused without a row predicate, so it cannot match on the id alone.
            if (aclUpdatePredicate == null || aclUpdatePredicate.ElementCount == 0)
                throw new ArgumentException("A row ACL predicate is required.", nameof(aclUpdatePredicate));

            // Clones keep the plan and the caller's predicate from being altered through the
            // returned filter.
            var clauses = new BsonArray { new BsonDocument("_id", Id), aclUpdatePredicate.DeepClone() };
            if (ExpectedStateFilter != null && ExpectedStateFilter.ElementCount > 0) clauses.Add(ExpectedStateFilter.DeepClone());
            return new BsonDocument("$and", clauses);
        }
    }
    /// <summary>
    /// Compares a replacement with the stored document and plans a field-level update of the
    /// permitted differences. Protected metadata and fields the principal may not update keep
    /// their stored values; every changed field is pinned to its stored value in the guard.
    /// </summary>
    public static class ReplaceDiffPlanner
    {
        public static ReplaceDiffPlan Plan(BsonDocument stored, BsonDocument replacement, IEntitySchema schema,
            IFieldAuthorizer authorizer, ReplaceDiffOptions options, string resourceKey)
        {
            if (stored == null) throw new ArgumentNullException(nameof(stored));
            if (replacement == null) throw new ArgumentNullException(nameof(replacement));
            if (schema == null) throw new ArgumentNullException(nameof(schema));
            if (authorizer == null) throw new ArgumentNullException(nameof(authorizer));
            // A null options object or predicate falls back to the built-in IsDefaultValue.
            var isDefault = options?.IsDefaultValue ?? IsDefaultValue;
            var changes = new List<ReplaceChange>();
            var preserved = new List<ReplacePreserved>();
            var guard = new BsonDocument();
            Diff(stored, replacement, string.Empty, schema, authorizer, isDefault, changes, preserved, guard);

            // The version the caller read is part of the expected state.
            var versionField = options?.VersionField;
            // A version already pinned by a change keeps that entry. Nothing is added when the
            // stored document has no version.
            if (!string.IsNullOrEmpty(versionField) && !guard.Contains(versionField)
                && stored.TryGetValue(versionField, out var version))
                guard[versionField] = version;

            BsonDocument update = null;
            var touches = new FieldTouchSet();
            if (changes.Count > 0)
            {
                update = new BsonDocument();
                var set = new BsonDocument();
                var unset = new BsonDocument();
                foreach (var change in changes)
                {
                    // $unset ignores the value given, so an empty string is enough.
                    if (change.IsUnset) unset[change.RawPath] = "";
                    else set[change.RawPath] = change.NewValue;
                    // Each change was already authorized field by field in Diff; the touches
                    // record them for the caller.
                    touches.Add(change.Path, DataAction.Update, TouchScope.Subtree, "replace");
                }
                if (set.ElementCount > 0) update["$set"] = set;
                if (unset.ElementCount > 0) update["$unset"] = unset;
            }
            // A stored document without _id yields a BsonNull id.
            return new ReplaceDiffPlan(stored.GetValue("_id", BsonNull.Value), update, changes, preserved, guard, touches);
        }

        private static void Diff(BsonDocument stored, BsonDocument replacement, string prefix, IEntitySchema schema,
            IFieldAuthorizer authorizer, Func<BsonValue, bool> isDefault, List<ReplaceChange> changes,
            List<ReplacePreserved> preserved, BsonDocument guard)
        {
            // Stored names come first, then names found only in the replacement; the list is
            // materialized before the loop.
            foreach (var name in stored.Names.Concat(replacement.Names).Distinct().ToList())
            {
                // The _id addresses the row and is never part of the diff.
                if (prefix.Length == 0 && name == "_id") continue;
                var hasOld = stored.TryGetValue(name, out var oldValue);
                var hasNew = replacement.TryGetValue(name, out var newValue);
                // Missing counts as null here, so a field absent on one side and null on the other
                // is not a change.
                if (ValuesEqual(oldValue, newValue)) continue;
                // A default value where the row has none is what a model holds for a missing field.
                if (!hasOld && isDefault(newValue)) continue;

                var rawPath = AnalysisDeny.Join(prefix, name);
                var path = AnalysisDeny.ParsePath(rawPath, "replace");
                var resolved = schema.TryResolve(path, out var node);
                // Protected metadata is checked before recursion, so a protected object keeps its
                // whole stored value.
                if (resolved && node.IsProtectedMetadata)
                {
                    preserved.Add(new ReplacePreserved(rawPath, path, "protected metadata"));
                    continue;
                }
                // Both sides are documents of a mapped object: only the fields inside that differ.
                if (hasOld && hasNew && oldValue.IsBsonDocument && newValue.IsBsonDocument
                    && resolved && node.Kind == FieldKind.Object)
                {
                    Diff(oldValue.AsBsonDocument, newValue.AsBsonDocument, rawPath, schema, authorizer, isDefault,
                        changes, preserved, guard);
                    continue;
                }
                // A one-touch set checks this field alone, so a denied field is preserved instead
                // of failing the whole plan.
                if (!new FieldTouchSet().Add(path, DataAction.Update, TouchScope.Subtree, "replace")
                        .Evaluate(authorizer, schema).Allowed)
                {
                    preserved.Add(new ReplacePreserved(rawPath, path, "not permitted"));
                    continue;
                }
                changes.Add(new ReplaceChange(rawPath, path, hasNew ? newValue : null, !hasNew));
                // For a field the row lacked, the guard requires it to still be absent at write
                // time.
                guard[rawPath] = hasOld ? oldValue : new BsonDocument("$exists", false);
            }
        }

        /// <summary>Equality of stored values; numbers compare by value across types, a missing value equals null.</summary>
        public static bool ValuesEqual(BsonValue left, BsonValue right)
        {
            left ??= BsonNull.Value;
            right ??= BsonNull.Value;
            // Numbers compare by value, so Int32 1 equals Double 1.0; other values need the same
            // type and content.
            if (left.IsNumeric && right.IsNumeric) return left.CompareTo(right) == 0;
            return left.Equals(right);
        }

        /// <summary>True for null and for the default value of the value's type.</summary>
        public static bool IsDefaultValue(BsonValue value)
        {
            if (value == null) return true;
            switch (value.BsonType)
            {
                case BsonType.Null:
                case BsonType.Undefined: return true;
                case BsonType.Boolean: return !value.AsBoolean;
                case BsonType.Int32:
                case BsonType.Int64:
                case BsonType.Double:
                // Comparing with Int32 zero makes 0, 0L, 0.0 and a zero Decimal128 all defaults.
                case BsonType.Decimal128: return value.CompareTo(new BsonInt32(0)) == 0;
                case BsonType.String: return value.AsString.Length == 0;
                case BsonType.ObjectId: return value.AsObjectId == ObjectId.Empty;
                // Only the value equal to DateTime.MinValue counts as a default date.
                case BsonType.DateTime: return value.AsBsonDateTime.MillisecondsSinceEpoch == BsonConstants.DateTimeMinValueMillisecondsSinceEpoch;
                case BsonType.Binary:
                    var binary = value.AsBsonBinaryData;
                    // Only UUID binaries count, and only when every byte is zero; other binary
                    // subtypes are never defaults.
                    return (binary.SubType == BsonBinarySubType.UuidStandard || binary.SubType == BsonBinarySubType.UuidLegacy)
                        && binary.Bytes.All(b => b == 0);
                default: return false;
            }
        }
    }
}
