/*
 * Sends each write operation type through the fixture's gateway and checks the result by reading
 * stored documents directly through Orders, which bypasses authorization. Most tests start from
 * SeededAsync, which grants the clerk every action and every field not hidden and inserts rows o1
 * and o2 with clerk ACLs and CreatedBy and TenantId "seed". The first group checks each job's
 * counts and metadata stamping; the second checks refusals by deny code, row ACL and soft-delete
 * filtering, guarded retries and all-or-nothing bulk writes, using Titles to show that refused
 * calls changed no row.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using ObvaRen.Data.Authorization.Analysis;
using ObvaRen.Data.Authorization.Gateway;
using ObvaRen.Data.Authorization.Gateway.Control;
using ObvaRen.Data.Authorization.Tests.Support;
using Xunit;

namespace ObvaRen.Data.Authorization.Tests;

/// <summary>The gated write jobs through the start class's gateway, on the MongoDB stand-in.</summary>
public class WriteTests
{
    private static readonly ResourceRef Orders = ResourceRef.For<SalesOrder>();
    private static readonly string[] Clerk = { GatewayFixture.Role };
    private static readonly string[] Other = { "other" };

    // ---- helpers ----

    /// <summary>A fixture granting everything but <paramref name="hidden"/>, with rows o1 (5) and o2 (7) the clerk may
    /// read, update and delete.</summary>
    private static async Task<GatewayFixture> SeededAsync(params string[] hidden) => await SeededAsync(null, hidden);

    /// <summary>
    /// The manifest overload lets a test change the resource, for example its soft-delete field.
    /// Seed rows go straight into the collection, so they carry whatever Row gives them.
    /// </summary>
    private static async Task<GatewayFixture> SeededAsync(string? resourceManifestJson, params string[] hidden)
    {
        var f = new GatewayFixture(resourceManifestJson: resourceManifestJson);
        await f.GrantAsync(hidden);
        await f.Orders.InsertManyAsync(new[] { Row("o1", "first", 5), Row("o2", "second", 7) });
        return f;
    }

    /// <summary>
    /// Seeds Secret "s-&lt;id&gt;" and CreatedBy and TenantId "seed", so tests can tell whether the
    /// gateway kept or overwrote them. Update and delete ACLs default to the clerk; deleted sets
    /// the soft-delete flag.
    /// </summary>
    private static SalesOrder Row(string id, string title, int amount, string[]? update = null, string[]? delete = null,
        bool deleted = false) => new()
    {
        Id = id, Title = title, Amount = amount, Secret = "s-" + id, CreatedBy = "seed", TenantId = "seed",
        IsMarkedToDelete = deleted, RolesAllowedToRead = Clerk, RolesAllowedToUpdate = update ?? Clerk,
        RolesAllowedToDelete = delete ?? Clerk,
    };

    private static Task<SalesOrder> Stored(GatewayFixture f, string id) => f.Orders.Find(o => o.Id == id).SingleAsync();

    /// <summary>
    /// Every stored document, soft-deleted ones included, as "id=title" sorted by id, for example
    /// "o1=first".
    /// </summary>
    private static async Task<string[]> Titles(GatewayFixture f) =>
        (await f.Orders.Find(FilterDefinition<SalesOrder>.Empty).SortBy(o => o.Id).ToListAsync()).Select(o => o.Id + "=" + o.Title).ToArray();

    private static FilterDefinition<SalesOrder> Id(string id) => Builders<SalesOrder>.Filter.Eq(o => o.Id, id);
    private static UpdateDefinition<SalesOrder> SetTitle(string t) => Builders<SalesOrder>.Update.Set(o => o.Title, t);

    /// <summary>
    /// Runs the operation, requires a DataAccessDeniedException and returns its deny code.
    /// </summary>
    private static async Task<DenyCode> Denied<T>(GatewayFixture f, DataAccessOperation<T> op) =>
        (await Assert.ThrowsAsync<DataAccessDeniedException>(() => f.Gateway.ExecuteAuthorizedAsync(op))).Code;

    // ---- one test a job ----

    [Fact]
    public async Task InsertOneStampsAclFromSettingsAndActorAndTrustedMetadata()
    {
        var f = new GatewayFixture();
        await f.GrantAsync();
        // The stored IdsAllowedToUpdate below is ["u1"], so this settings entry comes out on the
        // row as the actor's id.
        f.AclSettings.Settings.IdsAllowedToUpdate = new[] { "OWNER" };
        // Taken five seconds early so the CreateDate check tolerates small clock differences.
        var before = DateTime.UtcNow.AddSeconds(-5);

        // The caller's "evil" TenantId, CreatedBy and LastUpdatedBy are not kept: the row stores
        // the fixture's tenant and "u1".
        await f.Gateway.ExecuteAuthorizedAsync(new InsertOneOperation<SalesOrder>(Orders,
            new SalesOrder { Id = "n1", Title = "new", TenantId = "evil", CreatedBy = "evil", LastUpdatedBy = "evil" }));

        var s = await Stored(f, "n1");
        Assert.Equal(("new", f.Tenant, "u1", "u1", false), (s.Title, s.TenantId, s.CreatedBy, s.LastUpdatedBy, s.IsMarkedToDelete));
        Assert.Equal(new[] { Clerk, Clerk, new[] { "u1" } }, new[] { s.RolesAllowedToRead, s.RolesAllowedToUpdate, s.IdsAllowedToUpdate });
        // On insert, LastUpdateDate is stamped equal to CreateDate.
        Assert.True(s.CreateDate > before && s.LastUpdateDate == s.CreateDate);
    }

    [Fact]
    public async Task InsertStampsTheExtraRolesOfTheHostsStampingOptions()
    {
        // The extras provider adds "auditor" to the read roles; the stored list joins it with the
        // clerk role from the settings, and is sorted before comparing.
        var f = new GatewayFixture(stamping: new AclStampingOptions
        {
            ExtrasProvider = (_, _) => new AclStampExtras { ExtraRolesAllowedToRead = new[] { "auditor" } },
        });
        await f.GrantAsync();

        await f.Gateway.ExecuteAuthorizedAsync(new InsertOneOperation<SalesOrder>(Orders, new SalesOrder { Id = "n1", Title = "new" }));

        Assert.Equal(new[] { "auditor", GatewayFixture.Role }, (await Stored(f, "n1")).RolesAllowedToRead!.Order());
    }

    [Fact]
    public async Task InsertManyInsertsTheRestAndReportsDuplicateId()
    {
        var f = await SeededAsync();
        // With IgnoreDuplicates, the duplicate o1 at index 1 is reported and the items on both
        // sides of it are still inserted.
        var r = await f.Gateway.ExecuteAuthorizedAsync(new InsertManyOperation<SalesOrder>(Orders, new[]
        {
            new SalesOrder { Id = "n1", Title = "a" }, new SalesOrder { Id = "o1", Title = "dup" }, new SalesOrder { Id = "n2", Title = "b" },
        }) { IgnoreDuplicates = true });

        Assert.Equal(2, r.Inserted);
        var failure = Assert.Single(r.Failures);
        // 11000 is MongoDB's duplicate-key error code.
        Assert.Equal((1, 11000), (failure.Index, failure.Code));
        Assert.Equal(new[] { "n1=a", "n2=b", "o1=first", "o2=second" }, await Titles(f));
        Assert.Equal("u1", (await Stored(f, "n2")).CreatedBy);
    }

    [Fact]
    public async Task UpdateOneAndManyReportCountsAndStampLastUpdate()
    {
        var f = await SeededAsync();
        // Only the single update sets StampLastUpdate, so o1 gets LastUpdatedBy "u1" while o2
        // stays null. The $inc on an empty filter takes o1 from 5 to 6 and o2 from 7 to 8.
        var one = await f.Gateway.ExecuteAuthorizedAsync(new UpdateOneOperation<SalesOrder>(Orders, Id("o1"), SetTitle("t1"))
            { StampLastUpdate = true });
        var many = await f.Gateway.ExecuteAuthorizedAsync(new UpdateManyOperation<SalesOrder>(Orders,
            new BsonDocument(), new BsonDocument("$inc", new BsonDocument("Amount", 1))));

        Assert.Equal((1L, 1L, 2L, 2L), (one.Matched, one.Modified, many.Matched, many.Modified));
        var (s1, s2) = (await Stored(f, "o1"), await Stored(f, "o2"));
        Assert.Equal(("t1", 6, "u1", 8), (s1.Title, s1.Amount, s1.LastUpdatedBy, s2.Amount));
        Assert.Null(s2.LastUpdatedBy);
    }

    [Fact]
    public async Task UpdateBsonSetsLegacyFieldsAndDropsServerManagedKeys()
    {
        var f = await SeededAsync();
        // With dropServerManagedKeys, LastUpdatedBy and RolesAllowedToRead are dropped instead of
        // refused; the same call without the flag is refused with ProtectedMetadata further down.
        var r = await f.Gateway.ExecuteAuthorizedAsync(UpdateBsonOperation.SetFields("orders", new BsonDocument("_id", "o2"),
            new Dictionary<string, object?> { ["Title"] = "legacy", ["Amount"] = 3, ["LastUpdatedBy"] = "x", ["RolesAllowedToRead"] = Other },
            dropServerManagedKeys: true));

        Assert.Equal((1L, 1L), (r.Matched, r.Modified));
        var s = await Stored(f, "o2");
        Assert.Equal(("legacy", 3, null), (s.Title, s.Amount, s.LastUpdatedBy));
        Assert.Equal(Clerk, s.RolesAllowedToRead);
    }

    [Fact]
    public async Task ReplaceKeepsProtectedAndUnwritableFieldsAndWritesTheRest()
    {
        var f = await SeededAsync(hidden: "Secret");
        // Secret is hidden, so "changed" is not written. CreatedBy, TenantId and the read ACL keep
        // their stored values, Title null is written as null, and LastUpdatedBy is stamped.
        var r = await f.Gateway.ExecuteAuthorizedAsync(new ReplaceOneOperation<SalesOrder>(Orders, new SalesOrder
        {
            Id = "o1", Title = null, Amount = 9, Secret = "changed", CreatedBy = "evil", TenantId = "evil",
            RolesAllowedToRead = Other, RolesAllowedToUpdate = Clerk, RolesAllowedToDelete = Clerk,
        }));

        Assert.Equal((1L, 1L), (r.Matched, r.Modified));
        var s = await Stored(f, "o1");
        Assert.Equal((null, 9, "s-o1", "seed", "seed", "u1"), (s.Title, s.Amount, s.Secret, s.CreatedBy, s.TenantId, s.LastUpdatedBy));
        Assert.Equal(Clerk, s.RolesAllowedToRead);
    }

    [Fact]
    public async Task UpsertOneInsertsStampedRowThenUpdatesItKeepingItsAcl()
    {
        var f = await SeededAsync();
        // A new id is inserted: Matched 0, Upserted 1, metadata stamped and the caller's CreatedBy
        // ignored.
        var inserted = await f.Gateway.ExecuteAuthorizedAsync(new UpsertOneOperation<SalesOrder>(Orders,
            new SalesOrder { Id = "n1", Title = "up", CreatedBy = "evil" }));
        var s = await Stored(f, "n1");
        Assert.Equal((0L, 1L), (inserted.Matched, inserted.Upserted));
        Assert.Equal(("up", "u1", f.Tenant, "u1"), (s.Title, s.CreatedBy, s.TenantId, s.LastUpdatedBy));
        Assert.Equal(Clerk, s.RolesAllowedToRead);

        // An existing id is updated in place: CreatedBy stays "seed" and the read ACL is kept.
        var updated = await f.Gateway.ExecuteAuthorizedAsync(new UpsertOneOperation<SalesOrder>(Orders,
            new SalesOrder { Id = "o1", Title = "up2", Amount = 5 }));
        s = await Stored(f, "o1");
        Assert.Equal((1L, 1L, 0L), (updated.Matched, updated.Modified, updated.Upserted));
        Assert.Equal(("up2", "seed", "u1"), (s.Title, s.CreatedBy, s.LastUpdatedBy));
        Assert.Equal(Clerk, s.RolesAllowedToRead);
    }

    [Fact]
    public async Task UpsertManyUpsertsEachAndReportsTheIdlessEntity()
    {
        var f = await SeededAsync();
        // The entity without an Id, index 1, is not executed; o1 is updated and n1 inserted,
        // giving one match, one modification and one upsert.
        var r = await f.Gateway.ExecuteAuthorizedAsync(new UpsertManyOperation<SalesOrder>(Orders, new[]
        {
            new SalesOrder { Id = "o1", Title = "x", Amount = 5 }, new SalesOrder { Title = "no id" }, new SalesOrder { Id = "n1", Title = "y" },
        }));

        Assert.Equal((1L, 1L, 1L), (r.Matched, r.Modified, r.Upserted));
        Assert.Equal(new[] { 1 }, r.NotExecutedIndexes);
        Assert.Equal(new[] { "n1=y", "o1=x", "o2=second" }, await Titles(f));
    }

    [Fact]
    public async Task DeleteRemovesOneManyAndByCollectionName()
    {
        var f = await SeededAsync();
        // o2, o3 and o4 all have Amount 7. After o1 is deleted by id and o2 by collection name,
        // the amount filter finds only o3 and o4, so it deletes 2.
        await f.Orders.InsertManyAsync(new[] { Row("o3", "third", 7), Row("o4", "fourth", 7) });

        var one = await f.Gateway.ExecuteAuthorizedAsync(new DeleteOperation<SalesOrder>(Orders, Id("o1")));
        var byName = await f.Gateway.ExecuteAuthorizedAsync(DeleteOperation<BsonDocument>.ByCollection("orders", new BsonDocument("_id", "o2")));
        var many = await f.Gateway.ExecuteAuthorizedAsync(new DeleteOperation<SalesOrder>(Orders,
            Builders<SalesOrder>.Filter.Eq(o => o.Amount, 7), many: true));

        Assert.Equal((1L, 1L, 2L), (one, byName, many));
        Assert.Empty(await Titles(f));
    }

    [Fact]
    public async Task SoftDeleteMarksLiveRowsAndRestoreUnmarksDeletedOnes()
    {
        var f = await SeededAsync();
        // The empty filter marks both live rows. The second call on o1 matches 0, since a row
        // already marked is outside its reach.
        var deleted = await f.Gateway.ExecuteAuthorizedAsync(new SoftDeleteOperation<SalesOrder>(Orders, new BsonDocument(), many: true));
        var again = await f.Gateway.ExecuteAuthorizedAsync(new SoftDeleteOperation<SalesOrder>(Orders, Id("o1")));
        Assert.Equal((2L, 0L), (deleted.Modified, again.Matched));
        var s = await Stored(f, "o1");
        Assert.Equal((true, "u1"), (s.IsMarkedToDelete, s.LastUpdatedBy));

        // Restore touches only o1; o2 stays marked.
        var restored = await f.Gateway.ExecuteAuthorizedAsync(new RestoreOperation<SalesOrder>(Orders, Id("o1")));
        Assert.Equal(1, restored.Modified);
        Assert.Equal((false, true), ((await Stored(f, "o1")).IsMarkedToDelete, (await Stored(f, "o2")).IsMarkedToDelete));
    }

    [Fact]
    public async Task BulkAllOrNothingRunsInsertUpdateReplaceAndDeleteTogether()
    {
        var f = await SeededAsync();
        // o3 exists only so the bulk has a row to delete.
        await f.Orders.InsertOneAsync(Row("o3", "third", 1));
        var r = await f.Gateway.ExecuteAuthorizedAsync(new BulkWriteOperation<SalesOrder>(Orders, new WriteModel<SalesOrder>[]
        {
            new InsertOneModel<SalesOrder>(new SalesOrder { Id = "n1", Title = "bulk" }),
            new UpdateOneModel<SalesOrder>(Id("o1"), SetTitle("b1")),
            new ReplaceOneModel<SalesOrder>(Id("o2"), new SalesOrder { Id = "o2", Title = "r2", Amount = 7, Secret = "s-o2" }),
            new DeleteOneModel<SalesOrder>(Id("o3")),
        }) { Mode = BulkMode.AllOrNothing });

        // Matched and Modified are 2 each, the update of o1 plus the replace of o2.
        Assert.Equal((1L, 2L, 2L, 1L, 0L), (r.Inserted, r.Matched, r.Modified, r.Deleted, r.Upserted));
        Assert.Equal(new[] { "n1=bulk", "o1=b1", "o2=r2" }, await Titles(f));
        // The replace keeps o2's CreatedBy "seed" and stamps LastUpdatedBy.
        Assert.Equal(("u1", "seed", "u1"), ((await Stored(f, "n1")).CreatedBy, (await Stored(f, "o2")).CreatedBy, (await Stored(f, "o2")).LastUpdatedBy));
    }

    [Fact]
    public async Task BulkPartialByRowRunsAuthorizedItemsAndReportsTheOthers()
    {
        // Secret is hidden, so index 1 is refused; index 2 targets no row. In PartialByRow mode
        // both are reported and the other three run.
        var f = await SeededAsync(hidden: "Secret");
        var r = await f.Gateway.ExecuteAuthorizedAsync(new BulkWriteOperation<SalesOrder>(Orders, new WriteModel<SalesOrder>[]
        {
            new InsertOneModel<SalesOrder>(new SalesOrder { Id = "n1", Title = "bulk" }),
            new UpdateOneModel<SalesOrder>(Id("o1"), Builders<SalesOrder>.Update.Set(o => o.Secret, "x")),
            new UpdateOneModel<SalesOrder>(Id("missing"), SetTitle("x")),
            new ReplaceOneModel<SalesOrder>(Id("o1"), new SalesOrder { Id = "o1", Title = "rep", Amount = 5 }),
            new DeleteOneModel<SalesOrder>(Id("o2")),
        }) { Mode = BulkMode.PartialByRow });

        Assert.Equal((1L, 1L, 1L, 1L), (r.Inserted, r.Matched, r.Modified, r.Deleted));
        Assert.Equal(new[] { 1, 2 }, r.NotExecutedIndexes);
        Assert.Equal(new[] { "n1=bulk", "o1=rep" }, await Titles(f));
        // The replace could not write the hidden Secret, so o1 keeps its seeded value.
        Assert.Equal("s-o1", (await Stored(f, "o1")).Secret);
    }

    [Fact]
    public async Task ParallelBulkWritesInBatchesAndReportsUnmatchedItems()
    {
        var f = await SeededAsync();
        // With batchSize 1 each item is its own batch, at most two running at once. The three
        // items that find a row or insert one make TotalProcessed 3; the missing row at index 1 is
        // reported.
        var r = await f.Gateway.ExecuteAuthorizedAsync(new UpdateBulkParallelOperation<SalesOrder>(Orders, new WriteModel<SalesOrder>[]
        {
            new UpdateOneModel<SalesOrder>(Id("o1"), SetTitle("p1")),
            new UpdateOneModel<SalesOrder>(Id("missing"), SetTitle("p")),
            new UpdateOneModel<SalesOrder>(Id("o2"), SetTitle("p2")),
            new InsertOneModel<SalesOrder>(new SalesOrder { Id = "n1", Title = "p3" }),
        }, batchSize: 1, maxDegreeOfParallelism: 2) { Mode = BulkMode.PartialByRow });

        Assert.True(r.Success);
        Assert.Equal((3, 2L, 2L), (r.TotalProcessed, r.MatchedCount, r.ModifiedCount));
        Assert.Equal(new[] { 1 }, r.NotExecutedItemIndexes);
        Assert.Equal(new[] { "n1=p3", "o1=p1", "o2=p2" }, await Titles(f));
    }

    // ---- the write rules ----

    [Fact]
    public async Task InsertRefusesAnUncreatableFieldAndClientAclThatDiffersFromTheStamp()
    {
        // Secret is hidden, so creating it is refused. A client read ACL that differs from the
        // stamped one is refused as ProtectedMetadata.
        var f = await SeededAsync(hidden: "Secret");

        Assert.Equal(DenyCode.FieldNotPermitted, await Denied(f, new InsertOneOperation<SalesOrder>(Orders,
            new SalesOrder { Id = "n1", Title = "t", Secret = "s" })));
        Assert.Equal(DenyCode.ProtectedMetadata, await Denied(f, new InsertOneOperation<SalesOrder>(Orders,
            new SalesOrder { Id = "n2", Title = "t", RolesAllowedToRead = Other })));
        // One bad entity refuses the whole InsertMany: n3 is not stored either.
        Assert.Equal(DenyCode.FieldNotPermitted, await Denied(f, new InsertManyOperation<SalesOrder>(Orders, new[]
            { new SalesOrder { Id = "n3", Title = "ok" }, new SalesOrder { Id = "n4", Secret = "s" } })));

        Assert.Equal(new[] { "o1=first", "o2=second" }, await Titles(f));
    }

    [Fact]
    public async Task UpdateRefusesProtectedUnwritableAndUnreadableFieldsAndPipelines()
    {
        var f = await SeededAsync(hidden: "Secret");

        // Writing CreatedBy is refused as ProtectedMetadata, as is LastUpdatedBy through SetFields
        // without dropServerManagedKeys.
        Assert.Equal(DenyCode.ProtectedMetadata, await Denied(f, new UpdateOneOperation<SalesOrder>(Orders, Id("o1"),
            Builders<SalesOrder>.Update.Set(o => o.CreatedBy, "me"))));
        Assert.Equal(DenyCode.ProtectedMetadata, await Denied(f, UpdateBsonOperation.SetFields("orders",
            new BsonDocument("_id", "o1"), new Dictionary<string, object?> { ["Title"] = "t", ["LastUpdatedBy"] = "me" })));
        Assert.Equal(DenyCode.FieldNotPermitted, await Denied(f, new UpdateOneOperation<SalesOrder>(Orders, Id("o1"),
            Builders<SalesOrder>.Update.Set(o => o.Secret, "me"))));
        // Even a filter naming unreadable Secret is refused, so a match count cannot reveal its
        // value.
        Assert.Equal(DenyCode.FieldNotPermitted, await Denied(f, new UpdateManyOperation<SalesOrder>(Orders,
            Builders<SalesOrder>.Filter.Eq(o => o.Secret, "s-o1"), SetTitle("probe"))));
        // This pipeline update copies Secret into Title and is refused with UnsupportedOperation.
        var pipeline = Builders<SalesOrder>.Update.Pipeline(new[] { new BsonDocument("$set", new BsonDocument("Title", "$Secret")) });
        Assert.Equal(DenyCode.UnsupportedOperation, await Denied(f, new UpdateOneOperation<SalesOrder>(Orders, Id("o1"), pipeline)));

        Assert.Equal(new[] { "o1=first", "o2=second" }, await Titles(f));
        Assert.Equal("seed", (await Stored(f, "o1")).CreatedBy);
    }

    [Fact]
    public async Task UpdateAndDeleteReachOnlyRowsTheirAclAndSoftDeleteModeAdmit()
    {
        var f = await SeededAsync();
        // o3's update and delete ACLs name only "other", and o4 is soft-deleted.
        await f.Orders.InsertManyAsync(new[]
        {
            Row("o3", "third", 1, update: Other, delete: Other), Row("o4", "fourth", 1, deleted: true),
        });

        // The empty-filter update matches o1 and o2 only: o3 is excluded by its ACL and o4 by the
        // default soft-delete filtering. SoftDeleteMode.Only reverses that and matches just o4.
        var updated = await f.Gateway.ExecuteAuthorizedAsync(new UpdateManyOperation<SalesOrder>(Orders, new BsonDocument(),
            new BsonDocument("$set", new BsonDocument("Title", "m"))));
        var onlyDeleted = await f.Gateway.ExecuteAuthorizedAsync(new UpdateBsonOperation("orders", new BsonDocument(),
            new BsonDocument("$set", new BsonDocument("Amount", 0)), many: true) { SoftDelete = SoftDeleteMode.Only });
        Assert.Equal((2L, 1L), (updated.Matched, onlyDeleted.Matched));
        Assert.Equal(new[] { "o1=m", "o2=m", "o3=third", "o4=fourth" }, await Titles(f));
        Assert.Equal(0, (await Stored(f, "o4")).Amount);

        // The clerk may delete o1 and o2 only, so 2 rows go; o3 and o4 remain.
        Assert.Equal(2, await f.Gateway.ExecuteAuthorizedAsync(new DeleteOperation<SalesOrder>(Orders, new BsonDocument(), many: true)));
        Assert.Equal(new[] { "o3=third", "o4=fourth" }, await Titles(f));
    }

    [Fact]
    public async Task ReplaceWritesNothingForNoChangeRetriesAConcurrentChangeAndRefusesAStaleVersion()
    {
        var f = await SeededAsync(hidden: "Secret");
        // Values equal to the stored row write nothing: Modified 0 and no LastUpdatedBy stamp.
        var same = await f.Gateway.ExecuteAuthorizedAsync(new ReplaceOneOperation<SalesOrder>(Orders,
            new SalesOrder { Id = "o1", Title = "first", Amount = 5 }));
        Assert.Equal((1L, 0L), (same.Matched, same.Modified));
        Assert.Null((await Stored(f, "o1")).LastUpdatedBy);

        var raced = new ReplaceOneOperation<SalesOrder>(Orders, new SalesOrder { Id = "o1", Title = "mine", Amount = 5 })
        {
            // On the first attempt the hook changes the row before the guarded write, so that
            // write fails; the retry writes "mine".
            BeforeGuardedWrite = async attempt => { if (attempt == 0) await f.Orders.UpdateOneAsync(Id("o1"), SetTitle("theirs")); },
        };
        Assert.Equal(1, (await f.Gateway.ExecuteAuthorizedAsync(raced)).Modified);
        Assert.Equal("mine", (await Stored(f, "o1")).Title);

        var noRetry = new ReplaceOneOperation<SalesOrder>(Orders, new SalesOrder { Id = "o2", Title = "mine", Amount = 7 })
        {
            // With no retries and a change before every attempt, the replace throws a conflict.
            MaxRetries = 0, BeforeGuardedWrite = _ => f.Orders.UpdateOneAsync(Id("o2"), SetTitle("theirs")),
        };
        await Assert.ThrowsAsync<DataAccessConflictException>(() => f.Gateway.ExecuteAuthorizedAsync(noRetry));
        await Assert.ThrowsAsync<DataAccessConflictException>(() => f.Gateway.ExecuteAuthorizedAsync(
            new ReplaceOneOperation<SalesOrder>(Orders, new SalesOrder { Id = "o2", Title = "stale", Amount = 6 }) { VersionField = "Amount" }));
        Assert.Equal("theirs", (await Stored(f, "o2")).Title);
    }

    [Fact]
    public async Task UpsertOnAResourceWithItsOwnSoftDeleteFieldInsertsLiveRowsAndUpdatesLiveRows()
    {
        // IsMarkedToDelete appears in the manifest only as softDeleteField, so this makes Archived
        // the soft-delete field.
        var f = await SeededAsync(GatewayFixture.ResourceManifestJson.Replace("IsMarkedToDelete", "Archived"));

        await f.Gateway.ExecuteAuthorizedAsync(new UpsertOneOperation<SalesOrder>(Orders, new SalesOrder { Id = "n1", Title = "new" }));
        var updated = await f.Gateway.ExecuteAuthorizedAsync(new UpsertManyOperation<SalesOrder>(Orders,
            new[] { new SalesOrder { Id = "o1", Title = "changed", Amount = 5 } }));

        Assert.Equal((1L, 1L, 0L), (updated.Matched, updated.Modified, updated.Upserted));
        Assert.Equal(new[] { "n1=new", "o1=changed", "o2=second" }, await Titles(f));
        // Read as a raw BsonDocument so the check requires Archived to be present on the inserted
        // row; the indexer throws if the key is absent.
        var stored = await f.Database.GetCollection<BsonDocument>("orders").Find(new BsonDocument("_id", "n1")).SingleAsync();
        Assert.False(stored["Archived"].AsBoolean);
        Assert.False((await Stored(f, "o1")).Archived);
    }

    [Fact]
    public async Task UpsertOntoASoftDeletedIdIsAConflictNotAWrite()
    {
        var f = await SeededAsync();
        // o3 exists but is soft-deleted, so upserting onto its id is a conflict, not an insert or
        // an update.
        await f.Orders.InsertOneAsync(Row("o3", "gone", 1, deleted: true));

        await Assert.ThrowsAsync<UpsertConflictException>(() => f.Gateway.ExecuteAuthorizedAsync(
            new UpsertOneOperation<SalesOrder>(Orders, new SalesOrder { Id = "o3", Title = "back" })));
        // In UpsertMany the same id is reported at index 0 while o1 is still updated, and o3 keeps
        // "gone".
        var many = await f.Gateway.ExecuteAuthorizedAsync(new UpsertManyOperation<SalesOrder>(Orders, new[]
            { new SalesOrder { Id = "o3", Title = "back" }, new SalesOrder { Id = "o1", Title = "x", Amount = 5 } }));

        Assert.Equal((1L, 0L), (many.Matched, many.Upserted));
        Assert.Equal(new[] { 0 }, many.NotExecutedIndexes);
        Assert.Equal(new[] { "o1=x", "o2=second", "o3=gone" }, await Titles(f));
    }

    [Fact]
    public async Task SoftDeleteAndRestoreUseTheDefaultFieldWhenTheResourceDeclaresNone()
    {
        // Assert.NotEqual confirms the replacement matched; string.Replace with no match returns
        // the same text and the test would then not cover a null field.
        var manifest = GatewayFixture.ResourceManifestJson.Replace("\"softDeleteField\": \"IsMarkedToDelete\"", "\"softDeleteField\": null");
        Assert.NotEqual(GatewayFixture.ResourceManifestJson, manifest);
        var f = await SeededAsync(manifest);
        var gateway = f.Gateway;

        // With no declared field, soft delete sets IsMarkedToDelete, as the check below shows.
        var deleted = await gateway.ExecuteAuthorizedAsync(new SoftDeleteOperation<SalesOrder>(Orders, Id("o1")));
        var again = await gateway.ExecuteAuthorizedAsync(new SoftDeleteOperation<SalesOrder>(Orders, Id("o1")));
        Assert.Equal((1L, 0L), (deleted.Modified, again.Matched));
        Assert.True((await Stored(f, "o1")).IsMarkedToDelete);

        // Only o1 was marked, so restoring on an empty filter modifies 1.
        var restored = await gateway.ExecuteAuthorizedAsync(new RestoreOperation<SalesOrder>(Orders, new BsonDocument(), many: true));
        Assert.Equal(1, restored.Modified);
        Assert.False((await Stored(f, "o1")).IsMarkedToDelete);
    }

    [Fact]
    public async Task BulkAllOrNothingWritesNothingWhenAnItemIsDeniedOrItsRowIsMissing()
    {
        var f = await SeededAsync(hidden: "Secret");
        // Typed as WriteModel so each array literal below infers WriteModel<SalesOrder>[].
        WriteModel<SalesOrder> insert = new InsertOneModel<SalesOrder>(new SalesOrder { Id = "n1", Title = "bulk" });

        // With no Mode set, one refused item fails the whole bulk; Items reports the insert as
        // authorized and the Secret update as not.
        var denied = await Assert.ThrowsAsync<BulkAuthorizationException>(() => f.Gateway.ExecuteAuthorizedAsync(
            new BulkWriteOperation<SalesOrder>(Orders, new[] { insert,
                new UpdateOneModel<SalesOrder>(Id("o1"), Builders<SalesOrder>.Update.Set(o => o.Secret, "x")) })));
        Assert.Equal(DenyCode.FieldNotPermitted, denied.Code);
        Assert.Equal(new[] { true, false }, denied.Items.Select(i => i.Authorized));

        // A delete of a row that does not exist is reported as RowAclDenied and again nothing is
        // written.
        var missing = await Assert.ThrowsAsync<BulkAuthorizationException>(() => f.Gateway.ExecuteAuthorizedAsync(
            new BulkWriteOperation<SalesOrder>(Orders, new[] { insert, new DeleteOneModel<SalesOrder>(Id("missing")) })));
        Assert.Equal(DenyCode.RowAclDenied, missing.Code);
        await Assert.ThrowsAsync<BulkAuthorizationException>(() => f.Gateway.ExecuteAuthorizedAsync(
            new UpdateBulkParallelOperation<SalesOrder>(Orders, new[] { insert, new UpdateOneModel<SalesOrder>(Id("missing"), SetTitle("x")) })));
        Assert.Equal(new[] { "o1=first", "o2=second" }, await Titles(f));

        // AfterPrecheck deletes o1 after its check passed, so the write finds the row gone and
        // throws a conflict.
        var vanishing = new BulkWriteOperation<SalesOrder>(Orders, new WriteModel<SalesOrder>[] { new UpdateOneModel<SalesOrder>(Id("o1"), SetTitle("x")) })
        {
            AfterPrecheck = () => f.Orders.DeleteOneAsync(Id("o1")),
        };
        await Assert.ThrowsAsync<DataAccessConflictException>(() => f.Gateway.ExecuteAuthorizedAsync(vanishing));
    }
}
