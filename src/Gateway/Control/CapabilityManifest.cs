using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
namespace ObvaRen.Data.Authorization.Gateway.Control;
/// <summary>One problem found while validating a capability manifest — a stable code, where it is (a dotted path), and a sentence.</summary>
public sealed class CapabilityIssue
{
    /// <summary>
    /// Null arguments become empty strings, so ToString and Has never meet null.
    /// </summary>
    public CapabilityIssue(string code, string path, string message) { Code = code ?? string.Empty; Path = path ?? string.Empty; Message = message ?? string.Empty; }
    public string Code { get; }
    public string Path { get; }
    public string Message { get; }
    public override string ToString() => $@"{Code} @ {Path}: {Message}";
}

/// <summary>
/// Thrown when a manifest is structurally invalid.
/// Carries the full list of issues; the message shows up to the first 20.
/// </summary>
public sealed class CapabilityManifestException : Exception
{
    public CapabilityManifestException(IReadOnlyList<CapabilityIssue> issues, string? source = null)
        : base($"{(source is null ? string.Empty : $@"{source}: ")}rejected - {string.Join("; ", (issues ?? Array.Empty<CapabilityIssue>()).Take(20).Select(i => i.ToString()))}")
    {
        Issues = issues ?? Array.Empty<CapabilityIssue>();
    }

    /// <summary>Every problem found — stable codes; messages are human and may change.</summary>
    public IReadOnlyList<CapabilityIssue> Issues { get; }

    /// <summary>True when an issue with this code is present.</summary>
    public bool Has(string code) => Issues.Any(i => i.Code == code);
}

/// <summary>Shared text rules for manifest names, purposes and identity segments.</summary>
internal static class GrantText
{
    public const int MaxPurposeLength = 500;

    /// <summary>Accepted name shape: starts with a letter or digit; then letters, digits, '.', '_', ':' and '-'; 1..128 chars.</summary>
    private static readonly Regex NamePattern = new(@"^[A-Za-z0-9][A-Za-z0-9._:\-]{0,127}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// '*' or '?' anywhere counts as a wildcard, and so does a lone "%" after trimming. "a%b" does
    /// not count.
    /// </summary>
    public static bool IsWildcard(string? s) => s is not null && (s.IndexOf('*') >= 0 || s.IndexOf('?') >= 0 || s.Trim() == "%");
    public static bool IsBlank(string? s) => string.IsNullOrWhiteSpace(s);
    /// <summary>
    /// Only the first and last characters are tested, so interior spaces pass.
    /// </summary>
    public static bool IsPadded(string? s) => s is not null && s.Length > 0 && (char.IsWhiteSpace(s[0]) || char.IsWhiteSpace(s[s.Length - 1]));
    public static bool IsValidName(string? s) => s is not null && NamePattern.IsMatch(s);

    public static void CheckNameAndPurpose(string? name, string? purpose, string path, List<CapabilityIssue> issues)
    {
        if (IsBlank(name)) issues.Add(new CapabilityIssue("NameMissing", $@"{path}.name", "A name is required."));
        else if (!IsValidName(name)) issues.Add(new CapabilityIssue("NameInvalid", $@"{path}.name", $@"The name must match [A-Za-z0-9][A-Za-z0-9._:-]{{0,127}} (no wildcards, no padding): '{name}'."));
        if (IsBlank(purpose)) issues.Add(new CapabilityIssue("PurposeMissing", $@"{path}.purpose", "A purpose is required."));
        else if (purpose!.Length > MaxPurposeLength) issues.Add(new CapabilityIssue("PurposeTooLong", $@"{path}.purpose", $@"The purpose is longer than {MaxPurposeLength} characters."));
    }

    public static void CheckDuplicate(string? name, HashSet<string> seen, string path, List<CapabilityIssue> issues)
    {
        // Blank names are skipped because CheckNameAndPurpose already reports NameMissing for
        // them.
        if (IsBlank(name)) return;
        // The name is trimmed before comparison, so " a" and "a" collide. The seen set's comparer,
        // supplied by the caller, decides case.
        if (!seen.Add(name!.Trim())) issues.Add(new CapabilityIssue("NameDuplicate", $@"{path}.name", $@"Duplicate name '{name}'."));
    }

    public static void CheckIdentityList(IList<string>? values, string path, string what, List<CapabilityIssue> issues)
    {
        // A null list is not an issue, and an empty list yields none either.
        if (values is null) return;
        var dups = new HashSet<string>(StringComparer.Ordinal);
        // Each entry gets at most one issue, tested in order: blank, padded, wildcard, duplicate.
        // Only an entry passing the first three is added to dups, and only its later repeats are
        // reported; ["a","b","a"] reports index 2. The comparison is ordinal, so "Admin" and
        // "admin" are both accepted.
        for (var i = 0; i < values.Count; i++)
        {
            var v = values[i]; var p = $@"{path}[{i.ToString()}]";
            if (IsBlank(v)) issues.Add(new CapabilityIssue("IdentityInvalid", p, $@"A blank {what} is not allowed."));
            else if (IsPadded(v)) issues.Add(new CapabilityIssue("IdentityInvalid", p, $@"The {what} has leading/trailing whitespace: '{v}'."));
            else if (IsWildcard(v)) issues.Add(new CapabilityIssue("IdentityInvalid", p, $@"A wildcard {what} is not allowed: '{v}'."));
            else if (!dups.Add(v!)) issues.Add(new CapabilityIssue("IdentityInvalid", p, $@"Duplicate {what} '{v}'."));
        }
    }
}

/// <summary>How the control-plane manifest is obtained and validated.</summary>
public sealed class CapabilityManifestOptions
{
    /// <summary>
    /// The host's resource registry — the manifest may only reference registered entities. Optional: when null, entity references are
    /// accepted without the registry check.
    /// </summary>
    public IResourceRegistry? Resources { get; set; }

    /// <summary>
    /// Accept the bundled sample manifest when no manifest file is found. Only intended for local development — never in production.
    /// </summary>
    public bool AllowSample { get; set; }

    /// <summary>
    /// Whether an <see cref="IActorCapabilityProvider"/> is registered — its absence makes every actor grant unverifiable.
    /// Defaults to <c>true</c>.
    /// </summary>
    public bool ActorProviderAvailable { get; set; } = true;
}

/// <summary>
/// Everything a gateway needs from the control-plane manifest: the capability set and the control grants,
/// so a host cannot extract the grants while forgetting the capabilities or vice versa.
/// </summary>
public sealed class CapabilityManifestContent
{
    /// <summary>
    /// The lists are stored as given, without copying.
    /// </summary>
    internal CapabilityManifestContent(int version, bool isSample, IReadOnlyList<DataCapability> capabilities, IReadOnlyList<ControlGrant> controlGrants)
    {
        ManifestVersion = version;
        IsSample = isSample;
        Capabilities = capabilities;
        ControlGrants = controlGrants;
    }

    /// <summary>The manifest's version marker.</summary>
    public int ManifestVersion { get; }

    /// <summary>True when the sample manifest was loaded instead of a real file — development only.</summary>
    public bool IsSample { get; }

    /// <summary>The validated capability set.</summary>
    public IReadOnlyList<DataCapability> Capabilities { get; }

    /// <summary>Inbound/control grants.</summary>
    public IReadOnlyList<ControlGrant> ControlGrants { get; }
}
