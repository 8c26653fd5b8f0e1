/*
 * Tests five parts of the runtime: parsing and checking of the capability manifest with its frozen
 * registry, service-access scopes that waive row ACL and field policy, the control plane's
 * grant-limited operations on control resources and the policy store, ACL stamping with cached
 * settings and person resolution, and ACL maintenance. Most tests build a GatewayFixture or a
 * ControlHost, each with a fresh tenant, and drive a DataAccessRuntime through its gateway,
 * service access or control plane. Results are then checked against returned values, raw
 * collection reads and audit entries. Manifests are written with single quotes and turned into
 * JSON by swapping the quotes.
 */
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using ObvaRen.Data.Authorization.Acl;
using ObvaRen.Data.Authorization.Gateway;
using ObvaRen.Data.Authorization.Gateway.Control;
using ObvaRen.Data.Authorization.Tests.Support;
using Xunit;

namespace ObvaRen.Data.Authorization.Tests;

public class ControlTests
{
    /// <summary>A control resource (see <see cref="ControlResourcesJson"/>).</summary>
    public sealed class JobRecord
    {
        [BsonId] public string Id { get; set; } = "";
        public string? State { get; set; }
        public int Runs { get; set; }
        /// <summary>
        /// ControlResourcesJson names Deleted as JobRecord's soft-delete field; the control-plane
        /// test shows a row with it set is not counted or read.
        /// </summary>
        public bool Deleted { get; set; }
    }

    /// <summary>ACL fields plus a person and recipients whose users the stamper resolves.</summary>
    public class CaseNote
    {
        /// <summary>
        /// PersonId and Recipients are the person ids the stamper hands to IPersonUserResolver,
        /// seen as user-p1 or user-r1 in the stamping results.
        /// </summary>
        public string? PersonId { get; set; }
        public List<string>? Recipients { get; set; }
        public string[]? RolesAllowedToRead { get; set; }
        public string[]? IdsAllowedToRead { get; set; }
        public string[]? RolesAllowedToUpdate { get; set; }
        public string[]? IdsAllowedToUpdate { get; set; }
        public string[]? RolesAllowedToDelete { get; set; }
        public string[]? IdsAllowedToDelete { get; set; }
    }

    /// <summary>
    /// When UserId is set, the stamper uses it directly, and PersonId is not resolved at all.
    /// </summary>
    public sealed class OwnedNote : CaseNote { public string? UserId { get; set; } }

    /// <summary>
    /// This type has only one of the six ACL fields, and stamping refuses it with
    /// NoApplicablePolicy.
    /// </summary>
    public sealed class HalfNote { public string[]? RolesAllowedToRead { get; set; } }

    private static readonly ResourceRef Orders = ResourceRef.For<SalesOrder>();

    /// <summary>
    /// The quote swap replaces every apostrophe, so bodies cannot contain one as text.
    /// controlGrants is always empty here.
    /// </summary>
    private static string Capability(string body) =>
        ("{ 'manifestVersion': 1, 'capabilities': [ " + body + " ], 'controlGrants': [] }").Replace('\'', '"');

    /// <summary>
    /// Builds capability export for service user svc, with Read and Update on SalesOrder.
    /// grantExtras lands inside the grant, for example ", 'waiveRowAcl': true" after the actions,
    /// and tenants lands at capability level after allowedServiceUsers.
    /// </summary>
    private static string ExportCapability(string grantExtras, string tenants = "") => Capability(
        "{ 'name': 'export', 'purpose': 'nightly export', 'allowedServiceUsers': ['svc']" + tenants +
        ", 'grants': [ { 'entityKey': 'SalesOrder', 'actions': ['Read', 'Update']" + grantExtras + " } ] }");

    /// <summary>
    /// The actor is svc, the one user listed in allowedServiceUsers, placed in the fixture's own
    /// tenant.
    /// </summary>
    private static ActorContext Svc(GatewayFixture f) => new("svc", f.Tenant, new[] { GatewayFixture.Role });

    private static Task<IReadOnlyList<SalesOrder>> FindAll(IDataAccessGateway g, ResourceRef? r = null) =>
        g.ExecuteAuthorizedAsync(new FindOperation<SalesOrder>(resource: r ?? Orders));

    // ---- capability manifest

    [Fact]
    public void ManifestParsesChecksLoadsAndFeedsAFrozenRegistry()
    {
        var f = new GatewayFixture();
        var options = new CapabilityManifestOptions { Resources = f.Resources };
        var json = """
            { "manifestVersion": 1, "capabilities": [
                { "name": "export", "purpose": "nightly export", "allowedServiceUsers": ["svc"],
                  "grants": [ { "entityKey": "SalesOrder", "actions": ["Read"], "waiveRowAcl": true } ] } ],
              "controlGrants": [
                { "name": "policies", "entityKey": "DataAccessPolicyStore", "actions": ["Read", "Create", "Update", "Delete"],
                  "tenantMode": "Actor", "purpose": "policy administration" } ] }
            """;
        // The parsed content keeps the capabilities and control grants apart.
        var content = CapabilityManifest.Parse(json, options);
        var grant = Assert.Single(Assert.Single(content.Capabilities).Grants);
        // waiveRowAcl is read from the JSON, and waiveFieldPolicy defaults to false.
        Assert.Equal(("SalesOrder", true, false), (grant.EntityKey, grant.WaiveRowAcl, grant.WaiveFieldPolicy));
        var control = Assert.Single(content.ControlGrants);
        // A control grant on DataAccessPolicyStore is marked as the policy store, with its tenant
        // mode parsed as Actor.
        Assert.Equal((true, ControlTenantKind.Actor), (control.IsPolicyStore, control.TenantMode!.Kind));

        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, json);
        // LoadFile gives the same result from disk. The temporary file is removed even if the
        // assertion fails.
        try { Assert.Equal("export", Assert.Single(CapabilityManifest.LoadFile(path, options).Capabilities).Name); }
        finally { File.Delete(path); }

