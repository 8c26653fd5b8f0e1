/*
 * Parses dotted BSON field paths into a normalized form that drops array positions and rejects
 * empty segments and other dollar-prefixed segments. It then compares paths by ordinal string
 * value and by dotted prefix. Parse does all the validation, and TryParse wraps it. The ancestry
 * helpers work only on the normalized value. A null Value, as in default(FieldPath), is treated as
 * the root by equality, hashing, ordering and ToString.
 */
using System.Text.RegularExpressions;

namespace ObvaRen.Data.Authorization;

/// <summary>
/// A normalized dotted BSON field path with numeric positional segments removed.
/// Empty value denotes the document root. Operator-like segments ('$'-prefixed other than the
/// positional operators 0/$/$[..]) never appear in normalized paths.
/// </summary>
public readonly struct FieldPath : IEquatable<FieldPath>, IComparable<FieldPath>
{
    /// <summary>
    /// Matches a whole segment that is all digits, a lone '$', or '$[' followed by letters, digits
    /// or underscores and then ']', such as 0, $ and $[elem].
    /// </summary>
    private static readonly Regex PositionalSegment =
        new(@"^(\d+|\$|\$\[[A-Za-z0-9_]*\])$", RegexOptions.Compiled);

    private FieldPath(string value) => Value = value;

    /// <summary>Normalized dotted path; empty string means document root.</summary>
    public string Value { get; }
    public static FieldPath Root => new(string.Empty);
    public bool IsRoot => string.IsNullOrEmpty(Value);
    public string[] Segments => IsRoot ? Array.Empty<string>() : Value.Split('.');

    public static FieldPath Parse(string raw)
    {
        // Null, empty or blank input yields the root instead of throwing.
        if (string.IsNullOrWhiteSpace(raw)) return Root;
        var segs = new List<string>();
        foreach (var s in raw.Trim().Split('.'))
        {
            if (s.Length == 0)
                throw new ArgumentException($"Invalid field path '{raw}': empty segment.", nameof(raw));
            if (PositionalSegment.IsMatch(s)) continue; // 0 / $ / $[i] removed during normalization
            // This check runs after the positional test, so only other dollar-prefixed segments,
            // such as "$set", throw.
            if (s[0] == '$') throw new ArgumentException($"Invalid field path '{raw}': operator-like segment '{s}'.", nameof(raw));
            segs.Add(s);
        }
        // "items.0.$" normalizes to "items", but "0.$" has nothing left and throws rather than
        // becoming the root.
        if (segs.Count == 0)
            throw new ArgumentException($"Invalid field path '{raw}': only positional segments.", nameof(raw));
        return new FieldPath(string.Join(".", segs));
    }

    public static bool TryParse(string raw, out FieldPath path)
    {
        // On failure the out value is the root, which is also a valid result for blank input, so
        // the return value must be checked.
        try { path = Parse(raw); return true; }
        catch (ArgumentException) { path = Root; return false; }
    }

    /// <summary>
    /// The appended dot keeps "metadata.reviewStatusX" from counting as a descendant of
    /// "metadata.reviewStatus"; the root counts as an ancestor of every path, including itself.
    /// </summary>
    public bool IsSameOrDescendantOf(FieldPath ancestor) =>
        ancestor.IsRoot
        || Value == ancestor.Value
        || (Value != null && Value.StartsWith(ancestor.Value + ".", StringComparison.Ordinal));

    /// <summary>
    /// This is strict: a path is never its own ancestor, while the root is an ancestor of every
    /// non-root path.
    /// </summary>
    public bool IsAncestorOf(FieldPath other) => !Equals(other) && other.IsSameOrDescendantOf(this);

    /// <summary>All prefixes: "metadata.reviewStatus" → [metadata.reviewStatus, metadata].</summary>
    public IEnumerable<FieldPath> SelfAndAncestors()
    {
        var segs = Segments;
        // Counts down from the full path and stops at one segment, so the root is never yielded
        // and a root path yields nothing.
        for (var i = segs.Length; i >= 1; i--)
            yield return new FieldPath(string.Join(".", segs.Take(i)));
    }

    public bool Equals(FieldPath other) => string.Equals(Value ?? string.Empty, other.Value ?? string.Empty, StringComparison.Ordinal);
    public override bool Equals(object? obj) => obj is FieldPath fp && Equals(fp);
    public override int GetHashCode() => (Value ?? string.Empty).GetHashCode();
    public int CompareTo(FieldPath other) => string.CompareOrdinal(Value ?? string.Empty, other.Value ?? string.Empty);

    public override string ToString() => Value ?? string.Empty;
}
