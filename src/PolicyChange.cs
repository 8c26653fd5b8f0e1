/*
 * Defines the value types exchanged with a policy store. These are attribution stamped onto
 * persisted rows, the conflict records and the kind names the store reports, and the results of
 * bulk inserts. The rest covers deletes that name a unique key together with an expected content
 * hash.
 */
namespace ObvaRen.Data.Authorization;

/// <summary>Attribution metadata stamped onto every policy row that persists.</summary>
public sealed class ChangeAttribution
{
    public ChangeAttribution(string changedBy, string reason, DateTime changedAtUtc)
    {
        ChangedBy = changedBy;
        Reason = reason;
        ChangedAtUtc = changedAtUtc;
    }

    public string ChangedBy { get; }
    public string Reason { get; }
    public DateTime ChangedAtUtc { get; }
}

/// <summary>The <see cref="RuleConflict.Kind"/> values the store reports.</summary>
public static class RuleConflictKinds
{
    /// <summary>
    /// Identical is the only kind that InsertRulesResult does not count as blocking.
    /// </summary>
    public const string Identical = "Identical";
    public const string ContentChanged = "ContentChanged";
    public const string ContentConflict = "ContentConflict";
    public const string DuplicateInInput = "DuplicateInInput";
}

/// <summary>A row that already exists under the same unique key.</summary>
public sealed class RuleConflict
{
    /// <summary>
    /// The existing hash may be null while the incoming one may not. Kind is a plain string,
    /// compared elsewhere against the RuleConflictKinds values.
    /// </summary>
    public RuleConflict(string uniqueKey, string? existingContentHash, string incomingContentHash, string kind)
    {
        UniqueKey = uniqueKey;
        ExistingContentHash = existingContentHash;
        IncomingContentHash = incomingContentHash;
        Kind = kind;
    }

    public string UniqueKey { get; }
    public string? ExistingContentHash { get; }
    public string IncomingContentHash { get; }
    public string Kind { get; }
}

public sealed class InsertRulesResult
{
    public InsertRulesResult(IReadOnlyList<string> inserted, IReadOnlyList<RuleConflict> conflicts)
    {
        InsertedUniqueKeys = inserted;
        Conflicts = conflicts;
    }

    public IReadOnlyList<string> InsertedUniqueKeys { get; }
    public IReadOnlyList<RuleConflict> Conflicts { get; }
    /// <summary>
    /// Compares against the literal "Identical" rather than the constant. Any other kind, including
    /// an unrecognized string, makes the result blocking, and an empty conflict list gives false.
    /// </summary>
    public bool HasBlockingConflicts => Conflicts.Any(c => c.Kind != "Identical");
}

public sealed class ExactDeleteRequest
{
    /// <summary>
    /// Pairs a row's unique key with the content hash the caller expects that row to currently
    /// have.
    /// </summary>
    public ExactDeleteRequest(string uniqueKey, string expectedContentHash)
    {
        UniqueKey = uniqueKey;
        ExpectedContentHash = expectedContentHash;
    }

    public string UniqueKey { get; }
    public string ExpectedContentHash { get; }
}

/// <summary>
/// Sorts delete outcomes into deleted keys, keys already absent, and conflicts reported for rows
/// whose content differed from the expected hash.
/// </summary>
public sealed class ExactDeleteResult
{
    public ExactDeleteResult(
        IReadOnlyList<string> deleted,
        IReadOnlyList<string> alreadyAbsent,
        IReadOnlyList<RuleConflict> changedConflicts)
    {
        Deleted = deleted;
        AlreadyAbsent = alreadyAbsent;
        ChangedConflicts = changedConflicts;
    }

    public IReadOnlyList<string> Deleted { get; }
    public IReadOnlyList<string> AlreadyAbsent { get; }
    public IReadOnlyList<RuleConflict> ChangedConflicts { get; }
}
