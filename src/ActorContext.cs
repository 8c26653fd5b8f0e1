/*
 * Builds an immutable caller identity. Ids are trimmed, and blank ids are stored as empty strings.
 * Role and capability lists go through one shared normalizer, so HasCapability later compares
 * against clean, distinct values.
 */
namespace ObvaRen.Data.Authorization;

/// <summary>
/// The calling principal. Roles and capabilities are trimmed and de-duplicated; an actor
/// without a user id is never authenticated.
/// </summary>
public sealed class ActorContext
{
    public ActorContext(string userId, string tenantId, IEnumerable<string> roles,
        IEnumerable<string>? capabilities = null, bool isAuthenticated = true)
    {
        // A null or whitespace id becomes empty; otherwise surrounding spaces are removed, so " u1
        // " is stored as "u1".
        UserId = string.IsNullOrWhiteSpace(userId) ? string.Empty : userId.Trim();
        TenantId = string.IsNullOrWhiteSpace(tenantId) ? string.Empty : tenantId.Trim();
        Roles = Normalize(roles);
        Capabilities = Normalize(capabilities);
        // Authentication needs both the flag and a non-empty trimmed user id, so a user id of "  "
        // with isAuthenticated true still yields false.
        IsAuthenticated = isAuthenticated && UserId.Length > 0;
    }

    public string UserId { get; }
    public string TenantId { get; }
    public IReadOnlyCollection<string> Roles { get; }
    public IReadOnlyCollection<string> Capabilities { get; }
    public bool IsAuthenticated { get; }

    /// <summary>
    /// The match is ordinal and case-sensitive against the already trimmed set, so "read" does not
    /// match a stored "Read", and a padded argument never matches.
    /// </summary>
    public bool HasCapability(string capability) =>
        capability != null && Capabilities.Contains(capability, StringComparer.Ordinal);

    public static ActorContext Unauthenticated(string? tenantId = null) =>
        new(string.Empty, tenantId, Array.Empty<string>(), null, isAuthenticated: false);

    /// <summary>
    /// Drops null and blank entries, trims the rest, then removes ordinal duplicates; null input
    /// gives an empty array.
    /// </summary>
    private static IReadOnlyCollection<string> Normalize(IEnumerable<string>? values) =>
        (values ?? Enumerable.Empty<string>())
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
}
