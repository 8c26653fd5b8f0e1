namespace ObvaRen.Data.Authorization;

/// <summary>Outcome of a field-level access check: allowed paths and denied paths with reasons.</summary>
public sealed class FieldDecisions
{
    public FieldDecisions(IReadOnlyCollection<FieldPath> allowed, IReadOnlyDictionary<FieldPath, DenyCode> denied)
    {
        Allowed = allowed;
        Denied = denied;
    }

    public IReadOnlyCollection<FieldPath> Allowed { get; }
    public IReadOnlyDictionary<FieldPath, DenyCode> Denied { get; }
    /// <summary>
    /// True only when nothing is denied; the Allowed set plays no part, so an empty decision counts
    /// as all-allowed.
    /// </summary>
    public bool AllAllowed => Denied.Count == 0;
}
