/*
 * Groups the rules and field classes loaded for one tenant and policy scope with a version number,
 * a load time and an expiry. The shorter constructor and Empty both supply no field classes. Empty
 * uses version 0 and sets the expiry to the current time plus the given validity.
 */
namespace ObvaRen.Data.Authorization;

/// <summary>Immutable, full policy snapshot bound to a tenant and policy scope.</summary>
public sealed class PolicySnapshot
{
    public PolicySnapshot(
        string tenantId,
        string policyScope,
        int version,
        DateTime loadedAtUtc,
        DateTime validUntilUtc,
        IReadOnlyList<PolicyRule> rules)
        : this(tenantId, policyScope, version, loadedAtUtc, validUntilUtc, rules, null)
    {
    }

    public PolicySnapshot(
        string tenantId,
        string policyScope,
        int version,
        DateTime loadedAtUtc,
        DateTime validUntilUtc,
        IReadOnlyList<PolicyRule> rules,
        IReadOnlyList<PolicyFieldClass>? fieldClasses)
    {
        TenantId = tenantId;
        PolicyScope = policyScope;
        Version = version;
        LoadedAtUtc = loadedAtUtc;
        ValidUntilUtc = validUntilUtc;
        // Null lists become empty arrays so callers can enumerate without null checks; non-null
        // lists are stored exactly as passed in.
        Rules = rules ?? Array.Empty<PolicyRule>();
        FieldClasses = fieldClasses ?? Array.Empty<PolicyFieldClass>();
    }

    public string TenantId { get; }
    public string PolicyScope { get; }
    public int Version { get; }
    public DateTime LoadedAtUtc { get; }
    public DateTime ValidUntilUtc { get; }
    public IReadOnlyList<PolicyRule> Rules { get; }
    public IReadOnlyList<PolicyFieldClass> FieldClasses { get; }

    /// <summary>
    /// ValidUntilUtc is nowUtc plus validity, so a five-minute validity expires five minutes after
    /// the load time.
    /// </summary>
    public static PolicySnapshot Empty(string tenantId, string policyScope, DateTime nowUtc, TimeSpan validity) =>
        new(tenantId, policyScope, 0, nowUtc, nowUtc + validity, Array.Empty<PolicyRule>());
}
