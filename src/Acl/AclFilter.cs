using System;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;

namespace ObvaRen.Data.Authorization.Acl
{
    /// <summary>
    /// Optional strictness for <see cref="AclFilter"/>. In strict mode, a matched ACL array must
    /// hold only non-blank string entries.
    /// </summary>
    public sealed class AclFilterOptions
    {
        public AclFilterOptions() { }

        /// <param name="strictEntries">
        /// When true, a branch matches only an array that contains one of the values and has no
        /// entry that is a non-string or a blank string. By default, a branch needs only an array
        /// with a string element among the values.
        /// </param>
        public AclFilterOptions(bool strictEntries) => StrictEntries = strictEntries;

        public bool StrictEntries { get; set; }

        /// <summary>
        /// Each access returns a new instance, so changing StrictEntries on one never affects later
        /// callers.
        /// </summary>
        public static AclFilterOptions Default => new AclFilterOptions();
        public static AclFilterOptions Strict => new AclFilterOptions(strictEntries: true);

        internal static bool IsStrict(AclFilterOptions? options) => options != null && options.StrictEntries;
    }

    /// <summary>ACL entries are non-blank strings. A blank entry can never authorize.</summary>
    internal static class AclEntry
    {
        /// <summary>
        /// A regex that matches a string with at least one non-whitespace character.
        /// </summary>
        internal const string NonBlankPattern = @"\S";

        /// <summary>Whether <paramref name="value"/> is null, empty, or made only of ASCII
        /// whitespace.</summary>
        internal static bool IsBlank(string? value)
        {
            if (string.IsNullOrEmpty(value)) return true;
            foreach (char c in value)
            {
                // Only ASCII whitespace counts as blank here. The Build filter uses
                // IsNullOrWhiteSpace, which also treats Unicode spaces as blank.
                if (c != ' ' && c != '\t' && c != '\n' && c != '\v' && c != '\f' && c != '\r') return false;
            }
            return true;
        }

        /// <summary>
        /// True when there is no actor, or when the actor is not authenticated but still carries a
        /// user id. An unauthenticated actor without a user id is judged by its roles.
        /// </summary>
        internal static bool IsMissingActor(ActorContext? actor) =>
            actor == null || (!actor.IsAuthenticated && !string.IsNullOrEmpty(actor.UserId));
    }

    /// <summary>
    /// Builds the ACL query predicate for an action. An actor is granted access when one of its
    /// roles is in the action's role column, or when its user id is in the action's id column.
    /// Blank roles and a blank user id are ignored. An actor with neither gets a predicate that
    /// matches nothing.
    /// </summary>
    public static class AclFilter
    {
        private static readonly BsonRegularExpression NonBlankRegex = new BsonRegularExpression(AclEntry.NonBlankPattern);

        /// <summary>
        /// Uses the default column set: <see cref="AclFields"/> through <see cref="AclFieldMap.Default"/>.
        /// </summary>
        public static BsonDocument Build(ActorContext actor, DataAction action)
        {
            return Build(actor, action, AclFieldMap.Default);
        }

        /// <summary>
        /// Uses the default column set with the given strictness.
        /// </summary>
        public static BsonDocument Build(ActorContext actor, DataAction action, AclFilterOptions? options)
        {
            return Build(actor, action, AclFieldMap.Default, options);
        }

        public static BsonDocument Build(ActorContext actor, DataAction action, AclFieldMap fields)
        {
            return Build(actor, action, fields, null);
        }

        /// <param name="fields">The column set. When null, <see cref="AclFieldMap.Default"/> is used.</param>
        /// <param name="options">Optional strictness (<see cref="AclFilterOptions"/>). When null,
        /// the default behaviour is used.</param>
        public static BsonDocument Build(ActorContext actor, DataAction action, AclFieldMap fields, AclFilterOptions? options)
        {
            fields = fields ?? AclFieldMap.Default;
            bool strict = AclFilterOptions.IsStrict(options);
            // Both columns are resolved before the actor check, so an unsupported action throws
            // even for a missing actor.
            string roleField = fields.RolesField(action);
            string idField = fields.IdsField(action);

            if (AclEntry.IsMissingActor(actor))
                return MatchNothing();

            // Blank roles are ignored.
            string[] roles = (actor.Roles ?? new string[0])
                .Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim())
                .Distinct(StringComparer.Ordinal).OrderBy(r => r, StringComparer.Ordinal).ToArray();
            string userId = string.IsNullOrWhiteSpace(actor.UserId) ? string.Empty : actor.UserId.Trim();

            var branches = new System.Collections.Generic.List<BsonDocument>(2);
            if (roles.Length > 0) branches.Add(Branch(roleField, roles, strict));
            if (userId.Length > 0) branches.Add(Branch(idField, new[] { userId }, strict));

            // With no usable role and no id, the predicate must match nothing. An empty $or or an
            // empty filter would instead fail or match every row.
            switch (branches.Count)
            {
                case 0: return MatchNothing();
                case 1: return branches[0];
                default: return new BsonDocument("$or", new BsonArray(branches));
            }
        }

        public static FilterDefinition<T> BuildFilter<T>(ActorContext actor, DataAction action)
        {
            return ToFilterDefinition<T>(Build(actor, action));
        }

        /// <summary>
        /// Works like <see cref="BuildFilter{T}(ActorContext, DataAction)"/>, with the strictness of
        /// <see cref="AclFilterOptions"/>.
        /// </summary>
        public static FilterDefinition<T> BuildFilter<T>(ActorContext actor, DataAction action, AclFilterOptions? options)
        {
            return ToFilterDefinition<T>(Build(actor, action, options));
        }

