/*
 * Tests three parts of the authorization layer: manifest loading, drift checks and writing; the
 * row ACL filter, evaluator and validator; and the aggregation pipeline rewriter. Manifests are
 * built as single-quoted JSON text from the Res and Manifest helpers, and Valid is the base case
 * that most tests change by string replacement. The ACL tests run AclFilter output through the
 * local Matches and Operators interpreter, so one document set can be checked against the filter,
 * AclEvaluator and AclValidator together. The pipeline tests give PipelineRewriter a fake resolver
 * and ResolvedResource fixtures whose row predicates name their own collection, so each prepended
 * stage shows which source it came from.
 */
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using ObvaRen.Data.Authorization.Acl;
using ObvaRen.Data.Authorization.Analysis;
using ObvaRen.Data.Authorization.Gateway;
using Xunit;

namespace ObvaRen.Data.Authorization.Tests;

public class ManifestAclPipelineTests
{
    /// <summary>
    /// Entity bound to the "invoices" and "archive" resources; Secret is left out of the readable
    /// fields of Invoices, so any reference to it is expected to be denied.
    /// </summary>
    public class Invoice
    {
        /// <summary>
        /// Several auto-properties share a line; the shape matters only for the schema and for the
        /// manifest's clrType.
        /// </summary>
        public ObjectId Id { get; set; } public string? Name { get; set; } public string? Secret { get; set; }
        public decimal Amount { get; set; } public ObjectId CustomerId { get; set; }
    }

    /// <summary>
    /// Email is not granted on the Customers fixture, which the lookup tests rely on to trigger
    /// FieldNotPermitted through a join.
    /// </summary>
    public class Customer { public ObjectId Id { get; set; } public string? Name { get; set; } public string? Email { get; set; } }

    /// <summary>
    /// Full type names are what the manifest's clrType holds and what Resolve compares against.
    /// </summary>
    private static readonly string InvoiceType = typeof(Invoice).FullName!, CustomerType = typeof(Customer).FullName!;

    /// <summary>
    /// Resolver handed to the loader; any other name returns null, which the loader reports as an
    /// unresolved type rather than an error.
    /// </summary>
    private static Type? Resolve(string name) =>
        name == InvoiceType ? typeof(Invoice) : name == CustomerType ? typeof(Customer) : null;

    // Manifests are written with single quotes and turned into real JSON by Json().
    private static string Res(string key, string coll, string? clr, string extra = "") =>
        $"{{'entityKey':'{key}','policyScope':'billing','collectionName':'{coll}','clrType':{(clr == null ? "null" : $"'{clr}'")}," +
        $"'softDeleteField':'IsMarkedToDelete','hasRowAcl':true,'isControlResource':{(clr == null ? "true" : "false")}{extra}}}";

    /// <summary>
    /// Wraps resources in a version 1 envelope; several Rejections rows replace the literal
    /// "'repo'" and "'manifestVersion':1" text, so changing this wording breaks them.
    /// </summary>
    private static string Manifest(params string[] resources) =>
        "{'manifestVersion':1,'repo':'billing-app','resources':[" + string.Join(",", resources) + "]}";

    /// <summary>
    /// Swaps every single quote for a double quote, so no manifest value written through these
    /// helpers can contain an apostrophe.
    /// </summary>
    private static string Json(string quoted) => quoted.Replace('\'', '"');

    /// <summary>
    /// The resolver defaults to null, which leaves the loader unable to bind any clrType.
    /// </summary>
    private static ManifestLoadResult Parse(string quoted, Func<string, Type?>? resolver = null) =>
        ResourceManifestLoader.Parse(Json(quoted), resolver);

    /// <summary>
    /// Three resources: Invoice with alias invoices_v1, Customer, and Settings, whose null clrType
    /// makes Res mark it as a control resource.
    /// </summary>
    private static readonly string Valid = Manifest(
        Res("Invoice", "invoices", InvoiceType, ",'aliases':['invoices_v1']"),
        Res("Customer", "customers", CustomerType),
        Res("Settings", "settings", null));

