/*
 * Identifies an operation target by four strings, with null parts stored as empty. It gives the
 * key value equality: all four parts must match ordinally, and the hash combines the same four so
 * keys work in dictionaries and sets.
 */
namespace ObvaRen.Data.Authorization;

/// <summary>
/// The resource an operation targets: a tenant, a policy scope, the logical entity key and
/// the physical collection name.
/// </summary>
public sealed class ResourceKey : IEquatable<ResourceKey>
{
    public ResourceKey(string tenantId, string policyScope, string entityKey, string collectionName)
    {
        TenantId = tenantId ?? string.Empty;
        PolicyScope = policyScope ?? string.Empty;
        EntityKey = entityKey ?? string.Empty;
        CollectionName = collectionName ?? string.Empty;
    }

    public string TenantId { get; }
    public string PolicyScope { get; }
    public string EntityKey { get; }
    public string CollectionName { get; }

    /// <summary>
    /// The comparison is case-sensitive. A key built from nulls equals one built from empty
    /// strings, but never equals a null reference.
    /// </summary>
    public bool Equals(ResourceKey? other) =>
        other != null
        && string.Equals(TenantId, other.TenantId, StringComparison.Ordinal)
        && string.Equals(PolicyScope, other.PolicyScope, StringComparison.Ordinal)
        && string.Equals(EntityKey, other.EntityKey, StringComparison.Ordinal)
        && string.Equals(CollectionName, other.CollectionName, StringComparison.Ordinal);

    public override bool Equals(object? obj) => Equals(obj as ResourceKey);

    /// <summary>
    /// HashCode.Combine is randomized per process, so this value differs between runs and suits
    /// only in-memory lookups.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(TenantId, PolicyScope, EntityKey, CollectionName);

    /// <summary>
    /// Renders as tenant/scope/entity@collection for display; equality goes through Equals, not
    /// this text.
    /// </summary>
    public override string ToString() => $"{TenantId}/{PolicyScope}/{EntityKey}@{CollectionName}";
}
