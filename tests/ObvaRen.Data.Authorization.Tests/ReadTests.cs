/*
 * Runs read operations end to end through the authorized data access gateway against a seeded
 * "orders" collection. It checks which rows come back, which fields are stripped and which
 * requests are refused with which deny code. SeededAsync builds a GatewayFixture, grants reads
 * with some fields hidden, and inserts rows with different soft-delete and row ACL states. The
 * cases drive typed, projected, paged, BSON and ordered-value reads, the query builder terminals,
 * soft-delete modes and row ACL matching. A pure case checks how ProjectionBuilder narrows a
 * projection to readable leaves. A hand-wired executor shows denials are audited and raised before
 * any database is resolved.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using ObvaRen.Data.Authorization.Analysis;
using ObvaRen.Data.Authorization.Gateway;
using ObvaRen.Data.Authorization.Tests.Support;
using Xunit;

namespace ObvaRen.Data.Authorization.Tests;

public class ReadTests
{
    /// <summary>
    /// Target of projected reads; Id is mapped to _id, so it fills from the row id.
    /// </summary>
    public sealed class OrderTitle
    {
        [BsonId] public string Id { get; set; } = "";
        public string? Title { get; set; }
    }

    private static readonly ResourceRef Orders = ResourceRef.For<SalesOrder>();
    private static readonly string[] Clerk = { GatewayFixture.Role };
    private static FilterDefinition<SalesOrder> All => Builders<SalesOrder>.Filter.Empty;
    /// <summary>
    /// Parses JSON straight into a filter, so operators like $or, $expr and $exists reach the
    /// gateway exactly as written.
    /// </summary>
    private static FilterDefinition<SalesOrder> Raw(string json) => new BsonDocumentFilterDefinition<SalesOrder>(BsonDocument.Parse(json));

    /// <summary>
    /// Secret hidden (unless told otherwise). o1..o4 readable by the clerk role (titles c, a, d, b; amounts
    /// 30, 10, 40, 20), o5 soft-deleted, o6 readable only by another role, o7 readable by the user id alone.
    /// </summary>
    private static async Task<GatewayFixture> SeededAsync(params string[] hidden)
    {
        var f = new GatewayFixture();
        // Given names replace the default rather than adding to it, so a caller hiding more fields
        // lists Secret again.
        await f.GrantAsync(hidden.Length == 0 ? new[] { "Secret" } : hidden);
        await f.Orders.InsertManyAsync(new[]
        {
            Order("o1", "c", 30), Order("o2", "a", 10), Order("o3", "d", 40), Order("o4", "b", 20),
            Order("o5", "e", 50, deleted: true),
            new SalesOrder { Id = "o6", Title = "x", Amount = 60, RolesAllowedToRead = new[] { "boss" } },
            new SalesOrder { Id = "o7", Title = "y", Amount = 70, IdsAllowedToRead = new[] { "u1" } },
        });
        return f;
    }

    private static SalesOrder Order(string id, string title, int amount, bool deleted = false) => new()
    {
        Id = id, Title = title, Amount = amount, Secret = "s-" + id, IsMarkedToDelete = deleted, RolesAllowedToRead = Clerk,
    };

    private static QueryBuilder<SalesOrder> Query() => new(Orders);
    private static string[] Ids(IEnumerable<SalesOrder> rows) => rows.Select(r => r.Id).ToArray();
    private static string[] Ids(IEnumerable<BsonDocument> rows) => rows.Select(r => r["_id"].AsString).ToArray();
    /// <summary>
    /// Ordinal sort for comparisons where the read's own order isn't under test.
    /// </summary>
    private static string[] Sorted(IEnumerable<string> ids) => ids.OrderBy(x => x, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Fails unless the gateway throws DataAccessDeniedException, and returns that exception's
    /// code.
    /// </summary>
    private static async Task<DenyCode> DeniedAsync<T>(IDataAccessGateway g, DataAccessOperation<T> op)
        => (await Assert.ThrowsAsync<DataAccessDeniedException>(() => g.ExecuteAuthorizedAsync(op))).Code;

    // ---- one job each, through the gateway ----------------------------------------------------

    [Fact]
    public async Task Find_ReturnsAdmittedLiveRowsWithoutUnreadableFields_AndDeniesFilterOnThem()
    {
        var f = await SeededAsync();
        // Amount >= 20 matches o1 30, o3 40, o4 20, o5 50, o6 60 and o7 70. o5 is soft-deleted and
        // o6 is only for "boss", leaving o1, o3, o4 and o7.
        var rows = await f.Gateway.ExecuteAuthorizedAsync(new FindOperation<SalesOrder>(
            Builders<SalesOrder>.Filter.Gte(o => o.Amount, 20), resource: Orders));

        Assert.Equal(new[] { "o1", "o3", "o4", "o7" }, Sorted(Ids(rows)));
        // Secret is hidden, so typed rows carry it as null while readable fields such as Title
        // remain.
        Assert.All(rows, r => Assert.Null(r.Secret));
        Assert.Equal("c", rows.Single(r => r.Id == "o1").Title);

        Assert.Equal(DenyCode.FieldNotPermitted, await DeniedAsync(f.Gateway,
            new FindOperation<SalesOrder>(Builders<SalesOrder>.Filter.Eq(o => o.Secret, "s-o1"), resource: Orders)));
        // One audit entry per call: the allowed find, then the refused filter on Secret.
        Assert.Equal(new[] { "Allowed", "Denied:FieldNotPermitted" }, f.Audit.Entries.Select(e => e.Outcome));
    }

    [Fact]
    public async Task FindOne_ById_AndBySortedFilter_ReturnOneRowOrNull()
    {
        var f = await SeededAsync();
        var byId = await f.Gateway.ExecuteAuthorizedAsync(FindOneOperation<SalesOrder>.ById("o3", resource: Orders));
        Assert.Equal(("d", 40, (string?)null), (byId.Title, byId.Amount, byId.Secret));

        // Readable live rows by Amount descending are o7 70, o3 40, o1 30, o4 20, o2 10; skipping
        // one gives o3.
        var secondLargest = await f.Gateway.ExecuteAuthorizedAsync(new FindOneOperation<SalesOrder>(All,
            new FindShape { Sort = new BsonDocument("Amount", -1), Skip = 1 }, Orders));
        Assert.Equal("o3", secondLargest.Id);

        // A row the actor may not see comes back as null, not as a denial.
        Assert.Null(await f.Gateway.ExecuteAuthorizedAsync(FindOneOperation<SalesOrder>.ById("o6", resource: Orders)));
    }

    [Fact]
    public async Task FindProjected_ReadsTheRequestedReadableFields_AndDeniesAnUnreadableOne()
    {
        var f = await SeededAsync();
        var rows = await f.Gateway.ExecuteAuthorizedAsync(new FindProjectedOperation<SalesOrder, OrderTitle>(
            Builders<SalesOrder>.Filter.Eq(o => o.Id, "o2"),
            FindShape.Create(Builders<SalesOrder>.Projection.Include(o => o.Title)), Orders));
        // Id fills although only Title was included, because an inclusion projection keeps _id
        // unless it is turned off.
        Assert.Equal(("o2", "a"), (Assert.Single(rows).Id, rows[0].Title));

        Assert.Equal(DenyCode.FieldNotPermitted, await DeniedAsync(f.Gateway, new FindProjectedOperation<SalesOrder, OrderTitle>(
            All, new FindShape { Projection = new BsonDocument("Secret", 1) }, Orders)));
    }

    [Fact]
    public async Task FindBson_AndFindOneBson_OverCollectionName()
    {
        var f = await SeededAsync();
        // Addressed by collection name with no typed resource; Amount < 35 leaves o2 10, o4 20, o1
        // 30 in ascending order.
        var rows = await f.Gateway.ExecuteAuthorizedAsync(new FindBsonOperation("orders",
            new BsonDocument("Amount", new BsonDocument("$lt", 35)), new FindShape { Sort = new BsonDocument("Amount", 1) }));
        Assert.Equal(new[] { "o2", "o4", "o1" }, Ids(rows));
        Assert.All(rows, r => Assert.False(r.Contains("Secret")));

        var one = await f.Gateway.ExecuteAuthorizedAsync(new FindOneBsonOperation("orders", new BsonDocument("Title", "b")));
        Assert.Equal(20, one!["Amount"].AsInt32);
        // Only o6 has Title "x", and the clerk can't read it.
        Assert.Null(await f.Gateway.ExecuteAuthorizedAsync(new FindOneBsonOperation("orders", new BsonDocument("Title", "x"))));

        // With no readable field left, turning the id off must not become an exclusion returning every field.
        var none = await SeededAsync(GatewayFixture.AllFields);
        Assert.All(await none.Gateway.ExecuteAuthorizedAsync(new FindBsonOperation("orders", new BsonDocument(),
            new FindShape { Projection = new BsonDocument("_id", 0) })), r => Assert.Equal(0, r.ElementCount));
    }

    [Fact]
    public async Task PagedFind_ReturnsSortedPageAndTotal_OrNoTotalWhenSkipped()
    {
        var f = await SeededAsync();
        // Pages are zero-based. Page 1 of size 2 skips o2 and o4 in the order o2, o4, o1, o3, o7
        // and returns o1 and o3; Total counts all five readable live rows.
        var shape = new FindShape { Sort = new BsonDocument("Amount", 1), FieldNames = new[] { "Title" } };
        var page = await f.Gateway.ExecuteAuthorizedAsync(new PagedFindOperation<SalesOrder, OrderTitle>(1, 2, All, shape, Orders));
        Assert.Equal(new[] { "o1", "o3" }, page.Rows.Select(r => r.Id));
        Assert.Equal(5, page.Total);

        // Page 2 skips four rows, leaving o7 alone; skipTotal leaves Total at 0.
        var last = await f.Gateway.ExecuteAuthorizedAsync(
            new PagedFindOperation<SalesOrder, OrderTitle>(2, 2, All, shape, Orders, skipTotal: true));
        Assert.Equal(("o7", "y", 0L), (Assert.Single(last.Rows).Id, last.Rows[0].Title, last.Total));
    }

    [Fact]
    public async Task OrderedValues_TypedAndBson_RankRowsByTheListedValues()
    {
        var f = await SeededAsync();
        // Rows rank by where their Title stands in d, a, c, so page 0 of size 3 is o3, o2, o1;
        // Total still counts all five readable rows.
        var typed = await f.Gateway.ExecuteAuthorizedAsync(new OrderedValuesFindOperation<SalesOrder, SalesOrder>(
            0, 3, All, null, "Title", new[] { "d", "a", "c" }, resource: Orders));
        Assert.Equal(new[] { "o3", "o2", "o1" }, Ids(typed.Rows));
        Assert.Equal(5, typed.Total);
        Assert.All(typed.Rows, r => Assert.Null(r.Secret));

        // Descending: the unlisted (o4, o7 by _id) first, then c, a, d; page 1 holds a and d.
        var bson = await f.Gateway.ExecuteAuthorizedAsync(new OrderedValuesFindOperation("orders", 1, 3,
            new BsonDocument(), null, "Title", new[] { "d", "a", "c" }, ascending: false));
        Assert.Equal(new[] { "o2", "o3" }, Ids(bson.Rows));
        Assert.Equal(5, bson.Total);
        // Secret is stripped from BSON rows as well.
        Assert.All(bson.Rows, r => Assert.False(r.Contains("Secret")));
    }

    [Fact]
    public async Task QueryBuilder_ComposesFilterSortPagingAndNamedFields()
    {
        var f = await SeededAsync();
        // Amount between 10 and 40 leaves o1 30, o2 10, o3 40, o4 20. Descending that is o3, o1,
        // o4, o2, and skip 1 with limit 2 gives o1 and o4.
        var q = Query().Where(o => o.Amount >= 10).Where(Builders<SalesOrder>.Filter.Lte(o => o.Amount, 40))
            .OrderBy(Builders<SalesOrder>.Sort.Descending(o => o.Amount)).Skip(1).Limit(2).Select("Title");
        var rows = await f.Gateway.ExecuteAuthorizedAsync(q.ToFind());
        Assert.Equal(new[] { "o1", "o4" }, Ids(rows));
        Assert.Equal(new[] { "c", "b" }, rows.Select(r => r.Title));
        // Unselected fields come back at their defaults: Amount 0 and Secret null.
        Assert.All(rows, r => Assert.Equal((0, (string?)null), (r.Amount, r.Secret)));

        Assert.Equal(new[] { "c", "b" }, (await f.Gateway.ExecuteAuthorizedAsync(q.ToProjected<OrderTitle>())).Select(r => r.Title));
        // The single-row terminal keeps the skip of one, so it returns o1 rather than o3.
        Assert.Equal("o1", (await f.Gateway.ExecuteAuthorizedAsync(q.ToFindOne())).Id);

        // Paging terminals own skip and limit; the filter and sort ride along.
        var paged = await f.Gateway.ExecuteAuthorizedAsync(q.ToPaged<OrderTitle>(0, 3));
        // Page 0 of size 3 starts at o3 because the builder's skip of one is dropped; Total counts
        // all four rows the filter matches.
        Assert.Equal(new[] { "o3", "o1", "o4" }, paged.Rows.Select(r => r.Id));
        Assert.Equal(4, paged.Total);
        var ordered = await f.Gateway.ExecuteAuthorizedAsync(q.ToOrderedValues<OrderTitle>(0, 2, "Title", new[] { "b", "a" }, ascending: true));
        // o4 (title b) ranks before o2 (title a) because b is listed first.
        Assert.Equal(new[] { "b", "a" }, ordered.Rows.Select(r => r.Title));
        Assert.Equal(4, ordered.Total);

        // ThenAscending/ThenDescending add tie-breaks after the existing keys.
        var tie = Query().Where(o => o.Id != "o7").OrderBy(Builders<SalesOrder>.Sort.Ascending(o => o.CreatedBy));
        // The expected orders show the added key deciding among these rows. Amount descending
        // gives o3 40, o1 30, o4 20, o2 10; Title ascending gives a, b, c, d, that is o2, o4, o1,
        // o3.
        Assert.Equal(new[] { "o3", "o1", "o4", "o2" }, Ids(await f.Gateway.ExecuteAuthorizedAsync(tie.ThenDescending("Amount").ToFind())));
        Assert.Equal(new[] { "o2", "o4", "o1", "o3" }, Ids(await f.Gateway.ExecuteAuthorizedAsync(tie.ThenAscending("Title").ToFind())));
    }

    [Fact]
    public async Task QueryBuilder_CountExistsDistinct_FollowTheReadRules()
    {
        var f = await SeededAsync();
        var q = Query().Where(o => o.Amount >= 20);
        // Among readable live rows, Amount >= 20 matches o1, o3, o4 and o7, four in all. Limit 2
        // caps the count, and Include adds the deleted o5.
        Assert.Equal(4, await f.Gateway.ExecuteAuthorizedAsync(q.ToCount()));
        Assert.Equal(2, await f.Gateway.ExecuteAuthorizedAsync(q.ToCount(limit: 2)));
        Assert.Equal(5, await f.Gateway.ExecuteAuthorizedAsync(q.WithSoftDelete(SoftDeleteMode.Include).ToCount()));
        // With four matches, 4 passes and 5 fails, so the argument acts as a minimum match count.
        Assert.True(await f.Gateway.ExecuteAuthorizedAsync(q.ToExists(4)));
        Assert.False(await f.Gateway.ExecuteAuthorizedAsync(q.ToExists(5)));
        // o6 matches the filter, but its row ACL keeps it out.
        Assert.False(await f.Gateway.ExecuteAuthorizedAsync(Query().Where(o => o.Id == "o6").ToExists()));

        // Titles of o1, o3, o4 and o7; Only narrows to the deleted o5, titled "e".
        Assert.Equal(new[] { "b", "c", "d", "y" }, Sorted(await f.Gateway.ExecuteAuthorizedAsync(q.ToDistinct<string>("Title"))));
        Assert.Equal(new[] { "e" }, await f.Gateway.ExecuteAuthorizedAsync(
            q.WithSoftDelete(SoftDeleteMode.Only).ToDistinct<string>("Title")));
    }

    [Theory]
    [InlineData(SoftDeleteMode.Exclude, new[] { "o1", "o2", "o3", "o4", "o7" })]
    [InlineData(SoftDeleteMode.Include, new[] { "o1", "o2", "o3", "o4", "o5", "o7" })]
    [InlineData(SoftDeleteMode.Only, new[] { "o5" })]
    public async Task SoftDeleteMode_ExcludesIncludesOrIsolatesDeletedRows(SoftDeleteMode mode, string[] expected)
    {
        var f = await SeededAsync();
        // Expected sets follow the seed: o5 is the only deleted row, and o6 is never readable by
        // the clerk.
        Assert.Equal(expected, Sorted(Ids(await f.Gateway.ExecuteAuthorizedAsync(Query().WithSoftDelete(mode).ToFind()))));
    }

    // ---- the rules the jobs rest on --------------------------------------------------------------

    /// <summary>Every read surface that would reveal the unreadable Secret is refused before it runs.</summary>
    [Theory]
    [InlineData("or")]
    [InlineData("expr")]
    [InlineData("exists")]
    [InlineData("sort")]
    [InlineData("select")]
    [InlineData("computed-projection")]
    [InlineData("inclusion")]
    [InlineData("ordered-by")]
    [InlineData("distinct")]
    [InlineData("count")]
    public async Task UnreadableField_IsDeniedOnEveryReadSurface(string surface)
    {
        var f = await SeededAsync();
        var ob = new[] { "s" };
        // Each case reaches Secret through a different part of the request: an $or branch, an
        // $expr operand, an $exists test, a sort key, a selected field, a computed projection, an
        // inclusion, the ordered-by field, the distinct field or a count filter.
        DenyCode code = surface switch
        {
            "or" => await DeniedAsync(f.Gateway, Query().Where(Raw("{ $or: [ { Title: 'a' }, { Secret: 's-o1' } ] }")).ToFind()),
            "expr" => await DeniedAsync(f.Gateway, Query().Where(Raw("{ $expr: { $eq: [ '$Secret', '$Title' ] } }")).ToFind()),
            "exists" => await DeniedAsync(f.Gateway, Query().Where(Raw("{ Secret: { $exists: true } }")).ToExists()),
            "sort" => await DeniedAsync(f.Gateway, Query().ThenAscending("Secret").ToPaged<SalesOrder>(0, 2)),
            "select" => await DeniedAsync(f.Gateway, Query().Select("Title", "Secret").ToFind()),
            "computed-projection" => await DeniedAsync(f.Gateway, new FindBsonOperation("orders", null,
                new FindShape { Projection = BsonDocument.Parse("{ t: '$Secret' }") })),
            "inclusion" => await DeniedAsync(f.Gateway, new FindBsonOperation("orders", null,
                new FindShape { Projection = BsonDocument.Parse("{ Title: 1, Secret: 1 }") })),
            "ordered-by" => await DeniedAsync(f.Gateway, new OrderedValuesFindOperation("orders", 0, 3, new BsonDocument(), null, "Secret", ob)),
            "distinct" => await DeniedAsync(f.Gateway, Query().ToDistinct<string>("Secret")),
            _ => await DeniedAsync(f.Gateway, Query().Where(o => o.Secret == "s-o1").ToCount()),
        };
        Assert.Equal(DenyCode.FieldNotPermitted, code);
        // Seeding writes no audit entry, so the single entry is the refusal itself.
        Assert.Equal("Denied:FieldNotPermitted", Assert.Single(f.Audit.Entries).Outcome);
    }

    [Fact]
    public async Task SoftDeleteOnly_NeedsTheMarkerReadable_WhileExcludeStillHidesDeletedRows()
    {
        var f = await SeededAsync("Secret", "IsMarkedToDelete");
        // Only mode must filter on the marker, which is now unreadable, for both find and count.
        Assert.Equal(DenyCode.FieldNotPermitted, await DeniedAsync(f.Gateway, Query().WithSoftDelete(SoftDeleteMode.Only).ToFind()));
        Assert.Equal(DenyCode.FieldNotPermitted, await DeniedAsync(f.Gateway, Query().WithSoftDelete(SoftDeleteMode.Only).ToCount()));
        // The default Exclude mode still leaves out o5 although IsMarkedToDelete is hidden.
        Assert.Equal(new[] { "o1", "o2", "o3", "o4", "o7" }, Sorted(Ids(await f.Gateway.ExecuteAuthorizedAsync(Query().ToFind()))));
    }

    /// <summary>
    /// Stored rows as other writers leave them: the soft-delete marker absent, null or true; ACL columns
    /// naming the role, the user id, another case, an empty list, or a bare string instead of a list.
    /// </summary>
    [Fact]
    public async Task RowAclAndSoftDeletePredicates_MatchStoredShapes()
    {
        var f = new GatewayFixture();
        await f.GrantAsync("Secret");
        var raw = f.Database.GetCollection<BsonDocument>("orders");
        // Inserted through a BsonDocument collection so shapes the typed SalesOrder class wouldn't
        // produce can be stored.
        await raw.InsertManyAsync(new[]
        {
            "{ _id: 'absent', RolesAllowedToRead: ['clerk'] }",
            "{ _id: 'null', IsMarkedToDelete: null, RolesAllowedToRead: ['other', 'clerk'] }",
            "{ _id: 'deleted', IsMarkedToDelete: true, RolesAllowedToRead: ['clerk'] }",
            "{ _id: 'byId', IsMarkedToDelete: false, IdsAllowedToRead: ['u1'], RolesAllowedToRead: ['other'] }",
            "{ _id: 'otherCase', RolesAllowedToRead: ['Clerk'] }",
            "{ _id: 'empty', RolesAllowedToRead: [] }",
            "{ _id: 'bareString', RolesAllowedToRead: 'clerk' }",
            "{ _id: 'noAcl' }",
            "{ _id: 'otherUser', IdsAllowedToRead: ['u2'] }",
        }.Select(BsonDocument.Parse));

        async Task<string[]> Read(SoftDeleteMode mode) => Sorted(Ids(await f.Gateway.ExecuteAuthorizedAsync(
            new FindBsonOperation("orders", null, FindShape.With(mode)))));
        // For user u1 with the clerk role, absent and null markers count as live and "deleted" is
        // out; byId enters through the user id. otherCase, empty, bareString, noAcl and otherUser
        // all stay out, so role matching here is case-sensitive and a bare string isn't read as a
        // list.
        Assert.Equal(new[] { "absent", "byId", "null" }, await Read(SoftDeleteMode.Exclude));
        Assert.Equal(new[] { "absent", "byId", "deleted", "null" }, await Read(SoftDeleteMode.Include));
        Assert.Equal(new[] { "deleted" }, await Read(SoftDeleteMode.Only));

        // A second role admits its own rows as well; the user-id branch follows the actor.
        f.Actors.Actor = new ActorContext("u2", f.Tenant, new[] { GatewayFixture.Role, "other" });
        Assert.Equal(new[] { "absent", "byId", "null", "otherUser" }, await Read(SoftDeleteMode.Exclude));
    }

    /// <summary>
    /// Read grants on four leaves only, so Ship.Street, Note and Secret stay unreadable for the
    /// projection cases.
    /// </summary>
    private static readonly TestSchemas.Grants Readable =
        new("Read:Name", "Read:Qty", "Read:Ship.City", "Read:Lines.Sku");

    /// <summary>
    /// The projection a read runs with is narrowed to readable leaves: whole entity, exclusions and id-only
    /// start from the readable set; inclusions and computed fields must be readable in full.
    /// </summary>
    [Theory]
    [InlineData(null, "{ _id: 1, 'Lines.Sku': 1, Name: 1, Qty: 1, 'Ship.City': 1 }")]
    [InlineData("{ Name: 0 }", "{ _id: 1, 'Lines.Sku': 1, Qty: 1, 'Ship.City': 1 }")]
    [InlineData("{ Ship: 0, _id: 0 }", "{ _id: 0, 'Lines.Sku': 1, Name: 1, Qty: 1 }")]
    [InlineData("{ _id: 1 }", "{ _id: 1 }")]
    [InlineData("{ Name: 1, _id: 0 }", "{ _id: 0, Name: 1 }")]
    [InlineData("{ Ship: { City: 1 } }", "{ _id: 1, 'Ship.City': 1 }")]
    [InlineData("{ n: '$Name' }", "{ _id: 1, n: '$Name' }")]
    [InlineData("{ Ship: 1 }", "FieldNotPermitted")]
    [InlineData("{ n: { $concat: [ '$Name', '$Note' ] } }", "FieldNotPermitted")]
    [InlineData("{ Name: 1, Qty: 0 }", "InvalidPlan")]
    [InlineData("{ Lines: { $slice: 1 } }", "UnsupportedOperation")]
    [InlineData("{ Name: 'literal' }", "UnsupportedOperation")]
    public void Projection_IsNarrowedToReadableLeaves(string? requested, string expected)
    {
        // A null request counts as the whole entity. BsonDocument equality compares elements in
        // order, so each expected document also pins key order. Excluding Ship drops Ship.City, {
        // Ship: 1 } would take in the unreadable Ship.Street, $concat reads Note, and mixing 1 and
        // 0 on non-id fields is an invalid plan.
        var build = () => ProjectionBuilder.Build(requested is null ? null! : BsonDocument.Parse(requested),
            TestSchemas.OrderSchema, Readable, "orders").Projection;
        // Expected values that parse as a DenyCode name are denials; the rest are projection JSON.
        if (Enum.TryParse<DenyCode>(expected, out var code))
            Assert.Equal(code, Assert.Throws<DataAccessDeniedException>(build).Code);
        else
            Assert.Equal(BsonDocument.Parse(expected), build());
    }

    // ---- denials before any storage call -------------------------------------------------------

    private const string ManifestWithControl = """
        { "manifestVersion": 1, "resources": [
          { "entityKey": "SalesOrder", "policyScope": "sales", "collectionName": "orders",
            "clrType": "ObvaRen.Data.Authorization.Tests.Support.SalesOrder",
            "softDeleteField": "IsMarkedToDelete", "hasRowAcl": true, "isControlResource": false },
          { "entityKey": "Setting", "policyScope": "sales", "collectionName": "settings",
            "hasRowAcl": false, "isControlResource": true } ] }
        """;

    /// <summary>Hands out the real snapshot, with its validity over when <see cref="Expired"/> is set.</summary>
    private sealed class Snapshots(IPolicySnapshotProvider inner) : IPolicySnapshotProvider
    {
        /// <summary>
        /// When set, the real snapshot is served with its validity ending a minute before the
        /// current UTC time.
        /// </summary>
        public bool Expired { get; set; }

        public async Task<PolicySnapshot> GetSnapshotAsync(string tenantId, string policyScope, CancellationToken ct = default)
        {
            var s = await inner.GetSnapshotAsync(tenantId, policyScope, ct);
            // Copies every part of the real snapshot and changes only the expiry.
            return !Expired ? s : new PolicySnapshot(s.TenantId, s.PolicyScope, s.Version, s.LoadedAtUtc,
                DateTime.UtcNow.AddMinutes(-1), s.Rules, s.FieldClasses);
        }

        /// <summary>
        /// Invalidation goes straight to the wrapped provider.
        /// </summary>
        public void Invalidate(string tenantId, string? policyScope = null) => inner.Invalidate(tenantId, policyScope);
    }

    /// <summary>Counts how often an operation reaches for the tenant's database.</summary>
    private sealed class CountingDatabases : IDatabaseResolver
    {
        public int Calls;

        public IMongoDatabase GetDatabase(string tenantId)
        {
            // Counted on each resolution, so a case can check that no denied request reached
            // storage.
            Calls++;
            return GatewayFixture.Client.GetDatabase(GatewayFixture.DatabaseName(tenantId));
        }
    }

    [Fact]
    public async Task Denials_AreRaisedBeforeStorage_AndAuditedOnceWithTheirCode()
    {
        var f = await SeededAsync();
        // The registry maps "orders" to SalesOrder through Type.GetType and adds "settings" as a
        // control resource.
        var registry = ResourceManifestLoader.Parse(ManifestWithControl, name => Type.GetType(name)).CreateRegistry();
        var audit = new InMemoryAuditSink(10);
        // Real rules come from the fixture's database through the caching provider, wrapped so
        // expiry can be switched on.
        var snapshots = new Snapshots(new CachingPolicySnapshotProvider(new MongoPolicyStore(f.Database)));
        var databases = new CountingDatabases();
        // Built by hand instead of using f.Gateway so the registry, snapshot provider, database
        // resolver and audit sink are the controlled or counted ones.
        IDataAccessGateway gateway = new AuthorizedExecutor(f.Actors, registry, snapshots, databases, audit: audit);
        // Kept so the clerk can be restored after each actor change.
        var clerk = f.Actors.Actor;

        f.Actors.Actor = ActorContext.Unauthenticated(f.Tenant);
        Assert.Equal(DenyCode.NoActor, await DeniedAsync(gateway, Query().ToFind()));
        f.Actors.Actor = clerk;
        // "nowhere" isn't in the registry.
        Assert.Equal(DenyCode.UnknownResource, await DeniedAsync(gateway, new FindBsonOperation("nowhere")));
        // "settings" is marked as a control resource, and this read is refused with
        // CapabilityRequired.
        Assert.Equal(DenyCode.CapabilityRequired, await DeniedAsync(gateway, new FindBsonOperation("settings")));
        // The guest role has no rule for the resource.
        f.Actors.Actor = new ActorContext("u1", f.Tenant, new[] { "guest" });
        Assert.Equal(DenyCode.NoApplicablePolicy, await DeniedAsync(gateway, Query().ToCount()));
        f.Actors.Actor = clerk;
        snapshots.Expired = true;
        Assert.Equal(DenyCode.PolicyUnavailable, await DeniedAsync(gateway, Query().ToFind()));
        // None of the five denials resolved a database.
        Assert.Equal(0, databases.Calls);

        snapshots.Expired = false;
        // o1 to o4 and o7 are the clerk's readable live rows.
        Assert.Equal(5, (await gateway.ExecuteAuthorizedAsync(Query().ToFind())).Count);
        Assert.Equal(1, databases.Calls);
        // Each call, denied or allowed, left exactly one entry, in call order.
        Assert.Equal(new[] { "Denied:NoActor", "Denied:UnknownResource", "Denied:CapabilityRequired",
            "Denied:NoApplicablePolicy", "Denied:PolicyUnavailable", "Allowed" }, audit.Entries.Select(e => e.Outcome));
    }
}