        /// <summary>A filter that matches nothing (id $in []).</summary>
        public static BsonDocument MatchNothing()
        {
            // An empty $in can never match, so this is a non-empty filter that always yields zero
            // rows.
            return new BsonDocument("_id", new BsonDocument("$in", new BsonArray()));
        }

        /// <summary>
        /// Whether <paramref name="predicate"/> is the match-nothing predicate.
        /// </summary>
        /// <remarks>The check is structural, not by reference. A rebuilt
        /// <c>{ "_id": { "$in": [] } }</c> filter is recognised too.</remarks>
        public static bool IsMatchNothing(BsonDocument? predicate)
        {
            // The comparison is by value, so it depends on the exact shape built by MatchNothing.
            return predicate != null && predicate.Equals(MatchNothing());
        }

        /// <summary>
        /// Converts a query-document filter into a driver filter definition.
        /// </summary>
        public static FilterDefinition<T> ToFilterDefinition<T>(BsonDocument document)
        {
            if (document == null) throw new System.ArgumentNullException(nameof(document));
            // The document is cloned, so later changes to the caller's document do not change the
            // filter.
            return new BsonDocumentFilterDefinition<T>(
                (BsonDocument)document.DeepClone());
        }

        /// <summary>
        /// Combines a caller filter with the ACL predicate (callerFilter AND aclPredicate).
        /// </summary>
        /// <exception cref="System.ArgumentException">
        /// <paramref name="aclPredicate"/> is null or empty. An empty filter document matches every
        /// document in MongoDB.
        /// </exception>
        public static BsonDocument And(BsonDocument? callerFilter, BsonDocument aclPredicate)
        {
            if (aclPredicate == null || aclPredicate.ElementCount == 0)
                throw new System.ArgumentException(
                    "The ACL predicate must not be null or empty: an empty filter matches every document.",
                    nameof(aclPredicate));
            // An empty caller filter would add nothing, so the ACL predicate is returned alone
            // without an $and.
            if (callerFilter == null || callerFilter.ElementCount == 0) return (BsonDocument)aclPredicate.DeepClone();
            return new BsonDocument("$and", new BsonArray { callerFilter.DeepClone(), aclPredicate.DeepClone() });
        }

        /// <summary>
        /// ANDs any number of filters together.
        /// </summary>
        /// <param name="filters">The filters to AND. Null or empty entries are skipped. A single
        /// remaining filter is returned as a copy, without an <c>$and</c>.</param>
        /// <returns>An empty document when nothing remains, which means "match every document".</returns>
        public static BsonDocument AndAll(System.Collections.Generic.IEnumerable<BsonDocument> filters)
        {
            var kept = (filters ?? System.Linq.Enumerable.Empty<BsonDocument>())
                .Where(f => f != null && f.ElementCount > 0).ToList();
            // Unlike And, this may return an empty document, which matches everything. Callers
            // that need an ACL must not rely on this method to enforce it.
            if (kept.Count == 0) return new BsonDocument();
            if (kept.Count == 1) return (BsonDocument)kept[0].DeepClone();
            return new BsonDocument("$and", new BsonArray(kept.Select(p => (BsonValue)p.DeepClone())));
        }

        /// <summary>
        /// Combines a caller filter with the ACL predicate, for typed-model consumers.
        /// </summary>
        /// <exception cref="System.ArgumentException"><paramref name="aclPredicate"/> is null or
        /// empty (see <see cref="And(MongoDB.Bson.BsonDocument, MongoDB.Bson.BsonDocument)"/>).</exception>
        public static FilterDefinition<T> And<T>(FilterDefinition<T>? callerFilter, BsonDocument aclPredicate)
        {
            if (aclPredicate == null || aclPredicate.ElementCount == 0)
                throw new System.ArgumentException(
                    "The ACL predicate must not be null or empty: an empty filter matches every document.",
                    nameof(aclPredicate));
            FilterDefinition<T> acl = ToFilterDefinition<T>(aclPredicate);
            // A null caller filter yields the ACL filter alone. A non-null caller filter is ANDed
            // with it even when that filter is empty.
            return callerFilter == null ? acl : Builders<T>.Filter.And(callerFilter, acl);
        }

        /// <param name="strictEntries">See <see cref="AclFilterOptions"/>.</param>
        private static BsonDocument Branch(string field, System.Collections.Generic.IEnumerable<string> values, bool strictEntries)
        {
            var quotedValues = new BsonArray(values.Select(v => (BsonValue)new BsonString(v)));
            // The $type "string" test inside $elemMatch makes sure a number or other non-string
            // element can never satisfy the $in.
            if (!strictEntries)
            {
                // $type "array" rejects a non-array column. $elemMatch then needs a string element
                // among the values.
                return new BsonDocument(field, new BsonDocument
                {
                    { "$type", "array" },
                    { "$elemMatch", new BsonDocument { { "$type", "string" }, { "$in", quotedValues } } }
                });
            }

            // Strict: the array must contain one of the values. No entry may be a non-string,
            // and no entry may be a blank string.
            var inSubtree = new BsonDocument
            {
                { "$type", "array" },
                { "$in", (BsonValue)quotedValues }
            };
            // An array that has a non-string entry fails the strict branch through the $nor, even
            // when another entry matches.
            var nonStringEntry = new BsonDocument { { field, new BsonDocument("$elemMatch",
                new BsonDocument("$not", new BsonDocument("$type", "string"))) } };
            // NonBlankRegex is negated, so an entry with no non-whitespace character, such as ""
            // or "  ", disqualifies the row.
            var blankEntry = new BsonDocument { { field, new BsonDocument("$elemMatch",
                new BsonDocument("$not", NonBlankRegex)) } };
            return new BsonDocument
            {
                { field, inSubtree },
                { "$nor", new BsonArray { nonStringEntry, blankEntry } }
            };
        }
    }
}
