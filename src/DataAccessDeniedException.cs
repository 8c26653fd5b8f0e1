namespace ObvaRen.Data.Authorization;

/// <summary>
/// Thrown on any data access denial. The safe message never leaks schema or policy detail.
/// </summary>
public class DataAccessDeniedException : Exception
{
    public DataAccessDeniedException(DenyCode code, string detail, string? resource = null,
        IEnumerable<string>? fields = null) : base(detail)
    {
        Code = code;
        Resource = resource;
        // Fields is copied to an array, so later changes to the caller's sequence do not show; a
        // null sequence yields an empty list.
        Fields = (fields ?? Enumerable.Empty<string>()).ToArray();
    }

    public DenyCode Code { get; }
    public string? Resource { get; }
    public IReadOnlyList<string> Fields { get; }

    /// <summary>Client-safe message; never exposes collection names or schema shapes.</summary>
    public string SafeMessage => "Access denied.";
}
