/*
 * Declares the gateway's contracts, as enums, interfaces and constant holders with no method
 * bodies. IDataAccessGateway runs a DataAccessOperation and returns its typed result, while the
 * other interfaces supply its inputs: the current actor, the active capability, ACL settings per
 * tenant and entity, resource and database lookups by tenant, and an audit sink.
 * IAsyncResourceResolver extends the synchronous IResourceResolver with an awaitable lookup.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using ObvaRen.Data.Authorization.Acl;
using ObvaRen.Data.Authorization.Analysis;

namespace ObvaRen.Data.Authorization.Gateway;

public enum AclEditKind
{
    Add,
    Remove,
    Replace,
}

public enum AclField
{
    RolesAllowedToRead,
    IdsAllowedToRead,
    RolesAllowedToUpdate,
    IdsAllowedToUpdate,
    RolesAllowedToDelete,
    IdsAllowedToDelete,
}

public interface IAclMaintenance
{
    Task<AclMaintenanceOutcome> ApplyAsync(AclMaintenanceRequest request, CancellationToken ct = default);
}

public interface IAclSettingsSource
{
    Task<AclPermissionSettings> GetSettingsAsync(string tenantId, string entityName, CancellationToken ct);
}

public interface IActorProvider
{
    ActorContext GetActor();
}

/// <summary>
/// Adds an awaitable, cancellable resolution beside the inherited TryResolve, which reports failure
/// through its bool result instead.
/// </summary>
internal interface IAsyncResourceResolver : IResourceResolver
{
    Task<ResolvedResource> ResolveAsync(string collectionName, CancellationToken cancellationToken);
}

internal interface IAuditedOperation
{
    string AuditPurpose { get; }

    IReadOnlyList<string> AuditFields { get; }
}

public interface ICapabilityScopeAccessor
{
    ActiveCapability Current { get; }
}

public interface IDataAccessAuditSink
{
    void Record(DataAccessAuditEntry entry);
}

public interface IDataAccessGateway
{
    Task<TResult> ExecuteAuthorizedAsync<TResult>(
        DataAccessOperation<TResult> operation,
        CancellationToken cancellationToken = default);
}

internal interface IDatabaseResolver
{
    IMongoDatabase GetDatabase(string tenantId);
}

public interface IPersonUserResolver
{
    Task<IReadOnlyCollection<string>> ResolveUserIdsAsync(string tenantId,
        IReadOnlyCollection<string> personIds, CancellationToken ct);
}

internal interface IProtectedFieldAuthorizer
{
    FieldDecisions AuthorizeProtectedFieldUpdate(IEnumerable<FieldPath> paths);
}

/// <summary>
/// The stamping service is exposed only as a setter, so an implementer receives it from outside and
/// cannot hand it back through this interface.
/// </summary>
internal interface IRequiresStamping
{
    IAclStampingService StampingService { set; }
}

/// <summary>
/// Both Try lookups follow the out-parameter pattern: a false return means no resource was found
/// for that name under the given tenant.
/// </summary>
public interface IResourceRegistry
{
    bool TryResolve(ResourceRef reference, string tenantId, out RegisteredResource resource);

    bool TryResolveCollection(string collectionName, string tenantId, out RegisteredResource resource);

    IReadOnlyCollection<RegisteredResource> All { get; }
}

/// <summary>
/// Enter returns an IDisposable, and purpose is optional and may be null.
/// </summary>
public interface IServiceAccess
{
    IDisposable Enter(string capabilityName, string? purpose = null);
}

public enum ManifestIssueSeverity
{
    Warning,
    Error,
}

/// <summary>
/// Being const, these values are compiled into each call site in this assembly.
/// </summary>
internal static class ReadLimits
{
    public const int MaxSortKeys = 32;
    public const int MaxOrderedValues = 1000;
}

public enum SoftDeleteMode
{
    Exclude,
    Include,
    Only,
}

/// <summary>Shared constants for write-path field defaulting.</summary>
internal static class WriteFields
{
    /// <summary>
    /// _id is the field MongoDB uses as each document's primary key.
    /// </summary>
    public const string Id = "_id";
    public const string TenantId = "TenantId";
    public const string CreatedBy = "CreatedBy";
    public const string CreateDate = "CreateDate";
    public const string LastUpdateDate = "LastUpdateDate";
    public const string LastUpdatedBy = "LastUpdatedBy";
    public const string DefaultSoftDeleteField = "IsMarkedToDelete";
}
