using System;
using System.Collections.Generic;
using System.Linq;

namespace ObvaRen.Data.Authorization;

/// <summary>
/// A stored rule plus accounting-integrity info (04 §4.4). <see cref="StoredContentHash"/> is what
/// the document says; <see cref="ComputedContentHash"/> is recomputed from the normalized content;
/// they must agree, else the rule is reported as corrupt.
/// </summary>
public sealed class StoredPolicyRule
{
    public StoredPolicyRule(
        PolicyRule rule,
        string uniqueKey,
        string storedContentHash,
        string computedContentHash)
    {
        Rule = rule;
        UniqueKey = uniqueKey;
        StoredContentHash = storedContentHash;
        ComputedContentHash = computedContentHash;
    }

    public PolicyRule Rule { get; }
    public string UniqueKey { get; }
    public string StoredContentHash { get; }
    public string ComputedContentHash { get; }
    /// <summary>
    /// Compares with ordinal equality, so hashes that differ only in letter case count as a
    /// mismatch and the rule is reported as corrupt.
    /// </summary>
    public bool IsIntegral => string.Equals(StoredContentHash, ComputedContentHash, StringComparison.Ordinal);
}

/// <summary>
/// The active pointer: which policy version a scope reads, and a monotonic revision (04 §7.1-8).
/// The <see cref="Revision"/> increments on EVERY activate / deactivate / rollback (clarification #7) —
/// that's what makes epoch changes observable even when the active version is unchanged.
/// </summary>
public sealed class PolicyPointer
{
    public PolicyPointer(bool hasActiveVersion, int activeVersion, long revision)
        : this(hasActiveVersion, activeVersion, revision, null)
    {
    }

    public PolicyPointer(bool hasActiveVersion, int activeVersion, long revision, string? contentFingerprint)
    {
        HasActiveVersion = hasActiveVersion;
        // Forces ActiveVersion to 0 when there is no active version, so Token and equality never
        // depend on a stale version number.
        ActiveVersion = hasActiveVersion ? activeVersion : 0;
        Revision = revision;
        ContentFingerprint = contentFingerprint;
    }

    public bool HasActiveVersion { get; }
    public int ActiveVersion { get; }
    public long Revision { get; }
    public string? ContentFingerprint { get; }

    /// <summary>
    /// A stable token for the pointer's current state. Used as the cheap cross-node freshness
    /// fingerprint (§12) — it changes on EVERY activate / deactivate / rollback because the revision
    /// increments, so a switch that keeps the same version is still observable. A content fingerprint,
    /// when present, is appended.
    /// </summary>
    public string Token => (HasActiveVersion ? "v" + ActiveVersion : "none") + ":r" + Revision
        + (string.IsNullOrEmpty(ContentFingerprint) ? string.Empty : ":" + ContentFingerprint);

    /// <summary>No active version; revision 0.</summary>
    public static PolicyPointer None { get; } = new(false, 0, 0L);
}

/// <summary>The loaded, activated policy: the pointer state plus the rules and field classes of the active version.</summary>
public sealed class LoadedPolicy
{
    public LoadedPolicy(PolicyPointer pointer, IReadOnlyList<PolicyRule> rules)
        : this(pointer, rules, null)
    {
    }

    public LoadedPolicy(PolicyPointer pointer, IReadOnlyList<PolicyRule> rules, IReadOnlyList<PolicyFieldClass>? fieldClasses)
    {
        Pointer = pointer;
        // Null rule and field-class lists become empty arrays, so consumers can iterate them
        // without null checks.
        Rules = rules ?? Array.Empty<PolicyRule>();
        FieldClasses = fieldClasses ?? Array.Empty<PolicyFieldClass>();
    }

    public IReadOnlyList<PolicyFieldClass> FieldClasses { get; }
    public PolicyPointer Pointer { get; }
    public IReadOnlyList<PolicyRule> Rules { get; }
}

/// <summary>Thrown when a store operation cannot reliably complete (timeout, I/O).</summary>
public sealed class PolicyStoreException : Exception
{
    public PolicyStoreException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}

/// <summary>Thrown when a pointer compare-and-swap loses (the expected <c>ActiveVersion</c>/<c>Revision</c> no longer match).</summary>
public sealed class PolicyActivationException : InvalidOperationException
{
    public PolicyActivationException(string message) : base(message)
    {
    }
}