    [Fact]
    public void LoadFile_WithResolver_BuildsRegistryResolvingByTypeCollectionAndAlias()
    {
        // A real file is written because LoadFile reads from disk; the directory is removed before
        // the asserts since the result is already in memory.
        var dir = Directory.CreateTempSubdirectory("manifest");
        var path = Path.Combine(dir.FullName, "resource-manifest.json");
        File.WriteAllText(path, Json(Valid));
        var loaded = ResourceManifestLoader.LoadFile(path, Resolve);
        dir.Delete(true);
        // Joining Issues into the message shows every loader complaint if validation fails.
        Assert.True(loaded.IsValid, string.Join("; ", loaded.Issues));

        var registry = loaded.CreateRegistry();
        // Resolution by alias: the typed ref with collection invoices_v1 maps back to the Invoice
        // entry and its main collection.
        Assert.True(registry.TryResolve(ResourceRef.For<Invoice>("invoices_v1"), "t1", out var byAlias));
        Assert.Equal(("Invoice", "invoices", typeof(Invoice)), (byAlias.EntityKey, byAlias.CollectionName, byAlias.ClrType));
        Assert.True(registry.TryResolve(ResourceRef.For<Customer>(), "t1", out var byType));
        Assert.Equal("customers", byType.CollectionName);
        // A collection-only ref resolves the untyped Settings entry.
        Assert.True(registry.TryResolve(ResourceRef.ForCollection("settings"), "t1", out var untyped));
        Assert.True(untyped.IsControlResource);
        Assert.True(registry.TryResolveCollection("invoices_v1", "t1", out var viaAlias));
        Assert.Equal("Invoice", viaAlias.EntityKey);
        // The Invoice type paired with the Customer collection does not resolve, so type and
        // collection must belong to the same entry.
        Assert.False(registry.TryResolve(ResourceRef.For<Invoice>("customers"), "t1", out _));
    }

    [Fact]
    public void Parse_WithoutResolver_RegistersUntypedEntriesButCannotBindTypes()
    {
        // A manifest holding only a control resource needs no types, so it is valid and builds a
        // registry without a resolver.
        var controlOnly = Parse(Manifest(Res("Settings", "settings", null)));
        Assert.True(controlOnly.IsValid);
        Assert.True(controlOnly.CreateRegistry().TryResolveCollection("settings", "t1", out var settings));
        Assert.Equal("Settings", settings.EntityKey);

        var typed = Parse(Valid);
        Assert.False(typed.HasErrors);
        // Typed entries without a resolver give no errors, yet building a registry throws
        // InvalidOperationException rather than ManifestValidationException.
        Assert.Throws<InvalidOperationException>(() => typed.CreateRegistry());
    }

    /// <summary>
    /// Each row is a minimal change to a valid manifest plus the expected error code. A repeated
    /// 'repo' key is a JSON syntax error, not an unknown field; a quoted 'true' is a type error; a
    /// system.-prefixed name and the policy rules collection are refused as collections; aliases
    /// may not equal another collection, appear on two resources or repeat; one collection may not
    /// sit in two policy scopes; and a null clrType is accepted only on control resources.
    /// </summary>
    public static TheoryData<string, string> Rejections => new()
    {
        { Valid.Replace("'repo'", "'owner':'x','repo'"), "Manifest.UnknownField" },
        { Valid.Replace("'hasRowAcl':true,", "'hasRowAcl':true,'tenant':1,"), "Resource.UnknownField" },
        { Valid.Replace("'repo'", "'repo':'a','repo'"), "Json.Syntax" },
        { Valid.Replace("'manifestVersion':1", "'manifestVersion':2"), "Manifest.Version" },
        { Valid.Replace("'hasRowAcl':true", "'hasRowAcl':'true'"), "Resource.Type" },
        { Manifest(Res("Invoice", "invoices", InvoiceType), Res("Invoice", "invoices2", CustomerType)), "Resource.DuplicateEntityKey" },
        { Manifest(Res("Invoice", "system.users", InvoiceType)), "Resource.CollectionName" },
        { Manifest(Res("Invoice", "DataAccessPolicyRules", InvoiceType)), "Resource.PolicyCollection" },
        { Manifest(Res("Invoice", "invoices", InvoiceType, ",'aliases':['customers']"), Res("Customer", "customers", CustomerType)), "Resource.AliasCollision" },
        { Manifest(Res("Invoice", "invoices", InvoiceType, ",'aliases':['old']"), Res("Customer", "customers", CustomerType, ",'aliases':['old']")), "Resource.AliasCollision" },
        { Manifest(Res("Invoice", "invoices", InvoiceType, ",'aliases':['old','old']")), "Resource.DuplicateAlias" },
        { Manifest(Res("Invoice", "invoices", InvoiceType), Res("Customer", "invoices", CustomerType).Replace("billing", "crm")), "Resource.CollectionScopeConflict" },
        { Manifest(Res("Invoice", "invoices", null).Replace("'isControlResource':true", "'isControlResource':false")), "Resource.ClrTypeRequired" },
    };

    [Theory]
    [MemberData(nameof(Rejections))]
    public void Parse_RejectsManifestRuleViolations(string manifest, string code)
    {
        // Resolve is passed so type binding succeeds and only the targeted rule can fail.
        var loaded = Parse(manifest, Resolve);
        Assert.Contains(loaded.Errors, i => i.Code == code);
        Assert.False(loaded.IsValid);
        // Any rule error makes CreateRegistry throw ManifestValidationException.
        Assert.Throws<ManifestValidationException>(() => loaded.CreateRegistry());
    }

