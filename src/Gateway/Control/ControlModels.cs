using MongoDB.Driver;

namespace ObvaRen.Data.Authorization.Gateway.Control;

/// <summary>Stable codes for manifest validation failures. Carry the code, never only the message.</summary>
public static class CapabilityIssueCodes
{
    /// <summary>
    /// Codes are part of the contract: callers match on them, so renaming or removing one breaks
    /// existing handling.
    /// </summary>
    public const string MalformedJson = "MalformedJson";
    public const string WrongJsonType = "WrongJsonType";
    public const string UnsupportedManifestVersion = "UnsupportedManifestVersion";
    public const string UnknownProperty = "UnknownProperty";
    public const string MissingProperty = "MissingProperty";
    /// <summary>
    /// Rejects manifests left in sample form so a template cannot be deployed as a live policy.
    /// </summary>
    public const string SampleManifestRejected = "SampleManifestRejected";
    public const string NameMissing = "NameMissing";
    public const string NameInvalid = "NameInvalid";
    public const string NameDuplicate = "NameDuplicate";
    public const string PurposeMissing = "PurposeMissing";
    public const string PurposeTooLong = "PurposeTooLong";
    public const string NullElement = "NullElement";
    public const string NoGrants = "NoGrants";
    public const string AllowedTenantsEmpty = "AllowedTenantsEmpty";
    public const string IdentityInvalid = "IdentityInvalid";
    public const string EntityKeyMissing = "EntityKeyMissing";
    /// <summary>
    /// Wildcards are refused for entities and actions so every grant names exactly what it reaches.
    /// </summary>
    public const string EntityKeyWildcard = "EntityKeyWildcard";
    public const string GrantDuplicateEntity = "GrantDuplicateEntity";
    public const string ActionsMissing = "ActionsMissing";
    public const string ActionWildcard = "ActionWildcard";
    public const string ActionInvalid = "ActionInvalid";
    public const string ActionDuplicate = "ActionDuplicate";
    /// <summary>
    /// A waiver must attach to declared actions; on its own it would grant nothing specific.
    /// </summary>
    public const string WaiverWithoutActions = "WaiverWithoutActions";
    public const string EntityUnknown = "EntityUnknown";
    public const string EntityAmbiguous = "EntityAmbiguous";
    /// <summary>
    /// Control resources are reachable only through the typed maintenance path, never through a
    /// generic grant.
    /// </summary>
    public const string GrantOnControlResource = "GrantOnControlResource";
    /// <summary>
    /// ACL maintenance edits existing documents, so the grant must also carry update.
    /// </summary>
    public const string AclMaintenanceWithoutUpdate = "AclMaintenanceWithoutUpdate";
    public const string TenantModeMissing = "TenantModeMissing";
    public const string FixedTenantInvalid = "FixedTenantInvalid";
    public const string ActorProviderMissing = "ActorProviderMissing";

    // Typed protected-ACL maintenance.
    public const string ActionUnsupported = "ActionUnsupported";
    /// <summary>
    /// Replacing a document rewrites its ACL fields, so replace needs update as well.
    /// </summary>
    public const string ReplaceWithoutUpdate = "ReplaceWithoutUpdate";
    public const string NotControlResource = "NotControlResource";
    public const string CollectionMissing = "CollectionMissing";

    // Control-plane policy store.
    public const string PolicyCollectionForbidden = "PolicyCollectionForbidden";
    public const string PolicyStoreActionsInvalid = "PolicyStoreActionsInvalid";

    // Declared reads.
    public const string ReadFieldInvalid = "ReadFieldInvalid";
    public const string MaxReadResultsInvalid = "MaxReadResultsInvalid";
}

public interface IControlPlane
{
    /// <summary>
    /// Names of the declared grants; every method below takes one of these and refuses unknown
    /// names.
    /// </summary>
    IReadOnlyCollection<string> GrantNames { get; }

    /// <summary>
    /// tenantId may be null; how the tenant is then chosen follows the grant's ControlTenantKind.
    /// </summary>
    Task<T?> ReadOneAsync<T>(string grantName, FilterDefinition<T> filter,
        CancellationToken ct = default, string? tenantId = null);

    /// <summary>
    /// limit narrows the result further but cannot raise it past the grant's declared read limits.
    /// </summary>
    Task<IReadOnlyList<T>> ReadManyAsync<T>(string grantName, FilterDefinition<T> filter,
        CancellationToken ct = default, string? tenantId = null, int? limit = null);

    /// <summary>
    /// Bounded, explicitly sorted page through the gateway. <paramref name="sort"/> is
    /// ALWAYS required: sorting happens server-side, because each caller paging locally
    /// over a pre-limited fetch silently omits rows that do not make the limit. Declare
    /// read-limits on the grant; the server result is additionally capped by policy.
    /// </summary>
    Task<ControlPage<T>> ReadPageAsync<T>(string grantName, FilterDefinition<T> filter,
        SortDefinition<T> sort, int skip, int take,
        CancellationToken ct = default, string? tenantId = null);

    /// <summary>
    /// Counts through the same grant and filter rules as reads, so a count cannot reveal rows a
    /// read would hide.
    /// </summary>
    Task<long> CountAsync<T>(string grantName, FilterDefinition<T> filter,
        CancellationToken ct = default, string? tenantId = null);

    Task InsertAsync<T>(string grantName, T document,
        CancellationToken ct = default, string? tenantId = null);

    Task<UpdateOutcome> UpdateOneAsync<T>(string grantName, FilterDefinition<T> filter, UpdateDefinition<T> update,
        CancellationToken ct = default, string? tenantId = null);

    Task<UpdateOutcome> UpdateManyAsync<T>(string grantName, FilterDefinition<T> filter, UpdateDefinition<T> update,
        CancellationToken ct = default, string? tenantId = null);

    Task<UpdateOutcome> ReplaceOneAsync<T>(string grantName, FilterDefinition<T> filter, T replacement,
        CancellationToken ct = default, string? tenantId = null);

    /// <summary>
    /// Returns the number of documents deleted; zero means nothing matched and is not an error.
    /// </summary>
    Task<long> DeleteManyAsync<T>(string grantName, FilterDefinition<T> filter,
        CancellationToken ct = default, string? tenantId = null);

    /// <summary>
    /// Typed access to the collection declared <see cref="ControlDataKind.PolicyStore"/>
    /// under this grant. Control-plane only: refused for application-facing grants, so
    /// policy queries and indexes cannot be issued through an ordinary capability.
    /// Writes stay on the shaped APIs above; writing through this store is a bypass.
    /// </summary>
    MongoPolicyStore GetPolicyStore(string grantName, string? tenantId = null);
}
