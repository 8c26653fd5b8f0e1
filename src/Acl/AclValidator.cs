using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace ObvaRen.Data.Authorization.Acl
{
    /// <summary>Classification of one stored ACL branch field.</summary>
    public enum AclBranchStatus
    {
        /// <summary>Non-empty array whose entries are all non-blank strings.</summary>
        Valid,

        /// <summary>Field absent.</summary>
        Missing,

        /// <summary>Explicitly null ⇒ empty grant ⇒ deny.</summary>
        Null,

        /// <summary>Empty array ⇒ empty grant ⇒ deny.</summary>
        Empty,

        /// <summary>Not an array.</summary>
        WrongType,

        /// <summary>Array containing null/non-string/blank entries.</summary>
        MalformedEntries
    }

    /// <summary>
    /// Result of classifying one branch field. The counts are meaningful only for Valid and
    /// MalformedEntries; every other status carries 0 and 0.
    /// </summary>
    public sealed class AclBranchResult
    {
        public AclBranchResult(string fieldName, AclBranchStatus status, int entryCount, int invalidEntryCount)
        {
            FieldName = fieldName;
            Status = status;
            EntryCount = entryCount;
            InvalidEntryCount = invalidEntryCount;
        }

        public string FieldName { get; }
        public AclBranchStatus Status { get; }

        /// <summary>Total stored array length (0 for non-array statuses).</summary>
        public int EntryCount { get; }

        /// <summary>Stored array entries that are null/non-string/blank.</summary>
        public int InvalidEntryCount { get; }

        /// <summary>Stored array entries that would contribute a grant by themselves
        /// (string, non-blank). An array can have grant-contributing entries yet still be
        /// reported as <see cref="AclBranchStatus.MalformedEntries"/> if ≥1 is invalid.</summary>
        public int ValidEntryCount => EntryCount - InvalidEntryCount;

        /// <summary>True if this branch holds at least one grant-contributing entry; a
        /// <see cref="AclBranchStatus.MalformedEntries"/> branch counts its valid entries.
        /// Use <see cref="CanGrantStrict"/> (or Mode=Strict) for deny-unclassifiable enforcement.</summary>
        public bool CanGrant => this.ValidEntryCount > 0;

        /// <summary>True only for the normal <see cref="AclBranchStatus.Valid"/> branch with at least
        /// one grant-contributing entry.</summary>
        public bool CanGrantStrict => this.Status == AclBranchStatus.Valid;

        /// <summary>Mode-aware capability per an optional filter options block.</summary>
        public bool CanGrantUnder(AclFilterOptions options)
            => !AclFilterOptions.IsStrict(options) ? this.CanGrant : this.CanGrantStrict;
    }

    /// <summary>
    /// Both branch results for one action. Access is granted if either branch grants, so one good
    /// branch is enough even when the other is absent.
    /// </summary>
    public sealed class AclDocumentClassification
    {
        public AclDocumentClassification(DataAction action, AclBranchResult roles, AclBranchResult ids)
        {
            Action = action;
            Roles = roles;
            Ids = ids;
        }

        public DataAction Action { get; }
        public AclBranchResult Roles { get; }
        public AclBranchResult Ids { get; }

        /// <summary>True if either branch would contribute a grant for this action.</summary>
        public bool CanGrantAnyone => Roles.CanGrant || Ids.CanGrant;

        /// <summary>True only if either branch is <see cref="AclBranchStatus.Valid"/> with ≥1 grant.</summary>
        public bool CanGrantAnyoneStrict => Roles.CanGrantStrict || Ids.CanGrantStrict;

        /// <summary>Mode-aware capability per an optional filter options block.</summary>
        public bool CanGrantAnyoneUnder(AclFilterOptions options)
            => !AclFilterOptions.IsStrict(options) ? this.CanGrantAnyone : this.CanGrantAnyoneStrict;

        /// <summary>
        /// True when either branch holds a bad entry. Strict mode denies that branch, while lenient
        /// mode still counts its valid entries.
        /// </summary>
        public bool HasMalformedEntries
            => Roles.Status == AclBranchStatus.MalformedEntries || Ids.Status == AclBranchStatus.MalformedEntries;

        /// <summary>Overall status: MalformedEntries if either branch has it, else Valid if either
        /// branch is Valid, else the more severe of the two (WrongType &gt; Null &gt; Missing &gt; Empty).</summary>
        public AclBranchStatus Overall => AclValidator.Summarize(Roles.Status, Ids.Status);
    }

    /// <summary>
    /// Pure classification of the ACL branch fields of a stored document.
    /// </summary>
    public static class AclValidator
    {
        /// <summary>Overall status (roll-up of the roles/ids branches) for one action.</summary>
        public static AclBranchStatus Classify(BsonDocument document, DataAction action)
            => ClassifyDocument(document, action).Overall;

        /// <summary>Full classification (both branches) for one action with the default fields.</summary>
        public static AclDocumentClassification ClassifyDocument(BsonDocument document, DataAction action)
            => ClassifyDocument(document, action, AclFieldMap.Default);

        /// <summary>
        /// Field names come from the map for the action. A null map falls back to the default so
        /// that callers can pass null freely.
        /// </summary>
        public static AclDocumentClassification ClassifyDocument(BsonDocument document, DataAction action, AclFieldMap fields)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            fields = fields ?? AclFieldMap.Default;
            var rolesField = fields.RolesField(action);
            var idsField = fields.IdsField(action);
            // The roles branch and the ids branch are classified on their own. Their statuses are
            // combined only through Overall.
            return new AclDocumentClassification(
                action,
                ClassifyBranch(document, rolesField),
                ClassifyBranch(document, idsField));
        }

        /// <summary>Classification for the actions Read/Update/Delete/Restore.</summary>
        public static IReadOnlyDictionary<DataAction, AclDocumentClassification> ClassifyAllActions(
            BsonDocument document,
            AclFieldMap fields = null)
        {
            // Create is left out on purpose because it has no stored branch to classify.
            // ClassifyDocument is run once per listed action.
            return new[] { DataAction.Read, DataAction.Update, DataAction.Delete, DataAction.Restore }
                .ToDictionary(a => a, a => ClassifyDocument(document, a, fields));
        }

        /// <summary>
        /// Classification of one branch field. Requesting a discarded field
        /// (RolesAllowedToWrite or IdsAllowedToWrite) throws <see cref="ArgumentException"/>.
        /// Arrays: zero entries → Empty; otherwise any null/non-string/blank entry →
        /// MalformedEntries; else Valid.
        /// </summary>
        public static AclBranchResult ClassifyBranch(BsonDocument document, string fieldName)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (string.IsNullOrEmpty(fieldName)) throw new ArgumentException("Field name required.", nameof(fieldName));
            // A discarded field is refused before any lookup, so it can never be reported as a
            // grant-bearing branch.
            if (AclFields.IsDiscardedField(fieldName))
                throw new ArgumentException(
                    "RolesAllowedToWrite/IdsAllowedToWrite are discarded and are never classified as ACL branches.",
                    nameof(fieldName));

            BsonValue value;
            // An absent field is passed on as a C# null, which is how ClassifyValue tells Missing
            // apart from an explicit BSON null.
            return ClassifyValue(fieldName, document.TryGetValue(fieldName, out value) ? value : null);
        }

        /// <summary>Classify a stored value (null when the field is absent) for a branch field name.</summary>
        public static AclBranchResult ClassifyValue(string fieldName, BsonValue value)
        {
            // The checks run in this order: C# null (absent), then BSON null, then non-array, then
            // empty array. Reordering them would blur Missing and Null.
            if (value == null)
                return new AclBranchResult(fieldName, AclBranchStatus.Missing, 0, 0);
            if (value.IsBsonNull)
                return new AclBranchResult(fieldName, AclBranchStatus.Null, 0, 0);
            if (!value.IsBsonArray)
                return new AclBranchResult(fieldName, AclBranchStatus.WrongType, 0, 0);

            var array = value.AsBsonArray;
            if (array.Count == 0)
                return new AclBranchResult(fieldName, AclBranchStatus.Empty, 0, 0);

            // Any single bad entry marks the whole branch as MalformedEntries. For example, ["a",
            // "", 5] gives EntryCount 3 and InvalidEntryCount 2, which leaves ValidEntryCount 1.
            var invalid = array.Count(e => !IsValidEntry(e));
            var status = invalid == 0 ? AclBranchStatus.Valid : AclBranchStatus.MalformedEntries;
            return new AclBranchResult(fieldName, status, array.Count, invalid);
        }

        /// <summary>A valid grant entry: a BSON string that is not blank
        /// (per <c>AclEntry.IsBlank</c>).</summary>
        public static bool IsValidEntry(BsonValue entry)
            => entry != null && entry.BsonType == BsonType.String && !AclEntry.IsBlank(entry.AsString);

        /// <summary>Roll-up of two branch statuses: MalformedEntries wins, then Valid; otherwise the
        /// more severe status (WrongType &gt; Null &gt; Missing &gt; Empty).</summary>
        internal static AclBranchStatus Summarize(AclBranchStatus a, AclBranchStatus b)
        {
            // A malformed branch outranks a valid sibling. This keeps bad data visible in the
            // roll-up even when access would still be granted.
            if (a == AclBranchStatus.MalformedEntries || b == AclBranchStatus.MalformedEntries)
                return AclBranchStatus.MalformedEntries;
            if (a == AclBranchStatus.Valid || b == AclBranchStatus.Valid)
                return AclBranchStatus.Valid;
            // On equal severity the first argument wins. Because both statuses are then equal, the
            // result is the same either way.
            return Severity(a) >= Severity(b) ? a : b;
        }

        /// <summary>
        /// The scale runs from Valid at 0 up to MalformedEntries at 5. Only the relative order is
        /// used, through the comparison in Summarize.
        /// </summary>
        private static int Severity(AclBranchStatus s) => s switch
        {
            AclBranchStatus.MalformedEntries => 5,
            AclBranchStatus.WrongType => 4,
            AclBranchStatus.Null => 3,
            AclBranchStatus.Missing => 2,
            AclBranchStatus.Empty => 1,
            _ => 0 // Valid
        };
    }
}