    [Fact]
    public void Parse_UnresolvedClrType_IsReportedAndOnlyAllowedOnRequest()
    {
        // The Customer clrType becomes a name Resolve maps to null.
        var loaded = Parse(Valid.Replace(CustomerType, "Nowhere.Customer"), Resolve);
        // An unresolved type is not an error; it is listed in UnresolvedTypes with its entity key
        // and the type name as written.
        Assert.False(loaded.HasErrors);
        var unresolved = Assert.Single(loaded.UnresolvedTypes);
        Assert.Equal(("Customer", "Nowhere.Customer"), (unresolved.EntityKey, unresolved.ClrType));
        Assert.Throws<ManifestValidationException>(() => loaded.CreateRegistry());

        // With allowUnresolvedTypes the registry is built but leaves out the unresolved Customer
        // entry, while Invoice still resolves.
        var registry = loaded.CreateRegistry(allowUnresolvedTypes: true);
        Assert.False(registry.TryResolveCollection("customers", "t1", out _));
        Assert.True(registry.TryResolveCollection("invoices", "t1", out _));

        // A resolver that returns a different type for Invoice's name gives ClrTypeMismatch,
        // reported at that resource's clrType path.
        var wrong = Parse(Valid, n => n == InvoiceType ? typeof(Customer) : Resolve(n));
        Assert.Contains(wrong.Errors, i => i.Code == "Resource.ClrTypeMismatch" && i.Path == "$.resources[0].clrType");
    }

    [Fact]
    public void Writer_ToJson_RoundTripsThroughLoader()
    {
        // The sharedWith key is inserted before 'aliases', which only the Invoice entry has, so
        // only that resource gains sharedWith.
        var original = Parse(Valid.Replace("'aliases'", "'sharedWith':['crm-app'],'aliases'"), Resolve);
        Assert.True(original.IsValid, string.Join("; ", original.Issues));

        var json = ResourceManifestWriter.ToJson(original.Manifest);
        var reread = ResourceManifestLoader.Parse(json, Resolve);

        Assert.True(reread.IsValid, string.Join("; ", reread.Issues));
        // The output must be a fixed point: writing the reread manifest gives identical JSON.
        Assert.Equal(json, ResourceManifestWriter.ToJson(reread.Manifest));
        Assert.Equal(Describe(original.Manifest), Describe(reread.Manifest));
        // Registries from both manifests must hold the same entries in the same order.
        Assert.Equal(original.CreateRegistry().All.Select(r => (r.EntityKey, r.CollectionName, r.ClrType)),
            reread.CreateRegistry().All.Select(r => (r.EntityKey, r.CollectionName, r.ClrType)));
    }

    /// <summary>
    /// Flattens every resource field, including aliases and sharedWith, into one pipe-joined string
    /// so sequence equality compares the whole manifest.
    /// </summary>
    private static IEnumerable<string> Describe(ResourceManifest m) => m.Resources.Select(r => string.Join("|", r.EntityKey,
        r.PolicyScope, r.CollectionName, r.ClrType, r.SoftDeleteField, r.HasRowAcl, r.IsControlResource, string.Join(",", r.Aliases), string.Join(",", r.SharedWith)));

    /// <summary>
    /// Parses without a resolver, which is enough for drift checks on names like A.Invoice that
    /// match no class; the null-forgiving operator assumes parsing gave a manifest.
    /// </summary>
    private static ResourceManifest Parsed(string quoted) => Parse(quoted).Manifest!;

    [Fact]
    public void Drift_Compare_ReportsMismatchOnSharedCollection()
    {
        var a = Parsed(Valid);
        // Two parses of the same text produce no drift items at all.
        Assert.Empty(ManifestDrift.Compare(a, Parsed(Valid)).Items);

        var b = Parsed(Valid);
        // Only the soft-delete field of Invoice changes, so the one error is a Mismatch keyed by
        // the collection with both values.
        b.Resources[0].SoftDeleteField = "Deleted";
        var report = ManifestDrift.Compare(a, b);
        Assert.False(report.IsCompatible);
        var item = Assert.Single(report.Errors);
        Assert.Equal(("Mismatch", "invoices", "softDeleteField", "IsMarkedToDelete", "Deleted"),
            (item.Kind, item.Collection, item.Field, item.ValueA, item.ValueB));
    }

    [Fact]
    public void Drift_Compare_PairsRenamedTypesAndWarnsOnUndeclaredSharing()
    {
        // Same simple type name in another namespace pairs; the differing entity key then drifts.
        var a = Parsed(Manifest(Res("Invoice", "invoices", "A.Invoice")));
        // A.Invoice and B.Invoice pair by simple type name, so the differing entity keys show up
        // as an entityKey error.
        var item = Assert.Single(ManifestDrift.Compare(a, Parsed(Manifest(Res("BillingInvoice", "invoices", "B.Invoice")))).Errors);
        Assert.Equal(("entityKey", "Invoice", "BillingInvoice"), (item.Field, item.EntityKeyA, item.EntityKeyB));

        // Different scopes without declared sharing: one warning only.
        var report = ManifestDrift.Compare(a, Parsed(Manifest(Res("Invoice", "invoices", "C.Invoice")).Replace("billing", "crm")));
        Assert.True(report.IsCompatible);
        Assert.Equal("UndeclaredSameCollection", Assert.Single(report.Items).Kind);

        // A shared resource missing from the other manifest.
        var shared = Parsed(Manifest(Res("Invoice", "invoices", "A.Invoice", ",'sharedWith':['crm-app']")));
        // The other manifest has no invoices resource, so the shared Invoice entry is reported as
        // SharedButAbsent with no entity key on side B.
        var absent = ManifestDrift.Compare(shared, Parsed(Manifest(Res("Customer", "customers", "A.Customer"))));
        Assert.Contains(absent.Items, i => i.Kind == "SharedButAbsent" && i.EntityKeyA == "Invoice" && i.EntityKeyB == null);
    }

