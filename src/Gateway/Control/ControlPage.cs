namespace ObvaRen.Data.Authorization.Gateway.Control;

/// <summary>
/// One read window of the control plane: the rows of the requested page plus the number of rows
/// matching the caller's filter.
/// </summary>
public sealed class ControlPage<T>
{
    /// <summary>
    /// A null row list becomes empty; Total is taken as given and is not checked against Rows.
    /// </summary>
    public ControlPage(IReadOnlyList<T> rows, long total)
    {
        Rows = rows ?? Array.Empty<T>();
        Total = total;
    }

    /// <summary>Documents of the window.</summary>
    public IReadOnlyList<T> Rows { get; }

    /// <summary>The filter's match count.</summary>
    public long Total { get; }
}