/// <summary>Summary of an active-version pointer, for the admin "which version is live" view.</summary>
public sealed class PolicyPointerInfo
{
    public PolicyPointerInfo(string policyScope, int? activeVersion, long revision, DateTime? updatedAtUtc, string? updatedBy)
    {
        PolicyScope = policyScope;
        ActiveVersion = activeVersion;
        Revision = revision;
        UpdatedAtUtc = updatedAtUtc;
        UpdatedBy = updatedBy;
    }

    public string PolicyScope { get; }
    public int? ActiveVersion { get; }
    public long Revision { get; }
    public DateTime? UpdatedAtUtc { get; }
    public string? UpdatedBy { get; }
}

/// <summary>A conditional single-rule update (02 §2.6): guarded by the target unique key + content hash.</summary>
public sealed class ConditionalRuleUpdate
{
    public ConditionalRuleUpdate(string uniqueKey, string expectedContentHash, PolicyRule replacement)
    {
        UniqueKey = uniqueKey;
        ExpectedContentHash = expectedContentHash;
        Replacement = replacement;
    }

    public string UniqueKey { get; }
    public string ExpectedContentHash { get; }
    public PolicyRule Replacement { get; }
}

/// <summary>
/// One append-only change-log entry (04 §4.11; clarification #5). Written on every rule mutation — an
/// inline edit, import, publish, delete, or revert — and read back by the per-row change-log popover
/// for an entity and by the global log.
/// </summary>
public sealed class PolicyChangeLogEntry
{
    /// <summary>
    /// The action recorded for a free-form note. It never affects access — only the diff actions
    /// (<c>update</c> / <c>add</c> / <c>delete</c>) and the batch actions are authorization-relevant.
    /// </summary>
    public const string NoteAction = "Note";

    /// <summary>
    /// These non-nullable strings have no initializer, so a freshly constructed entry holds null in
    /// them until it is populated.
    /// </summary>
    public string Id { get; set; }
    public string TenantId { get; set; }
    public string? PolicyScope { get; set; }
    public int PolicyVersion { get; set; }
    public string EntityKey { get; set; }
    public string RoleKey { get; set; }
    public string FieldPath { get; set; }
    public string Action { get; set; }
    /// <summary>
    /// From and To carry the allow/deny change. FromText and ToText carry the CanDelete/CanRestore
    /// choice changes that do not fit a boolean.
    /// </summary>
    public bool? From { get; set; }
    public bool? To { get; set; }
    /// <summary>
    /// For an Entity choice-metadata change: the choice before / after (<c>CanDelete</c> /
    /// <c>CanRestore</c>, whose values are neither plain allow/deny booleans). Null on an ordinary row.
    /// </summary>
    public string? FromText { get; set; }
    public string? ToText { get; set; }
    public string ChangedBy { get; set; }
    /// <summary>Display NAME for the caller, resolved server-side. The canonical <see cref="ChangedBy"/> is never replaced.</summary>
    public string? ChangedByName { get; set; }
    public DateTime ChangedAtUtc { get; set; }
    public string Reason { get; set; }
    public string? BatchId { get; set; }
}

/// <summary>
/// A free-form, non-authorization note attached to an entity field (04 §4.11a) — a developer's memo
/// that says "ignore this field because we remove it from the UI", kept apart from the generated
/// description. Append-only: an edit adds a new row with a higher <see cref="Revision"/>, a delete adds
/// the cleared row. The newest row per <c>(EntityKey, FieldPath)</c> is the note.
/// </summary>
public sealed class PolicyFieldNote
{
    public string TenantId { get; set; }
    public string EntityKey { get; set; }
    public string FieldPath { get; set; }
    /// <summary>Empty / whitespace means the note was cleared — the newest row decides, so clearing is a real write.</summary>
    public string Note { get; set; }
    /// <summary>
    /// Newer note rows must carry a higher Revision than older ones, because the newest row per
    /// entity and field path is taken as the note.
    /// </summary>
    public long Revision { get; set; }
    public string ChangedBy { get; set; }
    public string? ChangedByName { get; set; }
    public DateTime ChangedAtUtc { get; set; }
}

/// <summary>Filters for the change-log view (04 §4.11): by entity, by role, and a free-text search.</summary>
public sealed class PolicyChangeLogQuery
{
    public string TenantId { get; set; }
    public string? EntityKey { get; set; }
    public string? RoleKey { get; set; }
    /// <summary>Case-insensitive match over the changed-by / reason / field-path fields.</summary>
    public string? Search { get; set; }
    /// <summary>
    /// Skip and Limit are not range-checked here, so negative or zero values reach whoever runs the
    /// query.
    /// </summary>
    public int Skip { get; set; }
    public int Limit { get; set; } = 50;
}