    [Fact]
    public void LegacyFieldUpdate_BuildsSetAndDropsRejectedKeysOnRequest()
    {
        // Mixes a nested list and dictionary, an enum, a byte array and keys the drop option is
        // expected to remove: TenantId, userRole and $where.
        var fields = new Dictionary<string, object?>
        {
            ["Name"] = "n", ["Lines"] = new List<object?> { 1, new Dictionary<string, object?> { ["Sku"] = "s" } },
            ["State"] = DayOfWeek.Tuesday, ["Blob"] = new byte[] { 1, 2 }, ["TenantId"] = "t2", ["userRole"] = "admin", ["$where"] = "1",
        };
        // Nested values become a BSON array and subdocument, the enum its integer value (Tuesday
        // is 2), and the byte array binary subtype 0; dropped keys are absent.
        Assert.Equal(BsonDocument.Parse("{ $set: { Name: 'n', Lines: [1, { Sku: 's' }], State: 2, Blob: BinData(0, 'AQI=') } }"),
            LegacyFieldUpdate.ToSetUpdate(fields, dropServerManagedKeys: true));
        // Without the drop option a TenantId key stays, and a null value is written as BSON null.
        Assert.Equal(BsonDocument.Parse("{ $set: { TenantId: null } }"),
            LegacyFieldUpdate.ToSetUpdate(new Dictionary<string, object?> { ["TenantId"] = null }));

        // The lowercase form of a server-managed key is still rejected.
        Assert.True(LegacyFieldUpdate.IsLegacyRejectedKey("lastupdatedby"));
        Assert.False(LegacyFieldUpdate.IsLegacyRejectedKey("Name"));
        // A map whose only key is Roles gives false with a null update instead of an empty $set.
        Assert.False(LegacyFieldUpdate.TryToSetUpdate(new Dictionary<string, object?> { ["Roles"] = 1 }, true, out var none));
        Assert.Null(none);
        // An empty map and an empty key both throw ArgumentException.
        Assert.Throws<ArgumentException>(() => LegacyFieldUpdate.ToSetUpdate(new Dictionary<string, object?>()));
        Assert.Throws<ArgumentException>(() => LegacyFieldUpdate.ToSetUpdate(new Dictionary<string, object?> { [""] = 1 }));

        object nested = "leaf";
        // Thirty-two list wrappings around a string still convert; one more level throws, which
        // fixes the nesting limit.
        for (var i = 0; i < 32; i++) nested = new List<object?> { nested };
        Assert.IsType<BsonArray>(LegacyFieldUpdate.ToBsonValue(nested));
        Assert.Throws<ArgumentException>(() => LegacyFieldUpdate.ToBsonValue(new List<object?> { nested }));
    }

    /// <summary>
    /// The padded " auditor " role tests that actor roles are matched after trimming.
    /// </summary>
    private static readonly ActorContext Alice = new("alice", "t1", new[] { "clerk", " auditor " });

    /// <summary>
    /// Under Read: 1 grants by role clerk; 2 by id alice; 3 holds auditor beside malformed entries;
    /// 4 has roles as a string; 5 has no role and another id; 6 pairs alice with a blank id; 7 has
    /// only a padded ' clerk' read role, which the actor's trimmed clerk does not match.
    /// </summary>
    private static readonly BsonDocument[] AclDocs =
    {
        BsonDocument.Parse("{ _id: 1, RolesAllowedToRead: ['clerk'] }"),
        BsonDocument.Parse("{ _id: 2, RolesAllowedToRead: ['boss'], IdsAllowedToRead: ['alice'] }"),
        BsonDocument.Parse("{ _id: 3, RolesAllowedToRead: ['auditor', 5, ''] }"),
        BsonDocument.Parse("{ _id: 4, RolesAllowedToRead: 'clerk', IdsAllowedToRead: null }"),
        BsonDocument.Parse("{ _id: 5, RolesAllowedToRead: [], IdsAllowedToRead: ['bob'] }"),
        BsonDocument.Parse("{ _id: 6, IdsAllowedToRead: ['alice', '  '] }"),
        BsonDocument.Parse("{ _id: 7, RolesAllowedToRead: [' clerk'], RolesAllowedToUpdate: ['clerk'] }"),
    };

