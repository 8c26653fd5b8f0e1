/*
 * Checks MongoPolicyStore against its own database, and checks the CachingPolicySnapshotProvider
 * that reads from it. Each test builds rules with Rule and seeds them through InsertRulesAsync. It
 * then drives one store operation (indexes, insert conflicts, conditional updates, exact deletes,
 * version pointers, field classes, field notes or the change log) and asserts on both the results
 * and the raw collections. Some tests edit stored documents directly through Rules, so a row's
 * fields no longer agree with its stored ContentHash. The cache tests wrap the store in
 * CountingLoader to count reloads and to make loads fail.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using ObvaRen.Data.Authorization.Tests.Support;
using Xunit;

namespace ObvaRen.Data.Authorization.Tests;

/// <summary>MongoPolicyStore on the stand-in, and the snapshot cache it feeds.</summary>
public class PolicyStoreTests
{
    /// <summary>
    /// Tenant id and policy scope used by every Rule and by most pointer calls; "billing" and "t2"
    /// appear only as the other scope or tenant.
    /// </summary>
    private const string T = "t1", S = "sales";
    /// <summary>
    /// A fixed UTC instant, so that stored ChangedAtUtc and UpdatedAtUtc values can be compared
    /// exactly; later attributions shift it by minutes, hours or days.
    /// </summary>
    private static readonly DateTime At = new(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Default attribution for writes; its "admin" comes back as ChangedBy on rules and UpdatedBy
    /// on pointers.
    /// </summary>
    private static readonly ChangeAttribution By = new("admin", "test", At);

    /// <summary>
    /// "policy_" plus the first 16 of the 32 hex digits of a GUID in "N" format. xUnit builds a new
    /// instance per test, so each test starts on an empty database, with no rules and no pointers.
    /// </summary>
    private readonly IMongoDatabase _db = GatewayFixture.Client.GetDatabase("policy_" + Guid.NewGuid().ToString("N")[..16]);
    /// <summary>
    /// ContentCountInterval is zero unless a value is given. Several stores may share _db, as the
    /// index test does.
    /// </summary>
    private MongoPolicyStore NewStore(TimeSpan? countInterval = null) =>
        new(_db, new MongoPolicyStoreOptions { ContentCountInterval = countInterval ?? TimeSpan.Zero });
    /// <summary>
    /// Raw handle on the rules collection, used to count documents and to edit rows behind the
    /// store's back.
    /// </summary>
    private IMongoCollection<BsonDocument> Rules => _db.GetCollection<BsonDocument>(MongoPolicyStoreOptions.DefaultRulesCollectionName);

    /// <summary>
    /// With neither field nor cls, the rule is Entity-layer and CanDelete is true; otherwise it is
    /// Field-layer with CanDelete null. The tests rely on Rule("Title") and Rule("Title", read:
    /// false) sharing a UniqueKey but not a ContentHash. They also rely on version being part of
    /// the key, since Rule() and Rule(version: 2) both insert.
    /// </summary>
    private static PolicyRule Rule(string? field = null, bool? read = true, int version = 1, string role = "clerk",
        string? batch = null, string? cls = null) => new()
    {
        TenantId = T, PolicyScope = S, RoleKey = role, EntityKey = "SalesOrder", CollectionName = "orders",
        Scope = field is null && cls is null ? PolicyLayer.Entity : PolicyLayer.Field, FieldPath = field, FieldClassId = cls,
        CanRead = read, CanCreate = true, CanUpdate = true,
        CanDelete = field is null && cls is null ? true : null, Enabled = true, PolicyVersion = version, ImportBatchId = batch,
    };

    /// <summary>
    /// Asserts that every rule was inserted, so callers must pass rules with distinct keys.
    /// </summary>
    private async Task<MongoPolicyStore> SeededAsync(params PolicyRule[] rules)
    {
        var store = NewStore();
        var res = await store.InsertRulesAsync(rules, By);
        Assert.Equal(rules.Length, res.InsertedUniqueKeys.Count);
        return store;
    }

    // ------------------------------------------------------------------ jobs
    [Fact]
    public async Task EnsureIndexes_CreatesTheNamedIndexes()
    {
        var store = NewStore();
        await store.EnsureIndexesAsync();
        // Running EnsureIndexesAsync again from another store instance must not throw.
        await NewStore().EnsureIndexesAsync(); // a second store on the same database is a no-op
        // Reads each index's "name" from listIndexes on the given collection.
        async Task<List<string>> Names(string coll) =>
            (await (await _db.GetCollection<BsonDocument>(coll).Indexes.ListAsync()).ToListAsync()).Select(i => i["name"].AsString).ToList();
        var rules = await Names(MongoPolicyStoreOptions.DefaultRulesCollectionName);
        Assert.Contains("ux_UniqueKey", rules);
        Assert.Contains("ix_ImportBatchId", rules);
        Assert.Contains("ix_Tenant_Scope_Version_Enabled", rules);
        Assert.Contains("ix_Tenant_Scope_Version_ChangedAt", rules);
        Assert.Contains("ux_Class_UniqueKey", await Names(MongoPolicyStoreOptions.DefaultFieldClassesCollectionName));
        Assert.Contains("ux_Tenant_Scope", await Names(MongoPolicyStoreOptions.DefaultVersionsCollectionName));
    }

    [Fact]
    public async Task InsertRules_ReportsInsertedKeysAndEachConflictKind()
    {
        var store = await SeededAsync(Rule(), Rule("Title"));
        // Inserts four rules against two stored ones, with another attribution a day later.
        var res = await store.InsertRulesAsync(new[]
        {
            Rule(),                       // identical to the stored row
            Rule("Title", read: false),   // same key, other content
            Rule("Amount"),               // new
            Rule("Amount", read: false),  // repeated key in the input
        }, new ChangeAttribution("other", "again", At.AddDays(1)));

        // Only the first Amount is inserted. The repeated Amount at input position 3 is not
        // written, even though its content differs.
        Assert.Equal(new[] { Rule("Amount").UniqueKey() }, res.InsertedUniqueKeys);
        // Conflicts follow input order, and the newly inserted Amount produces none.
        Assert.Equal(new[] { RuleConflictKinds.Identical, RuleConflictKinds.ContentConflict, RuleConflictKinds.DuplicateInInput },
            res.Conflicts.Select(c => c.Kind));
        // ExistingContentHash comes from the stored row and IncomingContentHash from the rule
        // being inserted.
        Assert.Equal(Rule("Title").ContentHash(), res.Conflicts[1].ExistingContentHash);
        Assert.Equal(Rule("Title", read: false).ContentHash(), res.Conflicts[1].IncomingContentHash);
        Assert.True(res.HasBlockingConflicts);
        // The two seeded rows plus the one new Amount row make 3.
        Assert.Equal(3, await Rules.CountDocumentsAsync(FilterDefinition<BsonDocument>.Empty));
    }

    [Fact]
    public async Task FindByBatchAndByUniqueKeys_ReturnStoredRules()
    {
        var store = await SeededAsync(Rule(batch: "b1"), Rule("Title", batch: "b1"), Rule("Amount", batch: "b2"));

        var batch = await store.FindByBatchAsync("b1");
        // FindByBatchAsync returns only b1's rows, in ordinal order of unique key.
        Assert.Equal(new[] { Rule().UniqueKey(), Rule("Title").UniqueKey() }.OrderBy(k => k, StringComparer.Ordinal),
            batch.Select(r => r.UniqueKey()));
        // ChangedBy is stamped from the attribution given to InsertRulesAsync.
        Assert.All(batch, r => Assert.Equal("admin", r.ChangedBy));

        // The unknown key is skipped and the repeated key collapses, leaving one result.
        var byKey = await store.FindStoredByUniqueKeysAsync(new[] { Rule("Amount").UniqueKey(), "missing", Rule("Amount").UniqueKey() });
        var one = Assert.Single(byKey);
        // IsIntegral holds because the stored row still hashes to its StoredContentHash.
        Assert.True(one.IsIntegral);
        Assert.Equal(Rule("Amount").ContentHash(), one.StoredContentHash);
        Assert.Equal(At, one.Rule.ChangedAtUtc);
        Assert.Single(await store.FindByUniqueKeysAsync(new[] { Rule().UniqueKey() }));
    }

    [Fact]
    public async Task ConditionalUpdate_OneAndMany_ReplaceOnlyWhenHashMatches()
    {
        var store = await SeededAsync(Rule(), Rule("Title"), Rule("Amount"));
        var key = Rule().UniqueKey();

        // Succeeds because the expected hash matches the stored row. Afterwards the row holds
        // read: false, so the next call, which still expects the old hash, is refused.
        Assert.True(await store.UpdateRuleConditionalAsync(key, Rule().ContentHash(), Rule(read: false), By));
        Assert.False(await store.UpdateRuleConditionalAsync(key, Rule().ContentHash(), Rule(read: null), By));
        // The refused write left CanRead as false.
        Assert.False((await store.FindByUniqueKeysAsync(new[] { key }))[0].CanRead);

        // The batch form returns the keys whose update did not apply.
        var failed = await store.UpdateRulesConditionalAsync(new[]
        {
            new ConditionalRuleUpdate(Rule("Title").UniqueKey(), Rule("Title").ContentHash(), Rule("Title", read: false)),
            new ConditionalRuleUpdate(Rule("Amount").UniqueKey(), "stale", Rule("Amount", read: false)),
            new ConditionalRuleUpdate(Rule("Secret").UniqueKey(), "any", Rule("Secret", read: false)),
        }, By);
        // Amount fails on a stale hash and Secret fails because no row exists; both are returned
        // in ordinal key order.
        Assert.Equal(new[] { Rule("Amount").UniqueKey(), Rule("Secret").UniqueKey() }.OrderBy(k => k, StringComparer.Ordinal), failed);
        var now = await store.FindByUniqueKeysAsync(new[] { Rule("Title").UniqueKey(), Rule("Amount").UniqueKey() });
        // Title took its update; Amount kept CanRead true.
        Assert.Equal(new bool?[] { false, true }, now.Select(r => r.CanRead));
    }

    [Fact]
    public async Task DeleteExact_ReportsDeletedAbsentAndChanged()
    {
        var store = await SeededAsync(Rule(), Rule("Title"));
        // Three requests give the three outcomes: a matching hash deletes the row, a wrong hash
        // leaves it, and a missing row is reported absent.
        var res = await store.DeleteExactAsync(new[]
        {
            new ExactDeleteRequest(Rule().UniqueKey(), Rule().ContentHash()),
            new ExactDeleteRequest(Rule("Title").UniqueKey(), Rule("Title", read: false).ContentHash()),
            new ExactDeleteRequest(Rule("Amount").UniqueKey(), Rule("Amount").ContentHash()),
        });
        Assert.Equal(new[] { Rule().UniqueKey() }, res.Deleted);
        Assert.Equal(new[] { Rule("Amount").UniqueKey() }, res.AlreadyAbsent);
        var changed = Assert.Single(res.ChangedConflicts);
        // ExistingContentHash is the stored hash, not the one in the request.
        Assert.Equal((Rule("Title").UniqueKey(), Rule("Title").ContentHash(), RuleConflictKinds.ContentChanged),
            (changed.UniqueKey, changed.ExistingContentHash, changed.Kind));
        // Only the Title row survives.
        Assert.Equal(1, await Rules.CountDocumentsAsync(FilterDefinition<BsonDocument>.Empty));
    }

    [Fact]
    public async Task ActivateReadAndDeactivateIfActive()
    {
        // Versions 1 and 2 coexist as separate rows, which activation needs.
        var store = await SeededAsync(Rule(), Rule(version: 2));
        // With no pointer document the active version is null.
        Assert.Null(await store.GetActiveVersionAsync(T, S));
        await store.ActivateVersionAsync(T, S, 1, By);
        Assert.Equal(1, await store.GetActiveVersionAsync(T, S));
        await store.ActivateVersionAsync(T, S, 2, By);
        Assert.Equal(2, await store.GetActiveVersionAsync(T, S));

        // Deactivation applies only when the named version is the active one; 2 is active here, so
        // nothing changes.
        Assert.False(await store.DeactivateVersionIfActiveAsync(T, S, 1, By));
        Assert.Equal(2, await store.GetActiveVersionAsync(T, S));
        Assert.True(await store.DeactivateVersionIfActiveAsync(T, S, 2, By));
        Assert.Null(await store.GetActiveVersionAsync(T, S));
        var p = await store.GetPointerAsync(T, S);
        // Each pointer write raises the revision: activate 1, activate 2 and deactivate give 3.
        Assert.Equal((false, 3L), (p.HasActiveVersion, p.Revision));
        // Version 3 has no rules, so it cannot be activated.
        await Assert.ThrowsAsync<PolicyActivationException>(() => store.ActivateVersionAsync(T, S, 3, By));
    }

    [Fact]
    public async Task ListPointers_ShowsEachScopeOfTheTenantInOrder()
    {
        var other = Rule(); other.PolicyScope = "billing";
        var store = await SeededAsync(Rule(), other);
        await store.ActivateVersionAsync(T, S, 1, By);
        await store.ActivateVersionAsync(T, "billing", 1, new ChangeAttribution("boss", "go", At.AddHours(1)));
        await store.DeactivateVersionIfActiveAsync(T, "billing", 1, new ChangeAttribution("boss", "stop", At.AddHours(2)));

        var list = await store.ListPointersAsync(T);
        // Scopes come back in ordinal order: "billing" before "sales".
        Assert.Equal(new[] { "billing", S }, list.Select(p => p.PolicyScope));
        // billing was written twice (activate, then deactivate), so revision is 2; UpdatedBy and
        // UpdatedAtUtc come from the last write.
        Assert.Equal((null, 2L, "boss", At.AddHours(2)), (list[0].ActiveVersion, list[0].Revision, list[0].UpdatedBy, list[0].UpdatedAtUtc));
        Assert.Equal((1, 1L, "admin"), (list[1].ActiveVersion, list[1].Revision, list[1].UpdatedBy));
        // A tenant with no pointers yields an empty list rather than an error.
        Assert.Empty(await store.ListPointersAsync("t2"));
    }

    [Fact]
    public async Task InsertFieldClasses_AreLoadedWithTheActiveVersion()
    {
        // cls alone makes the rule Field-layer with FieldClassId "pii" and no FieldPath.
        var store = await SeededAsync(Rule(), Rule(cls: "pii"));
        await store.InsertFieldClassesAsync(new[] { new PolicyFieldClass(T, S, 1, "SalesOrder", "pii", new[] { "Secret", "Title" }) });
        // A field class with no fields is rejected.
        await Assert.ThrowsAsync<PolicyStoreException>(() =>
            store.InsertFieldClassesAsync(new[] { new PolicyFieldClass(T, S, 1, "SalesOrder", "bad", Array.Empty<string>()) }));
        await store.ActivateVersionAsync(T, S, 1, By);

        var loaded = await store.LoadActiveAsync(T, S);
        var c = Assert.Single(loaded.FieldClasses);
        Assert.Equal("pii", c.ClassId);
        // Fields come back in the order they were inserted.
        Assert.Equal(new[] { "Secret", "Title" }, c.Fields);
        Assert.Equal(2, loaded.Rules.Count);
    }

    [Fact]
    public async Task FieldNotes_WriteOnlyAgainstTheExpectedRevision()
    {
        var store = NewStore();
        PolicyFieldNote Note(string text) => new()
        {
            TenantId = T, EntityKey = "SalesOrder", FieldPath = "Secret", Note = text, ChangedBy = "dev", ChangedAtUtc = At,
        };
        // Expected revision 0 means that no note exists yet. The first write creates revision 1,
        // so a second write at 0 is refused. Writing at 1 gives revision 2, and a later write at 1
        // is stale.
        Assert.True(await store.SetFieldNoteConditionalAsync(Note("first"), 0));
        Assert.False(await store.SetFieldNoteConditionalAsync(Note("again new"), 0));
        Assert.True(await store.SetFieldNoteConditionalAsync(Note("second"), 1));
        Assert.False(await store.SetFieldNoteConditionalAsync(Note("stale"), 1));

        var notes = await store.FindFieldNotesAsync(T, "SalesOrder");
        // The single entry exposes its note through Value.
        var n = Assert.Single(notes).Value;
        Assert.Equal(("Secret", "second", 2L, "dev", At), (n.FieldPath, n.Note, n.Revision, n.ChangedBy, n.ChangedAtUtc));
        Assert.Empty(await store.FindFieldNotesAsync(T, "Other"));
    }

    [Fact]
    public async Task ChangeLog_AppendsAndPagesNewestFirstWithFilters()
    {
        var store = NewStore();
        // Each entry records a change from true to false, stamped minute minutes after At.
        PolicyChangeLogEntry E(int minute, string role, string field, string by, string action = "update") => new()
        {
            TenantId = T, PolicyScope = S, PolicyVersion = 1, EntityKey = "SalesOrder", RoleKey = role, FieldPath = field,
            Action = action, From = true, To = false, ChangedBy = by, Reason = "r", ChangedAtUtc = At.AddMinutes(minute),
        };
        // The note-action entry carries an empty RoleKey and is still accepted.
        await store.AppendChangeLogAsync(new[]
        {
            E(1, "clerk", "Title", "ann"), E(2, "clerk", "Amount", "bob"), E(3, "boss", "Secret", "ann"),
            E(4, "", "Secret", "ann", PolicyChangeLogEntry.NoteAction),
        });
        // The same empty RoleKey on an "update" entry is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => store.AppendChangeLogAsync(new[] { E(5, "", "x", "ann") }));

        // Newest first, the order is minutes 4, 3, 2, 1. Skip 1 and Limit 2 leave minutes 3 and 2,
        // Secret and Amount. TotalCount still counts all 4.
        var page = await store.FindChangeLogAsync(new PolicyChangeLogQuery { TenantId = T, Skip = 1, Limit = 2 });
        Assert.Equal(4, page.TotalCount);
        Assert.Equal(new[] { "Secret", "Amount" }, page.Items.Select(i => i.FieldPath));
        Assert.Equal((true, false, 1, At.AddMinutes(3)), (page.Items[0].From, page.Items[0].To, page.Items[0].PolicyVersion, page.Items[0].ChangedAtUtc));

        var clerk = await store.FindChangeLogAsync(new PolicyChangeLogQuery { TenantId = T, RoleKey = "clerk" });
        // The role filter also returns the minute-4 note entry, whose RoleKey is empty, ahead of
        // the two clerk updates.
        Assert.Equal(new[] { PolicyChangeLogEntry.NoteAction, "update", "update" }, clerk.Items.Select(i => i.Action));
        // The search text is trimmed and matched without regard to case, so " BOB " finds
        // ChangedBy "bob".
        var search = await store.FindChangeLogAsync(new PolicyChangeLogQuery { TenantId = T, RoleKey = "clerk", Search = " BOB " });
        Assert.Equal("Amount", Assert.Single(search.Items).FieldPath);
        Assert.Equal(0, (await store.FindChangeLogAsync(new PolicyChangeLogQuery { TenantId = T, EntityKey = "Other" })).TotalCount);
    }

    [Fact]
    public async Task SnapshotProvider_LoadsActivePolicyFromTheStore_AndInvalidateReloads()
    {
        var store = await SeededAsync(Rule(), Rule("Title"));
        await store.ActivateVersionAsync(T, S, 1, By);
        await store.InsertFieldClassesAsync(new[] { new PolicyFieldClass(T, S, 1, "SalesOrder", "pii", new[] { "Secret" }) });
        // Default cache options; the snapshot must be reused across calls.
        var cache = new CachingPolicySnapshotProvider(store);

        var snap = await cache.GetSnapshotAsync(T, S);
        Assert.Equal((1, 2, 1), (snap.Version, snap.Rules.Count, snap.FieldClasses.Count));
        // A repeat call returns the cached instance without rebuilding it.
        Assert.Same(snap, await cache.GetSnapshotAsync(T, S));

        await store.InsertRulesAsync(new[] { Rule("Amount") }, By);
        Assert.Same(snap, await cache.GetSnapshotAsync(T, S)); // still within the poll interval
        cache.Invalidate(T, S);
        // Invalidate drops the entry, so the next call reloads and sees all 3 rules.
        Assert.Equal(3, (await cache.GetSnapshotAsync(T, S)).Rules.Count);
    }

    // ------------------------------------------------------------------ conflict classification

    private static FilterDefinition<BsonDocument> ById(PolicyRule r) => new BsonDocument("_id", MongoPolicyStore.RuleDocumentId(r.UniqueKey()));
    /// <summary>
    /// Because the store is bypassed, ContentHash no longer describes the edited fields.
    /// </summary>
    private Task TamperAsync(PolicyRule r, string field, BsonValue value) =>   // edits a stored row, keeping its ContentHash
        Rules.UpdateOneAsync(ById(r), new BsonDocument("$set", new BsonDocument(field, value)));
    /// <summary>
    /// Revision of the (T, S) pointer, used to see which writes raise it.
    /// </summary>
    private async Task<long> RevisionAsync(MongoPolicyStore store) => (await store.GetPointerAsync(T, S)).Revision;

    [Fact]
    public async Task InsertRules_IdenticalDoesNotBlock_AndOnlyNewRowsOfTheActiveVersionBumpItsRevision()
    {
        var store = await SeededAsync(Rule(), Rule(version: 2));
        await store.ActivateVersionAsync(T, S, 1, By);

        // Same content under another batch id and attribution counts as Identical, so
        // ImportBatchId is not part of the content hash.
        var again = await store.InsertRulesAsync(new[] { Rule(batch: "other") }, new ChangeAttribution("x", "y", At.AddDays(1)));
        Assert.Equal(RuleConflictKinds.Identical, Assert.Single(again.Conflicts).Kind);
        Assert.False(again.HasBlockingConflicts);
        // Activation set the revision to 1, and the identical insert left it there.
        Assert.Equal(1, await RevisionAsync(store));

        // A new row of the inactive version 2 does not change the active pointer.
        await store.InsertRulesAsync(new[] { Rule("Title", version: 2) }, By);
        Assert.Equal(1, await RevisionAsync(store));
        // A new row of active version 1 raises the revision to 2.
        await store.InsertRulesAsync(new[] { Rule("Title") }, By);
        Assert.Equal(2, await RevisionAsync(store));
    }

    [Fact]
    public async Task InsertRules_TamperedOrUnreadableStoredRowIsNeverIdentical()
    {
        var store = await SeededAsync(Rule(), Rule("Title"));
        // Gives the stored row another rule's hash, so its fields match the incoming rule but its
        // hash does not.
        await Rules.UpdateOneAsync(ById(Rule()), new BsonDocument("$set", new BsonDocument("ContentHash", Rule(read: false).ContentHash())));
        // Enabled becomes a string, so the row cannot be read back as a rule.
        await TamperAsync(Rule("Title"), "Enabled", "yes");

        // The fields still match the incoming rule, but the stored hash does not: not identical.
        var res = await store.InsertRulesAsync(new[] { Rule(), Rule("Title") }, By);
        Assert.Equal(new[] { RuleConflictKinds.ContentConflict, RuleConflictKinds.ContentConflict }, res.Conflicts.Select(c => c.Kind));
        // For the unreadable row the store reports the hash as stored.
        Assert.Equal(Rule("Title").ContentHash(), res.Conflicts[1].ExistingContentHash); // the raw stored hash
        Assert.True(res.HasBlockingConflicts);
        // Both keys already exist, so nothing is inserted.
        Assert.Empty(res.InsertedUniqueKeys);
    }

    // ------------------------------------------------------------------ conditional writes

    [Fact]
    public async Task ConditionalUpdate_MetadataOnlyKeepsRevision_ContentBumpsIt_TamperedRowsAndKeyChangesAreRefused()
    {
        var store = await SeededAsync(Rule(), Rule("Title"));
        await store.ActivateVersionAsync(T, S, 1, By);
        var key = Rule().UniqueKey();

        // Only the batch id and attribution differ, so the content hash is unchanged. The row is
        // re-stamped, but the revision stays at 1.
        Assert.True(await store.UpdateRuleConditionalAsync(key, Rule().ContentHash(), Rule(batch: "b9"), new ChangeAttribution("eve", "re-stamp", At.AddDays(1))));
        Assert.Equal(1, await RevisionAsync(store));
        var stored = (await store.FindByUniqueKeysAsync(new[] { key }))[0];
        Assert.Equal(("eve", "b9"), (stored.ChangedBy, stored.ImportBatchId));
        // An empty result means every update applied. Changing CanRead is a content change and
        // raises the revision to 2.
        Assert.Empty(await store.UpdateRulesConditionalAsync(new[] { new ConditionalRuleUpdate(key, Rule().ContentHash(), Rule(read: false)) }, By));
        Assert.Equal(2, await RevisionAsync(store));

        // The stored hash still equals Title's hash, but the fields no longer do, so both
        // conditional forms refuse the row.
        await TamperAsync(Rule("Title"), "CanUpdate", false);
        var title = Rule("Title");
        Assert.False(await store.UpdateRuleConditionalAsync(title.UniqueKey(), title.ContentHash(), Rule("Title", read: false), By));
        Assert.Equal(new[] { title.UniqueKey() },
            await store.UpdateRulesConditionalAsync(new[] { new ConditionalRuleUpdate(title.UniqueKey(), title.ContentHash(), Rule("Title", read: false)) }, By));
        // Refused updates leave the revision at 2.
        Assert.Equal(2, await RevisionAsync(store));

        // The expected hash is current, but the replacement has another unique key, which is
        // rejected as an argument error.
        await Assert.ThrowsAsync<ArgumentException>(() => store.UpdateRuleConditionalAsync(key, Rule(read: false).ContentHash(), Rule("Amount"), By));
        var twice = new ConditionalRuleUpdate(key, Rule(read: false).ContentHash(), Rule());
        // The same key twice in one batch is rejected as a whole.
        await Assert.ThrowsAsync<ArgumentException>(() => store.UpdateRulesConditionalAsync(new[] { twice, twice }, By));
    }

    [Fact]
    public async Task DeleteExact_RepeatedKeyWithOtherHashConflicts_TamperedRowSurvives_DeletionBumpsRevision()
    {
        var store = await SeededAsync(Rule(), Rule("Title"));
        await store.ActivateVersionAsync(T, S, 1, By);
        // After this edit, Title's stored hash still matches the request hash, but its fields do
        // not.
        await TamperAsync(Rule("Title"), "CanRead", false);

        var res = await store.DeleteExactAsync(new[]
        {
            new ExactDeleteRequest(Rule().UniqueKey(), Rule().ContentHash()),
            new ExactDeleteRequest(Rule().UniqueKey(), "forged"),
            new ExactDeleteRequest(Rule("Title").UniqueKey(), Rule("Title").ContentHash()),
        });
        // The Rule() row is deleted once; the repeat request carrying another hash is reported as
        // ContentChanged instead.
        Assert.Equal(new[] { Rule().UniqueKey() }, res.Deleted);
        Assert.Equal(new[] { (Rule().UniqueKey(), RuleConflictKinds.ContentChanged), (Rule("Title").UniqueKey(), RuleConflictKinds.ContentChanged) },
            res.ChangedConflicts.Select(c => (c.UniqueKey, c.Kind)));
        // The edited Title row is kept even though the request hash matched its stored hash.
        Assert.Equal(1, await Rules.CountDocumentsAsync(ById(Rule("Title"))));
        // Deleting a row of the active version raises the revision from 1 to 2.
        Assert.Equal(2, await RevisionAsync(store));
        // billing never had a pointer, so there is nothing to deactivate.
        Assert.False(await store.DeactivateVersionIfActiveAsync(T, "billing", 1, By));
    }

    [Fact]
    public async Task LoadActive_RefusesRowsOfTheScopeWhoseVersionIsNotANumber()
    {
        var store = await SeededAsync(Rule(), Rule(version: 2));
        await store.ActivateVersionAsync(T, S, 1, By);
        // Only rows of the active version are loaded.
        Assert.Single((await store.LoadActiveAsync(T, S)).Rules);   // version 2 is not loaded

        // A version stored as the string "1" is the wrong type, even though it reads as the active
        // version.
        await Rules.UpdateOneAsync(ById(Rule(version: 2)), new BsonDocument("$set", new BsonDocument("PolicyVersion", "1")));
        // Loading fails rather than skipping the row or counting it as version 1.
        await Assert.ThrowsAsync<PolicyStoreException>(() => store.LoadActiveAsync(T, S));
    }

    // ------------------------------------------------------------------ snapshot cache

    private sealed class CountingLoader : IPolicySnapshotLoader
    {
        public required IPolicySnapshotLoader Inner { get; init; }
        /// <summary>
        /// Counts only the LoadActiveAsync calls that reach the inner loader.
        /// </summary>
        public int Loads;
        /// <summary>
        /// When set, both methods throw TimeoutException at the call itself, because neither is
        /// async.
        /// </summary>
        public bool Fail;
        public Task<PolicyPointer> GetPointerAsync(string t, string s, CancellationToken ct = default)
            => Fail ? throw new TimeoutException() : Inner.GetPointerAsync(t, s, ct);
        public Task<LoadedPolicy> LoadActiveAsync(string t, string s, CancellationToken ct = default)
        {
            if (Fail) throw new TimeoutException();
            Loads++;
            return Inner.LoadActiveAsync(t, s, ct);
        }
    }

    /// <summary>
    /// A zero RevocationInterval makes every GetSnapshotAsync check the pointer again.
    /// </summary>
    private static CachingPolicySnapshotProvider PollEveryCall(IPolicySnapshotLoader loader) =>
        new(loader, new PolicyCacheOptions { RevocationInterval = TimeSpan.Zero });

    [Fact]
    public async Task SnapshotCache_ReloadsOnlyWhenThePointerTokenChanges()
    {
        var store = await SeededAsync(Rule(), Rule("Title"));
        await store.ActivateVersionAsync(T, S, 1, By);
        var loader = new CountingLoader { Inner = store };
        var cache = PollEveryCall(loader);

        var first = await cache.GetSnapshotAsync(T, S);
        Assert.Same(first, await cache.GetSnapshotAsync(T, S));
        // The pointer was unchanged, so the second call did not reload.
        Assert.Equal(1, loader.Loads);

        // A metadata-only re-stamp keeps the revision, but the content fingerprint moves.
        Assert.True(await store.UpdateRuleConditionalAsync(Rule().UniqueKey(), Rule().ContentHash(), Rule(), new ChangeAttribution("eve", "re-stamp", At.AddDays(1))));
        var restamped = await cache.GetSnapshotAsync(T, S);
        // The re-stamp changed the content but not the revision, and it still triggered exactly
        // one reload.
        Assert.Equal(2, loader.Loads);
        Assert.Contains(restamped.Rules, r => r.ChangedBy == "eve");

        await store.ActivateVersionAsync(T, S, 1, By);   // same version, new revision
        Assert.NotSame(restamped, await cache.GetSnapshotAsync(T, S));
        // Re-activating the same version gave a new revision, so the cache loaded a third time.
        Assert.Equal(3, loader.Loads);

        await store.DeactivateVersionIfActiveAsync(T, S, 1, By);
        var none = await cache.GetSnapshotAsync(T, S);
        // With no active version the cache returns an empty snapshot (version 0, no rules) instead
        // of throwing.
        Assert.Equal((0, 0), (none.Version, none.Rules.Count));
    }

    [Fact]
    public async Task SnapshotCache_InvalidateIsScopedToTheKey_AndFailuresServeLastValidOrDeny()
    {
        var store = await SeededAsync(Rule());
        await store.ActivateVersionAsync(T, S, 1, By);
        var loader = new CountingLoader { Inner = store };
        var cache = PollEveryCall(loader);
        var first = await cache.GetSnapshotAsync(T, S);

        // Neither key matches (t1, sales), so the cached entry stays.
        cache.Invalidate("t2", S);
        cache.Invalidate(T, "billing");
        Assert.Same(first, await cache.GetSnapshotAsync(T, S));
        Assert.Equal(1, loader.Loads);
        // The tenant-only overload drops every scope of T.
        cache.Invalidate(T);
        var second = await cache.GetSnapshotAsync(T, S);
        Assert.NotSame(first, second);
        Assert.Equal(2, loader.Loads);

        loader.Fail = true;
        // While loading fails, the last good snapshot is still served.
        Assert.Same(second, await cache.GetSnapshotAsync(T, S));   // last valid snapshot is kept
        cache.InvalidateAll();
        // Once that snapshot is cleared, nothing remains to fall back on, so access is denied with
        // PolicyUnavailable.
        var denied = await Assert.ThrowsAsync<DataAccessDeniedException>(() => cache.GetSnapshotAsync(T, S));
        Assert.Equal(DenyCode.PolicyUnavailable, denied.Code);
    }

    // ------------------------------------------------------------------ change log

    [Fact]
    public async Task ChangeLog_SearchIsLiteral_TiesOrderById_AndPagingIsBounded()
    {
        var store = NewStore();
        // Both entries share ChangedAtUtc, so only Id can order them.
        PolicyChangeLogEntry E(string id, string field) => new()
        {
            Id = id, TenantId = T, PolicyScope = S, EntityKey = "SalesOrder", RoleKey = "clerk", FieldPath = field,
            Action = "update", ChangedBy = "ann", Reason = "r", ChangedAtUtc = At,
        };
        // Inserted b first, so the ordering comes from Id rather than insertion order.
        await store.AppendChangeLogAsync(new[] { E("b", "Ship.City"), E("a", "ShipxCity") });

        // Equal timestamps fall back to Id ascending: a, then b.
        Assert.Equal(new[] { "a", "b" }, (await store.FindChangeLogAsync(new PolicyChangeLogQuery { TenantId = T })).Items.Select(i => i.Id));
        // "ship.city" matches "Ship.City" without regard to case but not "ShipxCity", so the dot
        // is not a wildcard.
        Assert.Equal("b", Assert.Single((await store.FindChangeLogAsync(new PolicyChangeLogQuery { TenantId = T, Search = "ship.city" })).Items).Id);
        // A limit of 0 and a negative skip are both rejected before any query.
        await Assert.ThrowsAsync<ArgumentException>(() => store.FindChangeLogAsync(new PolicyChangeLogQuery { TenantId = T, Limit = 0 }));
        await Assert.ThrowsAsync<ArgumentException>(() => store.FindChangeLogAsync(new PolicyChangeLogQuery { TenantId = T, Skip = -1 }));
    }
}