        // The first Replace only matches the capability's ["Read"], since the control grant's
        // actions continue past Read. The unknown entity is therefore reported before the
        // duplicate action.
        var bad = json.Replace("\"Read\"]", "\"Read\", \"Read\"]").Replace("SalesOrder", "Nope");
        Assert.Equal(new[] { CapabilityIssueCodes.EntityUnknown, CapabilityIssueCodes.ActionDuplicate },
            CapabilityManifest.Check(bad, options, out var none).Select(i => i.Code));
        // When Check finds issues, it returns no content.
        Assert.Null(none);
        var thrown = Assert.Throws<CapabilityManifestException>(() => CapabilityManifest.Parse(bad, options, "caps.json"));
        Assert.True(thrown.Has(CapabilityIssueCodes.EntityUnknown));
        // The exception lists the issue codes, and its message starts with the source name given
        // to Parse.
        Assert.StartsWith("caps.json", thrown.Message);

        var registry = new CapabilityRegistry(content.Capabilities, f.Resources);
        // Registry lookup is case-sensitive: export is found, but Export is not.
        Assert.Equal((true, false), (registry.Contains("export"), registry.Contains("Export")));
        Assert.True(registry.TryGet("export", out var copy));
        // TryGet hands out a copy, so adding Delete to it changes nothing stored. The frozen view
        // still shows only Read and throws NotSupportedException if changed.
        copy.Grants[0].Actions.Add(DataAction.Delete);
        Assert.True(registry.TryGetFrozen("export", out var frozen));
        Assert.Equal(new[] { DataAction.Read }, frozen.Grants[0].Actions);
        Assert.Throws<NotSupportedException>(() => frozen.Grants[0].Actions.Add(DataAction.Delete));
    }

    /// <summary>
    /// Returns the issue codes in the order Check reports them, with the registry and the
    /// actor-provider flag chosen per call.
    /// </summary>
    private static IEnumerable<string> Codes(string json, IResourceRegistry? resources = null, bool actorProvider = true) =>
        CapabilityManifest.Check(json.Replace('\'', '"'), new CapabilityManifestOptions { Resources = resources, ActorProviderAvailable = actorProvider },
            out _).Select(i => i.Code);

    /// <summary>
    /// Builds capability c1 with purpose p. Extras go before grants, and passing "" as grants
    /// leaves the grant list empty.
    /// </summary>
    private static string Cap(string extras, string grants = "{ 'entityKey': 'SalesOrder', 'actions': ['Read'] }") =>
        Capability("{ 'name': 'c1', 'purpose': 'p'" + extras + ", 'grants': [ " + grants + " ] }");

    [Fact]
    public void CapabilityRulesReportEachProblemByCode()
    {
        var resources = ResourceManifestLoader.Parse(ControlResourcesJson, n => Type.GetType(n)).CreateRegistry();
        // The five service users yield four IdentityInvalid: the empty name, the leading space,
        // the wildcard and the second b. A capability with allowedTenants but no grants passes,
        // while one with neither reports NoGrants. Name X1 and name x1 collide, even though
        // registry lookup is case-sensitive. Version 1.0, a sample flag and a capitalised Grants
        // key each report separately. A JSON comment or a repeated key counts as MalformedJson.
        var cases = new (string Json, string[] Codes)[]
        {
            (Cap(", 'allowedServiceUsers': ['', ' a', 'a*', 'b', 'b']"), new[] { "IdentityInvalid", "IdentityInvalid", "IdentityInvalid", "IdentityInvalid" }),
            (Cap(", 'allowedTenants': []"), new[] { "AllowedTenantsEmpty" }),
            (Cap(", 'allowedTenants': ['t1']", ""), Array.Empty<string>()),
            (Cap("", ""), new[] { "NoGrants" }),
            (Cap("", "{ 'entityKey': 'SalesOrder', 'waiveRowAcl': true }"), new[] { "WaiverWithoutActions" }),
            (Cap("", "{ 'entityKey': 'SalesOrder' }"), new[] { "ActionsMissing" }),
            (Cap("", "{ 'entityKey': 'SalesOrder', 'actions': ['*', 'read'] }"), new[] { "ActionWildcard", "ActionInvalid" }),
            (Cap("", "{ 'entityKey': 'SalesOrder', 'actions': ['Read'], 'allowAclMaintenance': true }"), new[] { "AclMaintenanceWithoutUpdate" }),
            (Cap("", "{ 'entityKey': 'SalesOrder', 'actions': ['Read'] }, { 'entityKey': 'SalesOrder', 'actions': ['Update'] }"), new[] { "GrantDuplicateEntity" }),
            (Cap("", "{ 'entityKey': 'JobRecord', 'actions': ['Read'] }"), new[] { "GrantOnControlResource" }),
            (Cap("", "{ 'entityKey': '*', 'actions': ['Read'] }"), new[] { "EntityKeyWildcard" }),
            (Capability("{ 'name': '-x', 'purpose': '" + new string('p', 501) + "', 'allowedTenants': ['t'] }, " +
                "{ 'name': 'X1', 'allowedTenants': ['t'] }, { 'name': 'x1', 'purpose': 'p', 'allowedTenants': ['t'] }"),
                new[] { "NameInvalid", "PurposeTooLong", "PurposeMissing", "NameDuplicate" }),
            (Cap(", 'Grants': []").Replace(": 1,", ": 1.0, 'sample': true,"),
                new[] { "UnsupportedManifestVersion", "SampleManifestRejected", "UnknownProperty" }),
            ("{ 'manifestVersion': 1, /* no */ 'capabilities': [] }", new[] { "MalformedJson" }),
            ("{ 'manifestVersion': 1, 'capabilities': [], 'capabilities': [] }", new[] { "MalformedJson" }),
            ("{ 'manifestVersion': 1 }", new[] { "MissingProperty" }),
        };
        // SequenceEqual makes both the order and the number of codes matter. The message shows the
        // codes actually returned.
        foreach (var (json, codes) in cases)
            Assert.True(codes.SequenceEqual(Codes(json, resources)), json + " => " + string.Join(",", Codes(json, resources)));
    }

    [Fact]
    public void ControlGrantRulesReportEachProblemByCode()
    {
        var resources = ResourceManifestLoader.Parse(ControlResourcesJson, n => Type.GetType(n)).CreateRegistry();
        // Builds a manifest with no capabilities, so only control-grant rules apply.
        string Grants(params string[] g) => "{ 'manifestVersion': 1, 'capabilities': [], 'controlGrants': [ " + string.Join(", ", g) + " ] }";
        const string Crud = "'Read', 'Create', 'Update', 'Delete'";
        // Builds policy-store grant ps in Actor tenant mode. extras are appended after purpose.
        string Store(string actions, string extras = "") => "{ 'name': 'ps', 'entityKey': 'DataAccessPolicyStore', 'actions': [" + actions +
            "], 'tenantMode': 'Actor', 'purpose': 'p'" + extras + " }";
        // The policy store needs exactly Read, Create, Update and Delete; the unknown action
        // Restore also reports ActionUnsupported. On other grants, the Delete action and
        // allowDelete are each refused alone but pass together, and allowReplace needs Update.
        var cases = new (string Json, string[] Codes)[]
        {
            (Grants(Store(Crud)), Array.Empty<string>()),
            (Grants(Store("'Read', 'Create', 'Update'")), new[] { "PolicyStoreActionsInvalid" }),
            (Grants(Store(Crud + ", 'Restore'")), new[] { "ActionUnsupported", "PolicyStoreActionsInvalid" }),
            (Grants(Grant("g", "'Read', 'Delete'", "Actor")), new[] { "ActionUnsupported" }),
            (Grants(Grant("g", "'Read'", "Actor", ", 'allowDelete': true")), new[] { "ActionUnsupported" }),
            (Grants(Grant("g", "'Read'", "Actor", ", 'allowReplace': true")), new[] { "ReplaceWithoutUpdate" }),
            (Grants(Grant("g", "'Read', 'Update', 'Delete'", "Actor", ", 'allowReplace': true, 'allowDelete': true")), Array.Empty<string>()),
            (Grants(Grant("g", "'Read'", "actor")), new[] { "TenantModeMissing" }),
            (Grants(Store(Crud).Replace("'tenantMode': 'Actor', ", "")), new[] { "TenantModeMissing" }),
            (Grants(Grant("g", "'Read'", "Fixed")), new[] { "FixedTenantInvalid" }),
            (Grants(Grant("g", "'Read'", "Fixed", ", 'fixedTenantId': ' t1'")), new[] { "FixedTenantInvalid" }),
            (Grants(Grant("g", "'Read'", "AnyRegistered", ", 'fixedTenantId': 't1'")), new[] { "FixedTenantInvalid" }),
            (Grants(Grant("g", "'Read'", "Actor", ", 'maxReadResults': 0, 'readFields': ['$a', 'b', 'b']")),
                new[] { "MaxReadResultsInvalid", "ReadFieldInvalid", "ReadFieldInvalid" }),
            (Grants(Grant("g", "'Read'", "Actor", ", 'readFields': []")), new[] { "ReadFieldInvalid" }),
            (Grants(Grant("g", "'Read'", "Actor").Replace("JobRecord", "SalesOrder")), new[] { "NotControlResource" }),
            (Grants(Grant("g", "'Read'", "Actor"), Grant("G", "'Read'", "Fixed", ", 'fixedTenantId': 't1'")), new[] { "NameDuplicate" }),
            (Grants(Grant("c1", "'Read'", "Actor")).Replace("[]", "[ { 'name': 'C1', 'purpose': 'p', 'allowedTenants': ['t'] } ]"),
                new[] { "NameDuplicate" }),
        };
        foreach (var (json, codes) in cases)
            Assert.True(codes.SequenceEqual(Codes(json, resources)), json + " => " + string.Join(",", Codes(json, resources)));
        // The same policy-store grant that passes above reports ActorProviderMissing once no actor
        // provider is available.
        Assert.Equal(new[] { "ActorProviderMissing" }, Codes(Grants(Store(Crud)), resources, actorProvider: false));
    }

    // ---- service access

    [Fact]
    public async Task ServiceScopeWaivesRowAclAndFieldPolicyUntilDisposedAndIsAudited()
    {
        // The export capability waives both row ACL and field policy for Read and Update on
        // SalesOrder.
        var f = new GatewayFixture(ExportCapability(", 'waiveRowAcl': true, 'waiveFieldPolicy': true"));
        await f.GrantAsync(hidden: "Secret");
        // The row is written straight to the collection, so it carries no ACL arrays, and Secret
        // is listed as hidden in the fixture's policy.
        await f.Orders.InsertOneAsync(new SalesOrder { Id = "o1", Title = "no acl", Secret = "s" });
        f.Actors.Actor = Svc(f);

        // Outside the scope, the ACL-less row does not match. Inside it, the row comes back with
        // Secret readable. Once the scope is disposed, the row is hidden again.
        Assert.Empty(await FindAll(f.Gateway));
        using (f.Runtime.ServiceAccess.Enter("export", "audit run"))
            Assert.Equal("s", Assert.Single(await FindAll(f.Gateway)).Secret);
        Assert.Empty(await FindAll(f.Gateway));

        // Swaps the actor in, then returns the code that Enter throws at once.
        DenyCode Refused(ActorContext actor, string name)
        {
            f.Actors.Actor = actor;
            return Assert.Throws<DataAccessDeniedException>(() => f.Runtime.ServiceAccess.Enter(name)).Code;
        }
        // An unknown capability and a user not listed in allowedServiceUsers both give
        // CapabilityRequired. An unauthenticated actor gives NoActor.
        Assert.Equal(new[] { DenyCode.CapabilityRequired, DenyCode.NoActor, DenyCode.CapabilityRequired }, new[]
        {
            Refused(Svc(f), "nope"), Refused(ActorContext.Unauthenticated(f.Tenant), "export"),
            Refused(new ActorContext("u1", f.Tenant, new[] { GatewayFixture.Role }), "export"),
        });

        // Each Enter attempt, allowed or refused, leaves a Capability.Enter entry. The allowed one
        // records the user and the purpose given to Enter.
        var entries = f.Audit.Entries.Where(e => e.OperationKind == "Capability.Enter").ToList();
        Assert.Equal(new[] { "Allowed", "Denied:CapabilityRequired", "Denied:NoActor", "Denied:CapabilityRequired" },
            entries.Select(e => e.Outcome));
        Assert.Equal(("svc", "audit run"), (entries[0].UserId, entries[0].Purpose));
        // The find made inside the scope is audited under the capability's name.
        Assert.Equal("Allowed", f.Audit.Entries.Single(e => e.CapabilityName == "export" && e.OperationKind == "FindOperation").Outcome);
    }

    [Fact]
    public async Task ServiceScopeMayNameATenantTheCapabilityAllows()
    {
        var other = new GatewayFixture();
        await other.GrantAsync();
        await other.Orders.InsertOneAsync(new SalesOrder { Id = "x1", Title = "theirs" });
        // The export capability lists the other fixture's tenant in allowedTenants.
        var g = new GatewayFixture(ExportCapability(", 'waiveRowAcl': true, 'waiveFieldPolicy': true",
            tenants: $", 'allowedTenants': ['{other.Tenant}']"));
        g.Actors.Actor = Svc(g);
        var there = ResourceRef.For<SalesOrder>(tenantOverride: other.Tenant);

        // Outside a scope, naming another tenant is refused even for the service user.
        Assert.Equal(DenyCode.TenantNotPermitted,
            (await Assert.ThrowsAsync<DataAccessDeniedException>(() => FindAll(g.Gateway, there))).Code);
        // Inside the scope, the other tenant's row is returned.
        using (g.Runtime.ServiceAccess.Enter("export"))
            Assert.Equal("theirs", Assert.Single(await FindAll(g.Gateway, there)).Title);
    }

    [Fact]
    public async Task CapabilityWaivesOnlyGrantedActionsInItsTenantsOneCapabilityAtATime()
    {
        // export grants only Read, with the row ACL waived. other has no grants and is limited to
        // t-other.
        var f = new GatewayFixture(Capability("""
            { "name": "export", "purpose": "p", "allowedServiceUsers": ["svc"],
              "grants": [ { "entityKey": "SalesOrder", "actions": ["Read"], "waiveRowAcl": true } ] },
            { "name": "other", "purpose": "p", "allowedServiceUsers": ["svc"], "allowedTenants": ["t-other"] }
            """));
        await f.GrantAsync();
        await f.Orders.InsertOneAsync(new SalesOrder { Id = "o1", Title = "no acl" });
        f.Actors.Actor = Svc(f);
        var sa = f.Runtime.ServiceAccess;

        using (sa.Enter("export"))
        {
            // Delete is not among the granted actions, so no waiver applies to it. The ACL-less
            // row is not matched, zero rows are deleted, and the raw count afterwards confirms the
            // row survived.
            Assert.Equal(0, await f.Gateway.ExecuteAuthorizedAsync(
                new DeleteOperation<SalesOrder>(Orders, Builders<SalesOrder>.Filter.Empty, many: true)));
            // t-other is not in export's tenants, so the override is refused inside the scope.
            Assert.Equal(DenyCode.TenantNotPermitted, (await Assert.ThrowsAsync<DataAccessDeniedException>(() =>
                FindAll(f.Gateway, ResourceRef.For<SalesOrder>(tenantOverride: "t-other")))).Code);
            // Entering a different capability while export is active is refused.
            Assert.Equal(DenyCode.CapabilityRequired, Assert.Throws<DataAccessDeniedException>(() => sa.Enter("other")).Code);
            // Entering export again and disposing that inner scope leaves the outer scope in
            // force.
            sa.Enter("export", "inner").Dispose();
            Assert.Single(await FindAll(f.Gateway));
        }
        Assert.Empty(await FindAll(f.Gateway));
        Assert.Equal(1, await f.Orders.CountDocumentsAsync(Builders<SalesOrder>.Filter.Empty));
    }

    // ---- control plane

    private const string ControlResourcesJson = """
        { "manifestVersion": 1, "resources": [
          { "entityKey": "SalesOrder", "policyScope": "sales", "collectionName": "orders",
            "clrType": "ObvaRen.Data.Authorization.Tests.Support.SalesOrder",
            "softDeleteField": "IsMarkedToDelete", "hasRowAcl": true, "isControlResource": false },
          { "entityKey": "JobRecord", "policyScope": "ops", "collectionName": "jobs",
            "clrType": "ObvaRen.Data.Authorization.Tests.ControlTests+JobRecord",
            "softDeleteField": "Deleted", "hasRowAcl": false, "isControlResource": true } ] }
        """;

    /// <summary>A host whose registry also holds the control resource JobRecord.</summary>
    private sealed class ControlHost
    {
        public ControlHost()
        {
            // Twelve hex characters of a new Guid give each host its own tenant, and so its own
            // database.
            Tenant = "t" + Guid.NewGuid().ToString("N")[..12];
            Actors.Actor = new ActorContext("u1", Tenant, new[] { GatewayFixture.Role });
            var resources = ResourceManifestLoader.Parse(ControlResourcesJson, n => Type.GetType(n)).CreateRegistry();
            // jobs gives full CRUD in the actor's tenant, with replace and delete, capped at 3
            // rows per read. jobs.fixed reads only State in this host's tenant. jobs.any reads in
            // any named tenant. policies opens the policy store.
            var grants = string.Join(", ",
                Grant("jobs", "'Read', 'Create', 'Update', 'Delete'", "Actor", ", 'allowReplace': true, 'allowDelete': true, 'maxReadResults': 3"),
                Grant("jobs.fixed", "'Read'", "Fixed", $", 'fixedTenantId': '{Tenant}', 'readFields': ['State']"),
                Grant("jobs.any", "'Read'", "AnyRegistered"),
                "{ 'name': 'policies', 'entityKey': 'DataAccessPolicyStore', 'actions': ['Read', 'Create', 'Update', 'Delete'], 'tenantMode': 'Actor', 'purpose': 'p' }");
            var manifest = ("{ 'manifestVersion': 1, 'capabilities': [], 'controlGrants': [ " + grants + " ] }").Replace('\'', '"');
            // The runtime shares GatewayFixture's client and database naming, so Jobs below
            // reaches the same database directly.
            Runtime = new DataAccessRuntime(GatewayFixture.Client, GatewayFixture.DatabaseName, resources,
                CapabilityManifest.Parse(manifest, new CapabilityManifestOptions { Resources = resources }),
                Actors, new FixedAclSettings(), audit: Audit);
        }

        public string Tenant { get; }
        public SettableActor Actors { get; } = new();
        public InMemoryAuditSink Audit { get; } = new(100);
        public DataAccessRuntime Runtime { get; }
        public IControlPlane Control => Runtime.ControlPlane;
        /// <summary>
        /// Reaches the jobs collection directly, bypassing every grant. Tests use it to seed rows
        /// and to check what was stored.
        /// </summary>
        public IMongoCollection<JobRecord> Jobs =>
            GatewayFixture.Client.GetDatabase(GatewayFixture.DatabaseName(Tenant)).GetCollection<JobRecord>("jobs");
    }

    /// <summary>
    /// Builds a control grant on JobRecord. The doubled braces are literal braces in the
    /// interpolated string.
    /// </summary>
    private static string Grant(string name, string actions, string mode, string extras = "") =>
        $"{{ 'name': '{name}', 'entityKey': 'JobRecord', 'actions': [{actions}], " +
        $"'tenantMode': '{mode}', 'purpose': 'jobs'{extras} }}";

    private static readonly FilterDefinition<JobRecord> AllJobs = Builders<JobRecord>.Filter.Empty;
    private static FilterDefinition<JobRecord> Job(string id) => Builders<JobRecord>.Filter.Eq(j => j.Id, id);

    [Fact]
    public async Task ControlPlaneReadsAndWritesUnderTheGrantAndAuditsEachCall()
    {
        var h = new ControlHost();
        var c = h.Control;
        // GrantNames lists every control grant in the manifest.
        Assert.Equal(new[] { "jobs", "jobs.any", "jobs.fixed", "policies" }, c.GrantNames.OrderBy(n => n, StringComparer.Ordinal));
        foreach (var id in new[] { "a", "b", "c" })
            await c.InsertAsync("jobs", new JobRecord { Id = id, State = "new" });
        // Written directly with Deleted set, this row is hidden from every control-plane read
        // below.
        await h.Jobs.InsertOneAsync(new JobRecord { Id = "gone", Deleted = true });

        // The count is 3, not 4, because the soft-deleted row is left out.
        Assert.Equal(3, await c.CountAsync("jobs", AllJobs));
        Assert.Equal("new", (await c.ReadOneAsync("jobs", Job("a")))!.State);
        Assert.Null(await c.ReadOneAsync("jobs", Job("gone")));
        Assert.Equal(2, (await c.ReadManyAsync("jobs", AllJobs, limit: 2)).Count);
        // The descending order is c, b, a. Skipping 1 and taking 2 yields b then a, while Total
        // still counts all 3 matching rows.
        var page = await c.ReadPageAsync("jobs", AllJobs, Builders<JobRecord>.Sort.Descending(j => j.Id), 1, 2);
        Assert.Equal("b,a/3", string.Join(",", page.Rows.Select(r => r.Id)) + "/" + page.Total);

        var one = await c.UpdateOneAsync("jobs", Job("a"), Builders<JobRecord>.Update.Set(j => j.State, "done"));
        // UpdateMany matches only the three live rows. The replacement of b sets Runs back to 0,
        // because the new JobRecord carries the default.
        var many = await c.UpdateManyAsync("jobs", AllJobs, Builders<JobRecord>.Update.Inc(j => j.Runs, 1));
        var replaced = await c.ReplaceOneAsync("jobs", Job("b"), new JobRecord { Id = "b", State = "replaced" });
        Assert.Equal(new long[] { 1, 1, 3, 3, 1, 1 },
            new[] { one.Matched, one.Modified, many.Matched, many.Modified, replaced.Matched, replaced.Modified });
        // The deleted row disappears from the raw listing. Runs shows a at 1 after the increment,
        // b at 0 after its replacement, and the soft-deleted row untouched.
        Assert.Equal(1, await c.DeleteManyAsync("jobs", Job("c")));
        var stored = await h.Jobs.Find(Builders<JobRecord>.Filter.Empty).SortBy(j => j.Id).ToListAsync();
        Assert.Equal(new[] { "a:done:1", "b:replaced:0", "gone::0" }, stored.Select(j => $"{j.Id}:{j.State}:{j.Runs}"));

        var store = c.GetPolicyStore("policies");
        // The host's new tenant has no active policy version for scope sales.
        Assert.False((await store.GetPointerAsync(h.Tenant, "sales")).HasActiveVersion);

        var allowed = h.Audit.Entries.Where(e => e.Outcome == "Allowed").ToList();
        // 13 allowed entries: three inserts, one count, two ReadOne calls, ReadMany, ReadPage,
        // UpdateOne, UpdateMany, Replace, Delete and the store opening. The pointer read adds no
        // entry after it.
        Assert.Equal(13, allowed.Count);
        Assert.All(allowed.Where(e => e.CapabilityName == "jobs"), e => Assert.Equal(("u1", h.Tenant), (e.UserId, e.TenantId)));
        Assert.Equal("Control.OpenPolicyStore", allowed[^1].OperationKind);
    }

    [Fact]
    public async Task ControlPlaneTenantModesLimitsAndDenials()
    {
        var h = new ControlHost();
        var c = h.Control;
        // Every row stores Runs 2, so a 0 read back through a grant shows a field that was not
        // returned.
        await h.Jobs.InsertManyAsync(new[] { "a", "b", "c", "d" }.Select(id => new JobRecord { Id = id, State = "s", Runs = 2 }));

        var fixedRows = await c.ReadManyAsync("jobs.fixed", Job("a"));
        // jobs.fixed returns only State, so Runs keeps the C# default of 0.
        Assert.Equal(("s", 0), (fixedRows[0].State, fixedRows[0].Runs));
        // jobs.any needs the tenant named on each call.
        Assert.Equal("a", (await c.ReadOneAsync("jobs.any", Job("a"), tenantId: h.Tenant))!.Id);
        h.Actors.Actor = ActorContext.Unauthenticated();
        // The fixed-tenant grant still works with no authenticated actor.
        Assert.Equal(4, await c.CountAsync("jobs.fixed", AllJobs));

        async Task<DenyCode> Denied(Func<Task> call) => (await Assert.ThrowsAsync<DataAccessDeniedException>(call)).Code;
        // Actor mode needs an authenticated actor.
        Assert.Equal(DenyCode.NoActor, await Denied(() => c.CountAsync("jobs", AllJobs)));
        h.Actors.Actor = new ActorContext("u1", h.Tenant, new[] { GatewayFixture.Role });
        // Naming a tenant other than the actor's under Actor mode is refused, and so is a tenant
        // other than the pinned one under Fixed. AnyRegistered with no tenant named is refused
        // too.
        Assert.Equal(DenyCode.TenantNotPermitted, await Denied(() => c.CountAsync("jobs", AllJobs, tenantId: "elsewhere")));
        Assert.Equal(DenyCode.TenantNotPermitted, await Denied(() => c.CountAsync("jobs.fixed", AllJobs, tenantId: "elsewhere")));
        Assert.Equal(DenyCode.TenantNotPermitted, await Denied(() => c.CountAsync("jobs.any", AllJobs)));
        // With maxReadResults 3, a read without a limit and a limit of 4 are both refused, and so
        // is a page taking 4.
        Assert.Equal(DenyCode.InvalidPlan, await Denied(() => c.ReadManyAsync("jobs", AllJobs)));
        Assert.Equal(DenyCode.InvalidPlan, await Denied(() => c.ReadManyAsync("jobs", AllJobs, limit: 4)));
        Assert.Equal(DenyCode.InvalidPlan, await Denied(() => c.ReadPageAsync("jobs", AllJobs, Builders<JobRecord>.Sort.Ascending(j => j.Id), 0, 4)));
        // An unknown grant, a write through a read-only grant, and row operations through the
        // policy-store grant are each refused with CapabilityRequired.
        Assert.Equal(DenyCode.CapabilityRequired, await Denied(() => c.CountAsync("nope", AllJobs)));
        Assert.Equal(DenyCode.CapabilityRequired, await Denied(() => c.InsertAsync("jobs.fixed", new JobRecord { Id = "x" })));
        Assert.Equal(DenyCode.CapabilityRequired, await Denied(() => c.CountAsync("policies", AllJobs)));
        // GetPolicyStore throws at once when the named grant is not a policy-store grant.
        Assert.Equal(DenyCode.CapabilityRequired, Assert.Throws<DataAccessDeniedException>(() => c.GetPolicyStore("jobs")).Code);

        // 11 denials: the NoActor count, three tenant refusals, three limit refusals and four
        // grant refusals, each audited.
        Assert.Equal(11, h.Audit.Entries.Count(e => e.Outcome.StartsWith("Denied:")));
        // The first entry, from the jobs.fixed read made while u1 was the actor, is recorded under
        // a user named after the grant rather than the actor.
        Assert.Equal(("control:jobs.fixed", h.Tenant), (h.Audit.Entries[0].UserId, h.Audit.Entries[0].TenantId));
    }

    // ---- ACL stamping

    private sealed class CountingSettings : IAclSettingsSource
    {
        /// <summary>
        /// Loads counts every settings request, so the tests can tell cache hits from reloads.
        /// </summary>
        public int Loads;
        /// <summary>
        /// Settings is a mutable field, so a test can change the tokens or set it to null between
        /// stamps. OWNERROLE, OWNER, PERSON and regex_^cl are tokens the stamper expands, and
        /// auditor and boss are stored as written.
        /// </summary>
        public AclPermissionSettings Settings = new()
        {
            RolesAllowedToRead = new[] { "OWNERROLE", "auditor" }, IdsAllowedToRead = new[] { "OWNER", "PERSON" },
            RolesAllowedToUpdate = new[] { "regex_^cl" }, IdsAllowedToUpdate = new[] { "OWNER" }, RolesAllowedToDelete = new[] { "boss" },
        };

        public Task<AclPermissionSettings> GetSettingsAsync(string tenantId, string entityName, CancellationToken ct)
        {
            Loads++;
            return Task.FromResult(Settings);
        }
    }

    private sealed class Persons : IPersonUserResolver
    {
        /// <summary>
        /// Keeps every id the stamper asked about and answers each with user- plus that id.
        /// </summary>
        public List<string> Asked = new();

        public Task<IReadOnlyCollection<string>> ResolveUserIdsAsync(string tenantId, IReadOnlyCollection<string> ids, CancellationToken ct)
        {
            Asked.AddRange(ids);
            return Task.FromResult<IReadOnlyCollection<string>>(ids.Select(p => "user-" + p).ToArray());
        }
    }

    /// <summary>
    /// The admin role sits among Clerk's roles, and the stamping results show it is not copied into
    /// the ACL.
    /// </summary>
    private static readonly ActorContext Clerk = new("u1", "t1", new[] { "clerk", "admin", "sales" });

    /// <summary>
    /// Joins the six ACL arrays in a fixed order with " | ". Each one must be non-null after
    /// stamping; an empty array shows as an empty segment.
    /// </summary>
    private static string Acl(CaseNote n) => string.Join(" | ", new[]
    {
        n.RolesAllowedToRead, n.IdsAllowedToRead, n.RolesAllowedToUpdate, n.IdsAllowedToUpdate,
        n.RolesAllowedToDelete, n.IdsAllowedToDelete,
    }.Select(v => string.Join(",", v!)));

    [Fact]
    public async Task StampingFillsTheSixFieldsFromSettingsTokensExtrasAndPersonsWithCachedSettings()
    {
        var settings = new CountingSettings();
        var persons = new Persons();
        var service = new AclStampingService(settings, persons, new AclStampingOptions
        {
            ExtrasProvider = (_, _) => new AclStampExtras { ExtraIdsAllowedToDelete = new[] { "u9" } },
        });

        // OWNERROLE becomes the actor's roles clerk and sales, without admin. regex_^cl keeps
        // clerk. OWNER becomes u1 and PERSON becomes user-p1. The extras provider adds u9 to the
        // delete ids.
        var note = await service.StampAsync(new CaseNote { PersonId = "p1" }, Clerk, "t1", default);
        Assert.Equal("clerk,sales,auditor | u1,user-p1 | clerk | u1 | boss | u9", Acl(note));
        Assert.Equal(new[] { "p1" }, persons.Asked);

        await service.StampAsync(new CaseNote(), Clerk, "t1", default);
        // The second stamp for tenant t1 is served from the cache, so settings are loaded once and
        // one entry is cached.
        Assert.Equal((1, 1), (settings.Loads, service.CachedSettingsCount));
        // InvalidateSettings drops t1's entry, so the next stamp loads again.
        service.InvalidateSettings("t1");
        await service.StampAsync(new CaseNote(), Clerk, "t1", default);
        Assert.Equal(2, settings.Loads);

        var plain = new object();
        // An object with none of the ACL fields is refused, unless allowNoAcl is passed. In that
        // case the same instance comes back untouched.
        Assert.Equal(DenyCode.NoApplicablePolicy, (await Assert.ThrowsAsync<DataAccessDeniedException>(() =>
            service.StampAsync(plain, Clerk, "t1", default))).Code);
        Assert.Same(plain, await service.StampAsync(plain, Clerk, "t1", allowNoAcl: true, default));
    }

    // ---- ACL maintenance

    private const string AclFixCapability = """
        { "name": "acl-fix", "purpose": "repair", "allowedServiceUsers": ["u1"],
          "grants": [ { "entityKey": "SalesOrder", "actions": ["Read", "Update"], "allowAclMaintenance": true } ] }
        """;

    [Fact]
    public async Task AclMaintenanceEditsMatchingRowsOnlyUnderAMaintenanceCapability()
    {
        var f = new GatewayFixture(Capability(AclFixCapability));
        // RolesAllowedToRead, IdsAllowedToRead and RolesAllowedToDelete are passed to the fixture
        // as hidden, yet the edits below change them.
        await f.GrantAsync(hidden: new[] { "RolesAllowedToRead", "IdsAllowedToRead", "RolesAllowedToDelete" });
        var clerk = new[] { GatewayFixture.Role };
        // o1 and o2 match the Amount filter and o3 does not. Only o1 starts with read ACL values.
        await f.Orders.InsertManyAsync(new[]
        {
            new SalesOrder { Id = "o1", Amount = 5, RolesAllowedToUpdate = clerk, IdsAllowedToRead = new[] { "a", "c" }, RolesAllowedToRead = new[] { "x", "y" } },
            new SalesOrder { Id = "o2", Amount = 5, RolesAllowedToUpdate = clerk },
            new SalesOrder { Id = "o3", Amount = 0, RolesAllowedToUpdate = clerk },
        });
        var request = AclMaintenanceRequest.For(Orders, Builders<SalesOrder>.Filter.Gt(o => o.Amount, 0), new[]
        {
            AclEdit.Add(AclField.IdsAllowedToRead, "c", "d"),
            AclEdit.Remove(AclField.RolesAllowedToRead, "x"),
            AclEdit.Replace(AclField.RolesAllowedToDelete, "boss"),
        }, "ticket 42");

        // Without a capability that allows ACL maintenance, the request is refused.
        Assert.Equal(DenyCode.NoApplicablePolicy, (await Assert.ThrowsAsync<DataAccessDeniedException>(() =>
            f.Runtime.AclMaintenance.ApplyAsync(request))).Code);
        AclMaintenanceOutcome first, again;
        using (f.Runtime.ServiceAccess.Enter("acl-fix"))
        {
            first = await f.Runtime.AclMaintenance.ApplyAsync(request);
            again = await f.Runtime.AclMaintenance.ApplyAsync(request);
        }
        // The first apply matches and modifies o1 and o2. The second matches them again but
        // modifies nothing, because adding present values, removing absent ones and replacing with
        // the same list change no row.
        Assert.Equal((2L, 2L, 0L, 2L, 0L), (first.Matched, first.Modified, first.Skipped, again.Matched, again.Modified));
        var rows = await f.Orders.Find(Builders<SalesOrder>.Filter.Empty).SortBy(o => o.Id).ToListAsync();
        // For o1, removing x from x,y leaves y; adding c,d to a,c gives a,c,d with no second c;
        // delete roles become boss. o2 gains c,d and boss. Both record u1 as LastUpdatedBy, while
        // o3 keeps empty arrays and no updater.
        Assert.Equal(new[] { "y/a,c,d/boss/u1", "/c,d/boss/u1", "//" }, rows.Select(o =>
            $"{string.Join(",", o.RolesAllowedToRead ?? [])}/{string.Join(",", o.IdsAllowedToRead ?? [])}/" +
            $"{string.Join(",", o.RolesAllowedToDelete ?? [])}{(o.LastUpdatedBy is null ? "" : "/" + o.LastUpdatedBy)}"));
    }

    [Fact]
    public async Task StampingResolvesPersonsByTokenWithUserIdFirstAndFailsClosedWithADiagnostic()
    {
        var settings = new CountingSettings();
        // The settings name both RECIPIENTS and PERSON for the read ids.
        settings.Settings.IdsAllowedToRead = new[] { "RECIPIENTS", "PERSON" };
        var persons = new Persons();
        var diagnostics = new List<AclStampingDiagnostic>();
        // A zero TTL reloads settings on every stamp. PersonUsersCanUpdate adds the person's users
        // to the update ids, and the extras provider adds person q1 on every stamp.
        var options = new AclStampingOptions
        {
            SettingsCacheTtl = TimeSpan.Zero, PersonUsersCanUpdate = true, OnDiagnostic = diagnostics.Add,
            ExtrasProvider = (_, _) => new AclStampExtras { AdditionalPersonIds = new[] { "q1" } },
        };
        var service = new AclStampingService(settings, persons, options);
        var actor = new ActorContext("u1", "t1", new[] { "Admin", "clerk" });

        var person = await service.StampAsync(new CaseNote { PersonId = "p1", Recipients = new() { "r1" } }, actor, "t1", default);
        // With a PersonId present, only p1 is resolved and recipient r1 is not. The read ids hold
        // user-p1, u1 and the extra user-q1, and the update ids gain user-p1.
        Assert.Equal("clerk,auditor | user-p1,u1,user-q1 | clerk | u1,user-p1 | boss | ", Acl(person));
        settings.Settings.IdsAllowedToRead = new[] { "RECIPIENTS" };
        // With only RECIPIENTS, the recipients are resolved with duplicates removed, so r1, r2, r1
        // gives user-r1 and user-r2.
        var recipients = await service.StampAsync(new CaseNote { PersonId = "p1", Recipients = new() { "r1", "r2", "r1" } }, actor, "t1", default);
        Assert.Equal("user-r1,user-r2,u1,user-q1", string.Join(",", recipients.IdsAllowedToRead!));
        persons.Asked.Clear();
        // The stamper takes UserId owner9 as is, so it only asks the resolver about q1.
        var owned = await service.StampAsync(new OwnedNote { UserId = "owner9", PersonId = "p1" }, actor, "t1", default);
        Assert.Equal("owner9,u1,user-q1", string.Join(",", owned.IdsAllowedToRead!));
        Assert.Equal(new[] { "q1" }, persons.Asked);
        Assert.Empty(diagnostics);

        // With no person resolver, the read ids are left empty, not even holding u1, and a single
        // diagnostic starting with PersonResolutionFailed is raised.
        var failing = new AclStampingService(settings, null, options);
        var unresolved = await failing.StampAsync(new CaseNote { Recipients = new() { "r1" } }, actor, "t1", default);
        Assert.Equal("clerk,auditor |  | clerk | u1 | boss | ", Acl(unresolved));
        Assert.StartsWith("PersonResolutionFailed", Assert.Single(diagnostics).Messages[0]);
    }

    [Fact]
    public async Task StampingRefusesClientAclIncompleteTypesAndMissingSettingsAndReloadsAfterTtl()
    {
        var settings = new CountingSettings();
        var clock = new TestClock();
        var service = new AclStampingService(settings, new Persons(),
            new AclStampingOptions { SettingsCacheTtl = TimeSpan.FromMinutes(1) }, clock);
        async Task<DenyCode> Refused(object entity) =>
            (await Assert.ThrowsAsync<DataAccessDeniedException>(() => service.StampAsync(entity, Clerk, "t1", default))).Code;

        var forged = new CaseNote { RolesAllowedToRead = new[] { "everyone" } };
        // An entity that arrives with an ACL value already set is refused, and its array is left
        // as given.
        Assert.Equal(DenyCode.ProtectedMetadata, await Refused(forged));
        Assert.Equal(new[] { "everyone" }, forged.RolesAllowedToRead);
        Assert.Equal(DenyCode.NoApplicablePolicy, await Refused(new HalfNote()));
        Assert.Equal(DenyCode.NoActor, (await Assert.ThrowsAsync<DataAccessDeniedException>(() =>
            service.StampAsync(new CaseNote(), ActorContext.Unauthenticated("t1"), "t1", default))).Code);

        clock.UtcNow += TimeSpan.FromSeconds(59);
        await service.StampAsync(new CaseNote(), Clerk, "t1", default);
        // Settings were loaded once during the refusals above, at the starting time. At 59 seconds
        // they are still within the one-minute TTL and come from the cache.
        Assert.Equal(1, settings.Loads);
        // At 61 seconds the TTL has passed, so the null settings are fetched and the stamp is
        // refused with NoApplicablePolicy.
        clock.UtcNow += TimeSpan.FromSeconds(2);
        settings.Settings = null!;
        Assert.Equal(DenyCode.NoApplicablePolicy, await Refused(new CaseNote()));
        Assert.Equal(2, settings.Loads);
    }

    private sealed class TestClock : IClock
    {
        /// <summary>
        /// Starts at a fixed UTC instant, and tests move it forward by hand to cross the cache TTL.
        /// </summary>
        public DateTime UtcNow { get; set; } = new(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