    [Theory]
    [InlineData(false, new[] { 1, 2, 3, 6 })]
    [InlineData(true, new[] { 1, 2 })]
    public void AclFilter_AgreesWithEvaluatorAndValidator(bool strict, int[] expected)
    {
        // Strict mode drops 3 and 6, where a malformed entry sits beside the granting one; 4, 5
        // and 7 are never granted.
        var options = new AclFilterOptions(strict);
        var filter = AclFilter.Build(Alice, DataAction.Read, options);
        int Id(BsonDocument d) => d["_id"].AsInt32;

        // Evaluator and database filter must select the same documents, or in-memory checks and
        // queries would disagree.
        Assert.Equal(expected, AclDocs.Where(d => AclEvaluator.Grants(d, Alice, DataAction.Read, options)).Select(Id));
        Assert.Equal(expected, AclDocs.Where(d => Matches(d, filter)).Select(Id));
        // No grant where the classification says the document cannot grant anyone.
        Assert.Empty(AclDocs.Where(d => !AclValidator.ClassifyDocument(d, DataAction.Read).CanGrantAnyoneUnder(options))
            .Select(Id).Intersect(expected));
    }

    [Fact]
    public void AclFilter_AndEvaluator_DenyMissingActorAndHonourFieldMap()
    {
        var nobody = new ActorContext("ghost", "t1", new[] { "clerk" }, isAuthenticated: false);
        // An unauthenticated actor gets the match-nothing filter and no grant even on a document
        // listing its role.
        Assert.True(AclFilter.IsMatchNothing(AclFilter.Build(nobody, DataAction.Read)));
        Assert.False(AclEvaluator.Grants(AclDocs[0], nobody, DataAction.Read));
        // An empty actor id also yields the match-nothing filter.
        Assert.True(AclFilter.IsMatchNothing(AclFilter.Build(new ActorContext("", "t1", Array.Empty<string>()), DataAction.Read)));

        // Custom field names per action; Restore ids are read from IR.
        var map = new AclFieldMap("R", "I", "RU", "IU", "RD", "ID", idsRestore: "IR");
        var doc = BsonDocument.Parse("{ R: ['clerk'], RolesAllowedToRead: ['nobody'], ID: ['bob'], IR: ['alice'] }");
        Assert.True(AclEvaluator.Grants(doc, Alice, DataAction.Read, map));
        Assert.True(Matches(doc, AclFilter.Build(Alice, DataAction.Read, map)));
        // With the default map, R is ignored and RolesAllowedToRead lists only 'nobody', so the
        // same document is denied.
        Assert.False(AclEvaluator.Grants(doc, Alice, DataAction.Read));
        Assert.True(AclEvaluator.Grants(doc, Alice, DataAction.Restore, map));
        // Create has no ACL branch, so the evaluator throws ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => AclEvaluator.Grants(doc, Alice, DataAction.Create));
    }

    [Fact]
    public void AclValidator_ClassifiesEveryActionAndCountsEntries()
    {
        // Roles for Read hold three entries, two of them invalid (5 and ''); Update roles are a
        // string; nothing holds Restore fields.
        var doc = BsonDocument.Parse("{ RolesAllowedToRead: ['auditor', 5, ''], IdsAllowedToRead: ['alice'], RolesAllowedToUpdate: 'x'," +
                                     "  IdsAllowedToDelete: [], RolesAllowedToWrite: ['clerk'] }");
        var read = AclValidator.ClassifyDocument(doc, DataAction.Read);
        Assert.Equal((AclBranchStatus.MalformedEntries, 3, 2, 1),
            (read.Roles.Status, read.Roles.EntryCount, read.Roles.InvalidEntryCount, read.Roles.ValidEntryCount));
        Assert.Equal(AclBranchStatus.MalformedEntries, AclValidator.Classify(doc, DataAction.Read));
        // A branch with any valid entry can grant by default, but not under Strict options.
        Assert.True(read.Roles.CanGrant);
        Assert.False(read.Roles.CanGrantUnder(AclFilterOptions.Strict));
        // The document can still grant someone in strict mode through the valid IdsAllowedToRead
        // entry.
        Assert.True(read.CanGrantAnyoneStrict);

        var all = AclValidator.ClassifyAllActions(doc);
        // Only Read, Update, Delete and Restore are classified; Create and Write have no branches.
        Assert.Equal(new[] { DataAction.Read, DataAction.Update, DataAction.Delete, DataAction.Restore }, all.Keys);
        Assert.Equal((AclBranchStatus.WrongType, AclBranchStatus.Missing), (all[DataAction.Update].Overall, all[DataAction.Restore].Overall));
        // RolesAllowedToWrite is not a classifiable branch and is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => AclValidator.ClassifyBranch(doc, AclFields.RolesAllowedToWrite));
    }