/// <summary>A page of change-log entries together with the total matching count, for paging.</summary>
public sealed class PolicyChangeLogPage
{
    public PolicyChangeLogPage(IReadOnlyList<PolicyChangeLogEntry> items, long totalCount)
    {
        // TotalCount counts all matching entries, not just Items, so a page can hold fewer items
        // than TotalCount.
        Items = items ?? Array.Empty<PolicyChangeLogEntry>();
        TotalCount = totalCount;
    }

    public IReadOnlyList<PolicyChangeLogEntry> Items { get; }
    public long TotalCount { get; }
}

/// <summary>
/// The registry of policy-control and metadata field names that must never be removed or broadened
/// by policy, e.g. <c>TenantId</c>, <c>_id</c>, <c>PolicyScope</c>, <c>PolicyVersion</c> (01 §2.5,
/// clarification #6). The policy editor works against this list.
/// </summary>
public sealed class ProtectedMetadataRegistry
{
    /// <summary>The default names, covering the whole common model.</summary>
    public static readonly IReadOnlyList<string> DefaultNames = new[]
    {
        // ACL and app-level id-list control
        "RolesAllowedToRead", "RolesAllowedToUpdate", "RolesAllowedToDelete", "RolesAllowedToWrite",
        "IdsAllowedToRead", "IdsAllowedToUpdate", "IdsAllowedToDelete", "IdsAllowedToWrite",
        // system ids
        "ItemId", "_id",
        // audit
        "CreatedBy", "CreateDate", "LastUpdatedBy", "LastUpdateDate",
        // i18n and tenant isolation
        "Language", "TenantId",
        // soft delete
        "IsMarkedToDelete", "DeletedBy", "DeletedDate",
        // discriminator
        "_t",
        // policy document stamps
        "PolicyScope", "PolicyVersion", "ActiveVersion", "ContentHash", "UniqueKey",
    };

    private readonly HashSet<string> _names;

    public ProtectedMetadataRegistry(IEnumerable<string> names)
    {
        if (names is null)
        {
            throw new ArgumentNullException(nameof(names));
        }
        // Names are canonicalized through FieldPath.Parse and compared ordinally, so lookups must
        // use canonical values. Blank names are dropped, while a malformed name throws from Parse.
        _names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                _names.Add(FieldPath.Parse(name).Value);
            }
        }
    }

    /// <summary>All configured protected names.</summary>
    public IReadOnlyCollection<string> Names => _names;

    /// <summary>A new registry consisting of this one's names plus <paramref name="additionalNames"/>.</summary>
    public ProtectedMetadataRegistry With(params string[] additionalNames)
        => new(_names.Concat(additionalNames ?? Array.Empty<string>()));

    /// <summary>A new registry consisting of this one's names minus <paramref name="names"/>.</summary>
    public ProtectedMetadataRegistry Without(params string[] names)
    {
        // Removal names are canonicalized the same way as stored names, so they compare against
        // the same form.
        var remove = new HashSet<string>(
            (names ?? Array.Empty<string>())
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => FieldPath.Parse(n).Value),
            StringComparer.Ordinal);
        return new(_names.Where(n => !remove.Contains(n)));
    }

    /// <summary>True when <paramref name="path"/> is one of the protected names, or is nested under one.</summary>
    public bool IsProtected(FieldPath path)
    {
        // The root is never protected, even though every field sits under it.
        if (path.IsRoot)
        {
            return false;
        }
        // Checking ancestors makes a child of a protected name protected too. For example,
        // "TenantId.x" is protected because "TenantId" is.
        foreach (var candidate in path.SelfAndAncestors())
        {
            if (_names.Contains(candidate.Value))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>True when <paramref name="path"/> does not parse, or <see cref="IsProtected(FieldPath)"/>.</summary>
    public bool IsProtected(string path)
        => !FieldPath.TryParse(path, out var parsed) || IsProtected(parsed);

    /// <summary>The platform's own policy collections — never a tenant data model.</summary>
    public static readonly IReadOnlyList<string> PolicyCollectionNames = new[]
    {
        "DataAccessPolicyRules",
        "DataAccessPolicyVersions",
        "DataAccessPolicyChangeLogs",
        "DataAccessPolicyFieldNotes",
    };

    /// <summary>The one decision about whether an (already-resolved) collection name is the policy store's.</summary>
    public static bool IsPolicyCollection(string? collectionName)
        => collectionName is not null && PolicyCollectionNames.Contains(collectionName, StringComparer.Ordinal);

    /// <summary>A registry over <see cref="DefaultNames"/>.</summary>
    public static ProtectedMetadataRegistry Default { get; } = new(DefaultNames);
}
