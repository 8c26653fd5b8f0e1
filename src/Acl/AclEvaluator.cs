using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace ObvaRen.Data.Authorization.Acl
{
    /// <summary>Local ACL grant evaluator over stored documents.</summary>
    public static class AclEvaluator
    {
        /// <summary>Grant evaluation: the actor is granted when one of its (trimmed, non-blank)
        /// roles is in the action's roles branch or its (trimmed, non-blank) user id is in the
        /// action's ids branch. Stored entries are compared with exact ordinal equality.
        /// A missing actor never gets a grant.
        /// </summary>
        public static bool Grants(BsonDocument document, ActorContext actor, DataAction action)
            => Grants(document, actor, action, AclFieldMap.Default, null);

        /// <summary>Mode-aware grant evaluation per an optional filter options block.
        /// In strict mode a branch holding any malformed entry never grants.</summary>
        public static bool Grants(BsonDocument document, ActorContext actor, DataAction action, AclFilterOptions options)
            => Grants(document, actor, action, AclFieldMap.Default, options);

        public static bool Grants(BsonDocument document, ActorContext actor, DataAction action, AclFieldMap fields)
            => Grants(document, actor, action, fields, null);

        /// <summary>
        /// This is the full overload; the other overloads end here. A null map falls back to the
        /// default, and null options mean lenient mode.
        /// </summary>
        public static bool Grants(BsonDocument document, ActorContext actor, DataAction action, AclFieldMap fields, AclFilterOptions options)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            fields = fields ?? AclFieldMap.Default;
            var strict = AclFilterOptions.IsStrict(options);
            var rolesField = fields.RolesField(action);
            var idsField = fields.IdsField(action);

            // A missing actor is denied before any branch lookup, so a document with a full ACL
            // still grants nothing to an anonymous caller.
            if (AclEntry.IsMissingActor(actor))
                return false;

            // Roles are checked first and short-circuit the check. Actor values are trimmed before
            // matching, but stored entries are not, so a stored " admin" never matches.
            if (BranchContains(document, rolesField, (actor.Roles ?? Array.Empty<string>()).Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim()), strict))
                return true;
            // A blank user id is treated as having no id at all, so it can never match an entry in
            // the ids branch.
            var actorId = string.IsNullOrWhiteSpace(actor.UserId) ? null : actor.UserId.Trim();
            return actorId != null && BranchContains(document, idsField, new[] { actorId }, strict);
        }

        private static bool BranchContains(BsonDocument document, string field, IEnumerable<string> actorValues, bool strict)
        {
            BsonValue value;
            if (!document.TryGetValue(field, out value) || !value.IsBsonArray)
                return false; // Missing / Null / WrongType ⇒ no grant of itself
            var array = value.AsBsonArray;
            if (array.Count == 0)
                return false; // Empty ⇒ no grant of itself
            // In strict mode one bad entry disables the whole branch. In lenient mode the bad
            // entries are simply dropped below.
            if (strict && !array.All(AclValidator.IsValidEntry))
                return false; // Strict: MalformedEntries branch never grants
            var stored = new HashSet<string>(
                array.Where(AclValidator.IsValidEntry).Select(e => e.AsString),
                StringComparer.Ordinal);
            // The Length check guards any caller that passes values which were not trimmed. After
            // Trim, a non-blank value is always non-empty.
            return actorValues.Any(v => v.Length > 0 && stored.Contains(v));
        }
    }
}