    [Theory]
    [InlineData(null, AclBranchStatus.Missing)]
    [InlineData("null", AclBranchStatus.Null)]
    [InlineData("[]", AclBranchStatus.Empty)]
    [InlineData("{ a: 1 }", AclBranchStatus.WrongType)]
    [InlineData("[null]", AclBranchStatus.MalformedEntries)]
    [InlineData("['\\t ']", AclBranchStatus.MalformedEntries)]
    [InlineData("['x', 'y']", AclBranchStatus.Valid)]
    public void AclValidator_ClassifyValue(string? json, AclBranchStatus expected)
    {
        // A null json means the field is absent, while the text "null" is a BSON null; the two
        // classify differently.
        var value = json == null ? null : BsonDocument.Parse("{ v: " + json + " }")["v"];
        Assert.Equal(expected, AclValidator.ClassifyValue("IdsAllowedToRead", value!).Status);
        // For non-empty arrays the entry check must agree: every entry valid exactly when the
        // status is Valid.
        if (value is BsonArray { Count: > 0 } a) Assert.Equal(expected == AclBranchStatus.Valid, a.All(AclValidator.IsValidEntry));
    }

    [Theory]
    [InlineData("{ RolesAllowedToRead: ['a'], IdsAllowedToRead: 1 }", AclBranchStatus.Valid)]
    [InlineData("{ RolesAllowedToRead: null, IdsAllowedToRead: 1 }", AclBranchStatus.WrongType)]
    [InlineData("{ IdsAllowedToRead: null }", AclBranchStatus.Null)]
    [InlineData("{ IdsAllowedToRead: [] }", AclBranchStatus.Missing)]
    [InlineData("{ RolesAllowedToRead: [], IdsAllowedToRead: [] }", AclBranchStatus.Empty)]
    public void AclValidator_Overall_RanksStatusesBySeverity(string json, AclBranchStatus expected) =>
        Assert.Equal(expected, AclValidator.Classify(BsonDocument.Parse(json), DataAction.Read));

    /// <summary>In-memory evaluation of the filter shapes AclFilter emits.</summary>
    private static bool Matches(BsonDocument doc, BsonDocument filter) => filter.All(e => e.Name switch
    {
        "$or" => e.Value.AsBsonArray.Any(f => Matches(doc, f.AsBsonDocument)),
        "$nor" => !e.Value.AsBsonArray.Any(f => Matches(doc, f.AsBsonDocument)),
        _ => doc.TryGetValue(e.Name, out var v) && Operators(v, e.Value.AsBsonDocument),
    });

    /// <summary>
    /// $type tells only "array" from string; $in follows array containment like MongoDB; $not takes
    /// a regex or nested operators; any other operator throws so a new filter shape fails instead
    /// of silently matching.
    /// </summary>
    private static bool Operators(BsonValue v, BsonDocument ops) => ops.All(o => o.Name switch
    {
        "$type" => o.Value.AsString == "array" ? v.IsBsonArray : v.IsString,
        "$in" => o.Value.AsBsonArray.Any(x => v is BsonArray a ? a.Contains(x) : v.Equals(x)),
        "$elemMatch" => v is BsonArray a && a.Any(x => Operators(x, o.Value.AsBsonDocument)),
        "$not" => !(o.Value is BsonRegularExpression r
            ? v.IsString && Regex.IsMatch(v.AsString, r.Pattern, RegexOptions.ECMAScript)
            : Operators(v, o.Value.AsBsonDocument)),
        _ => throw new NotSupportedException(o.Name),
    });

    /// <summary>
    /// Finds a resource by collection name; the out value is null and the result false when nothing
    /// matches.
    /// </summary>
    private sealed class Resolver(params ResolvedResource[] resources) : IResourceResolver
    {
        public bool TryResolve(string collectionName, out ResolvedResource resource) =>
            (resource = resources.FirstOrDefault(r => r.Key.CollectionName == collectionName)!) != null;
    }

    /// <summary>
    /// Records each call as stage@source collection and denies with CapabilityRequired when built
    /// with false.
    /// </summary>
    private sealed class OutputAuthorizer(bool allow) : IOutputStageAuthorizer
    {
        public List<string> Calls { get; } = new();
        public void AuthorizeOutput(string stageName, BsonValue stageSpec, ResolvedResource source)
        {
            Calls.Add(stageName + "@" + source.Key.CollectionName);
            if (!allow) throw new DataAccessDeniedException(DenyCode.CapabilityRequired, "no output");
        }
    }

    /// <summary>
    /// Each fixture grants Read on the listed fields, allows or denies the entity, and uses a Read
    /// row predicate naming its own collection, null for other actions, so prepended stages show
    /// which source they belong to.
    /// </summary>
    private static ResolvedResource Resource<T>(string collection, bool readable, params string[] fields) => new(
        new ResourceKey("t1", "billing", typeof(T).Name, collection),
        EntitySchemaBuilder.Default.Build<T>(),
        new TestSchemas.Grants(fields.Select(f => "Read:" + f).ToArray()),
        _ => readable ? EntityDecision.Allow() : EntityDecision.Deny(DenyCode.ExplicitFalse),
        a => a == DataAction.Read ? new BsonDocument("IdsAllowedToRead", collection) : null);

