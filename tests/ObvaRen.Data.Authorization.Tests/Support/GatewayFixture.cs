/*
 * Builds a separate test tenant per instance: a random tenant id, actor "u1" in role "clerk", a
 * resource registry parsed from a JSON manifest that maps SalesOrder to the "orders" collection, a
 * capability manifest, and a DataAccessRuntime whose Gateway the tests call. Gated calls go
 * through Gateway into the database "tenant_<id>", while Database and Orders reach that database
 * directly for seeding and checking. Tests call GrantAsync before gated calls; it writes policy
 * rules for the clerk at version 1 and activates that version.
 */
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using Xunit;
using ObvaRen.Data.Authorization.Acl;
using ObvaRen.Data.Authorization.Gateway;
using ObvaRen.Data.Authorization.Gateway.Control;

namespace ObvaRen.Data.Authorization.Tests.Support;

/// <summary>An entity with row ACLs, trusted metadata and a soft-delete field.</summary>
public sealed class SalesOrder
{
    [BsonId] public string Id { get; set; } = "";
    public string? Title { get; set; }
    public int Amount { get; set; }
    public string? Secret { get; set; }
    public string? TenantId { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime CreateDate { get; set; }
    public DateTime? LastUpdateDate { get; set; }
    public string? LastUpdatedBy { get; set; }
    public bool IsMarkedToDelete { get; set; }
    public bool Archived { get; set; }
    public string[]? RolesAllowedToRead { get; set; }
    public string[]? IdsAllowedToRead { get; set; }
    public string[]? RolesAllowedToUpdate { get; set; }
    public string[]? IdsAllowedToUpdate { get; set; }
    public string[]? RolesAllowedToDelete { get; set; }
    public string[]? IdsAllowedToDelete { get; set; }
}

public sealed class SettableActor : IActorProvider
{
    /// <summary>
    /// Returns null until Actor is assigned; GatewayFixture assigns it in its constructor.
    /// </summary>
    public ActorContext Actor { get; set; } = null!;
    public ActorContext GetActor() => Actor;
}

public sealed class FixedAclSettings : IAclSettingsSource
{
    /// <summary>
    /// GetSettingsAsync hands back this one object for every tenant and entity, so changing a
    /// property, as WriteTests does with IdsAllowedToUpdate, changes what later inserts are stamped
    /// with.
    /// </summary>
    public AclPermissionSettings Settings { get; set; } = new()
    {
        RolesAllowedToRead = new[] { "clerk" },
        RolesAllowedToUpdate = new[] { "clerk" },
        RolesAllowedToDelete = new[] { "clerk" },
    };

    public Task<AclPermissionSettings> GetSettingsAsync(string tenantId, string entityName, CancellationToken ct)
        => Task.FromResult(Settings);
}

/// <summary>
/// The library as a host builds it through <see cref="DataAccessRuntime"/>, on the MongoDB stand-in,
/// with a fresh tenant (and so a fresh database) per instance.
/// </summary>
public sealed class GatewayFixture
{
    public const string Scope = "sales";
    public const string Role = "clerk";

    /// <summary>
    /// One client serves every fixture; the MONGO_URL environment variable overrides the local
    /// default address.
    /// </summary>
    public static readonly IMongoClient Client = new MongoClient(
        Environment.GetEnvironmentVariable("MONGO_URL") ?? "mongodb://127.0.0.1:27017/?directConnection=true");

    /// <summary>
    /// Passed to the runtime as a function, so each tenant id maps to its own database, for example
    /// tenant "tabc" to "tenant_abc" prefixed as "tenant_tabc".
    /// </summary>
    public static string DatabaseName(string tenantId) => "tenant_" + tenantId;

    /// <summary>
    /// The CLR type is named by its full name and resolved with Type.GetType in the constructor.
    /// WriteTests builds variants by string replacement on softDeleteField.
    /// </summary>
    public const string ResourceManifestJson = """
        { "manifestVersion": 1, "resources": [
          { "entityKey": "SalesOrder", "policyScope": "sales", "collectionName": "orders",
            "clrType": "ObvaRen.Data.Authorization.Tests.Support.SalesOrder",
            "softDeleteField": "IsMarkedToDelete", "hasRowAcl": true, "isControlResource": false } ] }
        """;

    /// <summary>
    /// Used when a test passes no capability manifest: no capabilities and no control grants.
    /// </summary>
    public const string EmptyCapabilities = """{ "manifestVersion": 1, "capabilities": [], "controlGrants": [] }""";

