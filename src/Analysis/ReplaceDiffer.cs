using System;
using System.Collections.Generic;
using MongoDB.Bson;
using ObvaRen.Data.Authorization.Caching;

namespace ObvaRen.Data.Authorization.Analysis
{
    public sealed class ReplaceDiffOptions
    {
        public string VersionField { get; set; }
        public Func<BsonValue, bool> IsDefaultValue { get; set; }
    }

    public sealed class ReplaceChange
    {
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
        public ReplacePreserved(string rawPath, FieldPath path, string reason)
        {
            RawPath = rawPath; Path = path; Reason = reason;
        }
        public string RawPath { get; }
        public FieldPath Path { get; }
        public string Reason { get; }
    }

    /// <summary>
    /// Outcome of comparing a replacement with the stored document: the update to apply, preserved
    /// fields, and a guard filter on the expected prior state.
    /// </summary>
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
        public bool IsNoOp { get { return Update == null; } }
        public IReadOnlyList<ReplaceChange> Changes { get; }
        public IReadOnlyList<ReplacePreserved> Preserved { get; }
        public BsonDocument ExpectedStateFilter { get; }
        public FieldTouchSet Touches { get; }

        /// <summary>
        /// Combines the id, the row's ACL predicate and, when present, the expected-state guard into one filter.
        /// </summary>
        public BsonDocument BuildFilter(BsonDocument aclUpdatePredicate)
        {
            // An empty predicate would drop the row-level access check from the filter entirely,
            // so it is refused.
            if (aclUpdatePredicate == null || aclUpdatePredicate.ElementCount == 0)
                throw new ArgumentException("A row ACL predicate is required.", nameof(aclUpdatePredicate));

            // The predicate and guard are cloned so the returned filter shares no mutable state
            // with the plan or the caller.
            var clauses = new BsonArray { new BsonDocument("_id", Id), aclUpdatePredicate.DeepClone() };
            if (ExpectedStateFilter != null && ExpectedStateFilter.ElementCount > 0) clauses.Add(ExpectedStateFilter.DeepClone());
            return new BsonDocument("$and", clauses);
        }
    }
}