    /// <summary>
    /// Invoices grants Name, Amount and CustomerId but not Secret; Customers grants only Name.
    /// </summary>
    private static readonly ResolvedResource Invoices = Resource<Invoice>("invoices", true, "Name", "Amount", "CustomerId");
    private static readonly ResolvedResource Customers = Resource<Customer>("customers", true, "Name");

    /// <summary>
    /// Reads relaxed JSON with single quotes and unquoted keys into a list of stage documents.
    /// </summary>
    private static List<BsonDocument> Stages(string json) =>
        BsonSerializer.Deserialize<BsonArray>(json).Select(v => v.AsBsonDocument).ToList();

    [Fact]
    public void Rewrite_PrependsRowAclAndReadableNarrowing()
    {
        var user = Stages("[{ $match: { Name: 'x' } }, { $sort: { Amount: -1 } }, { $limit: 5 }]");

        var narrowed = new PipelineRewriter(new Resolver()).Rewrite(Invoices, user);
        // The row ACL match comes first, then a projection of _id plus the readable fields in
        // sorted order, then the user stages unchanged.
        Assert.Equal(new BsonArray(Stages(
            "[{ $match: { IdsAllowedToRead: 'invoices' } }, { $project: { _id: 1, Amount: 1, CustomerId: 1, Name: 1 } }," +
            " { $match: { Name: 'x' } }, { $sort: { Amount: -1 } }, { $limit: 5 }]")), new BsonArray(narrowed.Stages));
        Assert.Equal(new[] { Invoices.Key }, narrowed.ResourcesRead);

        var plain = new PipelineRewriter(new Resolver(), new PipelineRewriterOptions { RestrictToReadableFields = false }).Rewrite(Invoices, user);
        // With narrowing off only the ACL match is prepended.
        Assert.Equal(new BsonArray(Stages("[{ $match: { IdsAllowedToRead: 'invoices' } }]").Concat(user)), new BsonArray(plain.Stages));

        // An empty row-ACL predicate would match every row: the rewrite fails closed.
        var open = new ResolvedResource(Invoices.Key, Invoices.Schema, Invoices.Fields, _ => EntityDecision.Allow(), _ => new BsonDocument());
        Assert.Equal(DenyCode.RowAclDenied,
            Assert.Throws<DataAccessDeniedException>(() => new PipelineRewriter(new Resolver()).Rewrite(open, user)).Code);
    }

    [Theory]
    [InlineData("[{ $match: { Secret: 'x' } }]", DenyCode.FieldNotPermitted)]
    [InlineData("[{ $sort: { Secret: 1 } }]", DenyCode.FieldNotPermitted)]
    [InlineData("[{ $group: { _id: '$Secret' } }]", DenyCode.FieldNotPermitted)]
    [InlineData("[{ $project: { s: { $concat: ['$Name', '$Secret'] } } }]", DenyCode.FieldNotPermitted)]
    [InlineData("[{ $lookup: { from: 'customers', localField: 'CustomerId', foreignField: 'Email', as: 'c' } }]", DenyCode.FieldNotPermitted)]
    [InlineData("[{ $lookup: { from: 'audit', localField: 'CustomerId', foreignField: '_id', as: 'c' } }]", DenyCode.UnknownResource)]
    [InlineData("[{ $addFields: { f: { $function: {} } } }]", DenyCode.UnsupportedOperation)]
    [InlineData("[{ $out: 'copy' }]", DenyCode.UnsupportedOperation)]
    public void Rewrite_DeniesUnreadableFieldsUnknownSourcesAndOutput(string pipeline, DenyCode code)
    {
        // Each row reaches an unreadable field from a different stage kind, or uses an unknown
        // source, $function or an output stage that is off by default.
        Assert.Equal(code, Assert.Throws<DataAccessDeniedException>(() =>
            new PipelineRewriter(new Resolver(Invoices, Customers)).Rewrite(Invoices, Stages(pipeline))).Code);
    }

    /// <summary>Without narrowing every joined or unioned source still holds its own fields.</summary>
    [Theory]
    [InlineData("[{ $unionWith: 'archive' }, { $match: { Secret: 'x' } }]", DenyCode.FieldNotPermitted)]
    [InlineData("[{ $unionWith: 'archive' }, { $group: { _id: '$Amount' } }]", DenyCode.FieldNotPermitted)]
    [InlineData("[{ $lookup: { from: 'customers', localField: 'CustomerId', foreignField: '_id', as: 'c' } }, { $match: { 'c.Email': 'x' } }]", DenyCode.FieldNotPermitted)]
    [InlineData("[{ $lookup: { from: 'customers', localField: 'CustomerId', foreignField: '_id', as: 'c' } }, { $unionWith: 'customers' }, { $match: { Name: 'x', 'c.Name': 'n' } }]", DenyCode.None)]
    public void Rewrite_Unnarrowed_ChecksAFieldOnEverySourceThatHoldsIt(string pipeline, DenyCode code)
    {
        // The archive grants Secret but not Amount, so a field must be readable on every source in
        // the stream.
        var archive = Resource<Invoice>("archive", true, "Name", "Secret");
        var rewrite = () => new PipelineRewriter(new Resolver(Invoices, Customers, archive),
            new PipelineRewriterOptions { RestrictToReadableFields = false }).Rewrite(Invoices, Stages(pipeline));
        // DenyCode.None marks the case expected to pass: Name is readable on Invoices and
        // Customers alike.
        if (code == DenyCode.None) rewrite();
        else Assert.Equal(code, Assert.Throws<DataAccessDeniedException>(rewrite).Code);
    }

