// A host program: builds the library with DataAccessRuntime on the MongoDB stand-in, writes and
// activates a policy through the control plane, then works as an actor of that policy's role.
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using ObvaRen.Data.Authorization;
using ObvaRen.Data.Authorization.Acl;
using ObvaRen.Data.Authorization.Gateway;
using ObvaRen.Data.Authorization.Gateway.Control;

namespace QuickStart;

/// <summary>
/// Main sets only Id, Customer, Total and InternalNote on insert, and the find loop prints
/// CreatedBy and RolesAllowedToRead to show what the stored rows carry. Each property except Id
/// also has a field rule in Main's list, so a new property has none until its name is added there.
/// </summary>
public sealed class Invoice
{
    [BsonId] public string Id { get; set; } = "";
    public string? Customer { get; set; }
    public decimal Total { get; set; }
    public string? InternalNote { get; set; }
    public string? TenantId { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime CreateDate { get; set; }
    public DateTime? LastUpdateDate { get; set; }
    public string? LastUpdatedBy { get; set; }
    public bool IsMarkedToDelete { get; set; }
    public string[]? RolesAllowedToRead { get; set; }
    public string[]? IdsAllowedToRead { get; set; }
    public string[]? RolesAllowedToUpdate { get; set; }
    public string[]? IdsAllowedToUpdate { get; set; }
    public string[]? RolesAllowedToDelete { get; set; }
    public string[]? IdsAllowedToDelete { get; set; }
}

internal sealed class Actors : IActorProvider
{
    /// <summary>
    /// Main sets Current when it creates the provider. GetActor returns whatever is held here, so
    /// changing the acting user means assigning this property.
    /// </summary>
    public ActorContext Current { get; set; } = null!;
    public ActorContext GetActor() => Current;
}

internal sealed class AclSettings : IAclSettingsSource
{
    /// <summary>
    /// Every tenant and entity get the same answer: the accountant role may read, update and
    /// delete, and no user ids are listed. The runtime hands this source to its ACL stamping
    /// service.
    /// </summary>
    public Task<AclPermissionSettings> GetSettingsAsync(string tenantId, string entityName, CancellationToken ct) =>
        Task.FromResult(new AclPermissionSettings
        {
            RolesAllowedToRead = new[] { "accountant" },
            RolesAllowedToUpdate = new[] { "accountant" },
            RolesAllowedToDelete = new[] { "accountant" },
        });
}

internal static class Program
{
    /// <summary>
    /// The runtime is built first, then the policy is written and activated, and only then is the
    /// gateway used. The gateway takes each tenant's rules from the active policy version loaded
    /// from that tenant's database.
    /// </summary>
    private static async Task<int> Main()
    {
        // When MONGO_URL is unset, a local server is used with directConnection.
        var url = Environment.GetEnvironmentVariable("MONGO_URL") ?? "mongodb://127.0.0.1:27017/?directConnection=true";
        // The tick suffix gives each run a new tenant. With the "tenant_" + t naming below it also
        // gives a new database, so rules and invoices from earlier runs never show up.
        var tenant = "acme" + DateTime.UtcNow.Ticks;
        // The actor belongs to the new tenant and holds the accountant role that both the policy
        // rules and AclSettings name.
        var actors = new Actors { Current = new ActorContext("alice", tenant, new[] { "accountant" }) };
        var audit = new InMemoryAuditSink(100);

        // Type names in the manifest are looked up in this assembly, which lets a resource map to
        // Invoice. Both manifests are read from the output directory.
        var resources = ResourceManifestLoader.LoadFile(Path.Combine(AppContext.BaseDirectory, "resource-manifest.json"),
            name => typeof(Program).Assembly.GetType(name)).CreateRegistry();
        // The capability manifest is checked against the registry just built, so it has to be
        // loaded after it.
        var capabilities = CapabilityManifest.LoadFile(Path.Combine(AppContext.BaseDirectory, "capabilities.json"),
            new CapabilityManifestOptions { Resources = resources });
        var runtime = new DataAccessRuntime(new MongoClient(url), t => "tenant_" + t, resources, capabilities,
            actors, new AclSettings(), audit: audit);

        // The policy: accountants may read, create and update invoices, but not read the internal note.
        var at = new ChangeAttribution("alice", "quickstart policy", DateTime.UtcNow);
        // The name must match a policy-store control grant declared in capabilities.json.
        var store = runtime.ControlPlane.GetPolicyStore("policy-admin");
        var rules = new List<PolicyRule> { Rule(tenant, PolicyLayer.Entity, null, read: true) };
        // Each Invoice property except Id gets one field rule, 15 in all, and with the entity rule
        // that makes 16. Every field is readable except InternalNote, and Rule makes all of them
        // creatable and updatable.
        foreach (var field in new[] { "Customer", "Total", "InternalNote", "TenantId", "CreatedBy", "CreateDate",
                     "LastUpdateDate", "LastUpdatedBy", "IsMarkedToDelete", "RolesAllowedToRead", "IdsAllowedToRead",
                     "RolesAllowedToUpdate", "IdsAllowedToUpdate", "RolesAllowedToDelete", "IdsAllowedToDelete" })
            rules.Add(Rule(tenant, PolicyLayer.Field, field, read: field != "InternalNote"));
        var written = await store.InsertRulesAsync(rules, at);
        // Rule writes every rule as version 1, so activating version 1 of scope billing puts them
        // into effect.
        await store.ActivateVersionAsync(tenant, "billing", 1, at);
        Console.WriteLine($"policy: {written.InsertedUniqueKeys.Count} rules written, active version {await store.GetActiveVersionAsync(tenant, "billing")}");

        var gateway = runtime.Gateway;
        var invoices = ResourceRef.For<Invoice>();
        var inserted = await gateway.ExecuteAuthorizedAsync(new InsertManyOperation<Invoice>(invoices, new[]
        {
            new Invoice { Id = "inv-1", Customer = "Contoso", Total = 120m, InternalNote = "late payer" },
            new Invoice { Id = "inv-2", Customer = "Fabrikam", Total = 80m, InternalNote = "discount" },
        }));
        Console.WriteLine($"inserted: {inserted.Inserted}");

        // With no filter the find returns both rows. InternalNote's rule grants no read, so the
        // print falls back to "(not readable)" when the value comes back null.
        foreach (var row in await gateway.ExecuteAuthorizedAsync(new FindOperation<Invoice>(resource: invoices)))
            Console.WriteLine($"found: {row.Id} {row.Customer} {row.Total} note={row.InternalNote ?? "(not readable)"} " +
                              $"createdBy={row.CreatedBy} readers=[{string.Join(",", row.RolesAllowedToRead ?? Array.Empty<string>())}]");

        // The filter reads Id, and the update writes only Total, which its field rule lets
        // accountants update.
        var updated = await gateway.ExecuteAuthorizedAsync(new UpdateOneOperation<Invoice>(invoices,
            Builders<Invoice>.Filter.Eq(i => i.Id, "inv-1"), Builders<Invoice>.Update.Set(i => i.Total, 150m)));
        Console.WriteLine($"updated: matched {updated.Matched}, modified {updated.Modified}");

        try
        {
            // This filter reads InternalNote, a field the policy makes unreadable. The call is
            // refused with DataAccessDeniedException naming the field, and no rows are returned.
            await gateway.ExecuteAuthorizedAsync(new FindOperation<Invoice>(
                Builders<Invoice>.Filter.Eq(i => i.InternalNote, "discount"), resource: invoices));
        }
        catch (DataAccessDeniedException denied)
        {
            Console.WriteLine($"denied: {denied.Code} ({string.Join(",", denied.Fields)})");
        }

        // Prints the entries the in-memory sink collected during the run, each with its operation
        // kind, action, outcome and user.
        foreach (var entry in audit.Entries)
            Console.WriteLine($"audit: {entry.OperationKind} {entry.Action} {entry.Outcome} by {entry.UserId}");
        return 0;
    }

    /// <summary>
    /// Each rule covers role accountant, entity Invoice, collection invoices, scope billing and
    /// version 1, and is enabled. Only the layer, the field path and CanRead change from call to
    /// call.
    /// </summary>
    private static PolicyRule Rule(string tenant, PolicyLayer layer, string? field, bool read) => new()
    {
        TenantId = tenant, PolicyScope = "billing", RoleKey = "accountant", EntityKey = "Invoice",
        CollectionName = "invoices", Scope = layer, FieldPath = field, Enabled = true, PolicyVersion = 1,
        CanRead = read, CanCreate = true, CanUpdate = true,
    };
}
