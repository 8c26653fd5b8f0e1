using System.Collections.Concurrent;
using MongoDB.Driver;
using ObvaRen.Data.Authorization.Gateway.Control;

namespace ObvaRen.Data.Authorization.Gateway;

/// <summary>
/// The running library, created once by the host with what is its own: the Mongo client and the
/// tenant-to-database naming, the resource registry, the capability manifest, the actor provider,
/// the ACL settings and the ACL stamping options. It creates and joins the gateway, service access,
/// the control plane and ACL maintenance; each tenant's policy is loaded from that tenant's database.
/// </summary>
public sealed class DataAccessRuntime
{
    public DataAccessRuntime(
        IMongoClient client,
        Func<string, string> databaseNameForTenant,
        IResourceRegistry resources,
        CapabilityManifestContent capabilities,
        IActorProvider actors,
        IAclSettingsSource aclSettings,
        IPersonUserResolver? persons = null,
        IDataAccessAuditSink? audit = null,
        GatewayOptions? options = null,
        IClock? clock = null,
        AclStampingOptions? stamping = null)
    {
        if (capabilities == null) throw new ArgumentNullException(nameof(capabilities));
        options ??= new GatewayOptions();
        clock ??= SystemClock.Instance;
        audit ??= NullAuditSink.Instance;
        var databases = new MongoDatabaseResolver(client, databaseNameForTenant);
        var access = new ServiceAccess(new CapabilityRegistry(capabilities.Capabilities, resources), actors, audit, clock);
        var snapshots = new CachingPolicySnapshotProvider(new TenantPolicyLoader(databases, clock), options.ToPolicyCacheOptions(), clock);
        var gateway = new AuthorizedExecutor(actors, resources, snapshots, databases, access, audit,
            new AclStampingService(aclSettings, persons, stamping, clock), options, clock);
        Gateway = gateway;
        ServiceAccess = access;
        ControlPlane = new ControlPlane(databases, resources, capabilities.ControlGrants, audit, actors, clock);
        AclMaintenance = new AclMaintenanceService(gateway, clock);
    }

    public IDataAccessGateway Gateway { get; }
    public IServiceAccess ServiceAccess { get; }
    public IControlPlane ControlPlane { get; }
    public IAclMaintenance AclMaintenance { get; }

    /// <summary>Loads each tenant's active policy with the policy store on that tenant's database.</summary>
    private sealed class TenantPolicyLoader : IPolicySnapshotLoader
    {
        private readonly IDatabaseResolver _databases;
        private readonly IClock _clock;
        private readonly ConcurrentDictionary<string, MongoPolicyStore> _stores = new(StringComparer.Ordinal);

        public TenantPolicyLoader(IDatabaseResolver databases, IClock clock)
        {
            _databases = databases;
            _clock = clock;
        }

        private MongoPolicyStore Store(string tenantId) =>
            _stores.GetOrAdd(tenantId, t => new MongoPolicyStore(_databases.GetDatabase(t), new MongoPolicyStoreOptions { Clock = _clock }));

        public Task<PolicyPointer> GetPointerAsync(string tenantId, string policyScope, CancellationToken ct = default) =>
            Store(tenantId).GetPointerAsync(tenantId, policyScope, ct);

        public Task<LoadedPolicy> LoadActiveAsync(string tenantId, string policyScope, CancellationToken ct = default) =>
            Store(tenantId).LoadActiveAsync(tenantId, policyScope, ct);
    }
}