    [Fact]
    public void Rewrite_Lookup_ResolvesTargetWithItsOwnAclAndNarrowing()
    {
        var rewriter = new PipelineRewriter(new Resolver(Invoices, Customers),
            new PipelineRewriterOptions { JoinMode = LookupJoinMode.StrictEquality });
        var result = rewriter.Rewrite(Invoices, Stages(
            "[{ $lookup: { from: 'customers', localField: 'CustomerId', foreignField: '_id', as: 'cust'," +
            "   pipeline: [{ $match: { Name: 'n' } }] } }, { $match: { 'cust.Name': 'n' } }]"));

        // Stage index 2 follows the source's ACL match and projection; the join becomes a let
        // variable compared by $eq after the target's ACL match and before its narrowing and the
        // user's sub-pipeline.
        Assert.Equal(BsonDocument.Parse(
            "{ $lookup: { from: 'customers', let: { secjoin: '$CustomerId' }, pipeline: [" +
            "  { $match: { IdsAllowedToRead: 'customers' } }, { $match: { $expr: { $eq: ['$_id', '$$secjoin'] } } }," +
            "  { $project: { _id: 1, Name: 1 } }, { $match: { Name: 'n' } }], as: 'cust' } }"), result.Stages[2]);
        // ResourcesRead lists the source first and then the joined target.
        Assert.Equal(new[] { Invoices.Key, Customers.Key }, result.ResourcesRead);

        var hidden = Resource<Customer>("customers", false, "Name");
        // A target whose entity decision is deny fails the whole rewrite with that decision's
        // code.
        Assert.Equal(DenyCode.ExplicitFalse, Assert.Throws<DataAccessDeniedException>(() => new PipelineRewriter(new Resolver(Invoices, hidden))
            .Rewrite(Invoices, Stages("[{ $lookup: { from: 'customers', localField: 'CustomerId', foreignField: '_id', as: 'c' } }]"))).Code);
    }

    [Fact]
    public void Rewrite_OutputStages_NeedAuthorizerAndLastPosition()
    {
        // Allowing output stages without an authorizer fails at construction.
        Assert.Throws<ArgumentException>(() => new PipelineRewriter(new Resolver(), new PipelineRewriterOptions { AllowOutputStages = true }));

        var allow = new OutputAuthorizer(true);
        var rewriter = new PipelineRewriter(new Resolver(), new PipelineRewriterOptions { AllowOutputStages = true, OutputStageAuthorizer = allow });
        var result = rewriter.Rewrite(Invoices, Stages("[{ $match: { Name: 'x' } }, { $merge: { into: 'copy' } }]"));
        Assert.Equal(BsonDocument.Parse("{ $merge: { into: 'copy' } }"), result.Stages.Last());
        // The authorizer is called once, naming the stage and the source collection.
        Assert.Equal(new[] { "$merge@invoices" }, allow.Calls);
        // An output stage that is not last is denied even when allowed.
        Assert.Throws<DataAccessDeniedException>(() => rewriter.Rewrite(Invoices, Stages("[{ $out: 'copy' }, { $limit: 1 }]")));

        var deny = new OutputAuthorizer(false);
        Assert.Equal(DenyCode.CapabilityRequired, Assert.Throws<DataAccessDeniedException>(() =>
            new PipelineRewriter(new Resolver(), new PipelineRewriterOptions { AllowOutputStages = true, OutputStageAuthorizer = deny })
                .Rewrite(Invoices, Stages("[{ $out: 'copy' }]"))).Code);
    }

    [Fact]
    public void PageWithTotal_AppendsFacetAfterFilterAndSort()
    {
        // Skip 20 and limit 10 go into the items branch as longs, while total counts the same
        // filtered, sorted set.
        var stages = PipelineComposition.PageWithTotal(Stages("[{ $match: { Name: 'x' } }, { $sort: { Amount: 1 } }]"), 20, 10);
        Assert.Equal(new BsonArray(Stages(
            "[{ $match: { Name: 'x' } }, { $sort: { Amount: 1 } }," +
            " { $facet: { items: [{ $skip: NumberLong(20) }, { $limit: NumberLong(10) }], total: [{ $count: 'n' }] } }]")),
            new BsonArray(stages));
    }
}