    public GatewayFixture(string? capabilityManifestJson = null, string? resourceManifestJson = null,
        AclStampingOptions? stamping = null)
    {
        // "N" formats the GUID as 32 hex digits and [..12] keeps the first 12, so the tenant id is
        // 13 characters and each fixture gets its own database.
        Tenant = "t" + Guid.NewGuid().ToString("N")[..12];
        // Property initializers for Actors, AclSettings and Audit run before this constructor
        // body, so these objects already exist here.
        Actors.Actor = new ActorContext("u1", Tenant, new[] { Role });
        // The registry is also given to the capability parser through its options, so capabilities
        // are parsed against the same resources.
        Resources = ResourceManifestLoader.Parse(resourceManifestJson ?? ResourceManifestJson, name => Type.GetType(name)).CreateRegistry();
        var capabilities = CapabilityManifest.Parse(capabilityManifestJson ?? EmptyCapabilities,
            new CapabilityManifestOptions { Resources = Resources });
        // The runtime receives the same Actors, AclSettings and Audit objects exposed below, so a
        // test that changes them after construction changes what the runtime uses.
        Runtime = new DataAccessRuntime(Client, DatabaseName, Resources, capabilities, Actors, AclSettings,
            audit: Audit, stamping: stamping);
    }

    public string Tenant { get; }
    public SettableActor Actors { get; } = new();
    public FixedAclSettings AclSettings { get; } = new();
    public InMemoryAuditSink Audit { get; } = new(1000);
    public ManifestResourceRegistry Resources { get; }
    public DataAccessRuntime Runtime { get; }
    public IDataAccessGateway Gateway => Runtime.Gateway;
    /// <summary>
    /// Database and Orders are computed on each access from Tenant and the static client; they
    /// bypass authorization entirely.
    /// </summary>
    public IMongoDatabase Database => Client.GetDatabase(DatabaseName(Tenant));
    public IMongoCollection<SalesOrder> Orders => Database.GetCollection<SalesOrder>("orders");
    /// <summary>
    /// A new store over the tenant database on each access.
    /// </summary>
    public MongoPolicyStore PolicyStore => new(Database);

    /// <summary>
    /// Every SalesOrder property except Id; GrantAsync gives each one not listed as hidden its own
    /// field rule.
    /// </summary>
    public static readonly string[] AllFields =
    {
        "Title", "Amount", "Secret", "TenantId", "CreatedBy", "CreateDate", "LastUpdateDate", "LastUpdatedBy",
        "IsMarkedToDelete", "Archived", "RolesAllowedToRead", "IdsAllowedToRead", "RolesAllowedToUpdate",
        "IdsAllowedToUpdate", "RolesAllowedToDelete", "IdsAllowedToDelete",
    };

    /// <summary>
    /// Writes and activates a policy for <see cref="Role"/>: every entity action, and every field for
    /// read, create and update except those named in <paramref name="hidden"/>.
    /// </summary>
    public async Task GrantAsync(params string[] hidden)
    {
        // One entity-layer rule with no field path, allowing read, create, update, delete and
        // restore.
        var rules = new List<PolicyRule>
        {
            Rule(PolicyLayer.Entity, null, true, true, true, true, true),
        };
        // Field rules allow read, create and update and leave delete and restore null. A hidden
        // name gets no rule at all.
        foreach (var field in AllFields.Where(f => !hidden.Contains(f)))
            rules.Add(Rule(PolicyLayer.Field, field, true, true, true, null, null));
        var at = new ChangeAttribution("admin", "test", DateTime.UtcNow);
        var store = PolicyStore;
        // The test fails here if the inserted rules report any blocking conflict.
        var inserted = await store.InsertRulesAsync(rules, at);
        Assert.False(inserted.HasBlockingConflicts);
        // Activates version 1 of the "sales" scope, the PolicyVersion every rule from Rule
        // carries.
        await store.ActivateVersionAsync(Tenant, Scope, 1, at);
    }

    /// <summary>
    /// Builds an enabled rule for this fixture's tenant, the "sales" scope, the clerk role and the
    /// SalesOrder entity in "orders"; the layer goes into Scope.
    /// </summary>
    private PolicyRule Rule(PolicyLayer layer, string? field, bool? read, bool? create, bool? update, bool? delete,
        bool? restore) => new()
    {
        TenantId = Tenant, PolicyScope = Scope, RoleKey = Role, EntityKey = "SalesOrder", CollectionName = "orders",
        Scope = layer, FieldPath = field, CanRead = read, CanCreate = create, CanUpdate = update,
        CanDelete = delete, CanRestore = restore, Enabled = true, PolicyVersion = 1,
    };
}
