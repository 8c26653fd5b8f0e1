/*
 * Stores authorization policy rules, field classes, one version pointer per tenant and scope, a
 * change log and field notes in MongoDB as raw BSON documents. Rules and field classes carry their
 * own integrity data: _id is the SHA-256 hex of the UniqueKey, and rules also carry a ContentHash
 * that readers recompute, throwing PolicyStoreException on any mismatch. Inserts, conditional
 * updates and exact deletes first read the current documents by _id in chunks, run chunk work up
 * to four at a time, and then increment Revision on each touched pointer whose ActiveVersion is
 * the written version. Snapshot loads read the pointer, then the rules and field classes of its
 * active version. Each group of methods creates its indexes lazily before its first query, guarded
 * by a flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
namespace ObvaRen.Data.Authorization;
/// <summary>
/// MongoDB store for policy rules, field classes, the per tenant/scope version pointer, the change log
/// and field notes.
///
///  * <c>ux_UniqueKey</c> backs the monotonic insert and keyed reads.
///  * <c>_id</c> = SHA-256 of the UniqueKey, so the conditional update and conditional delete are
///    single-key operations that cannot match a different rule. The document keeps
///    <c>UniqueKey</c> so a read that returns a path other than the one asked for is caught rather
///    than trusted.
///  * The version-pointer collection has the unique <c>ux_Tenant_Scope</c> index.
///
/// Cursors use a large batch size to cut round trips on large versions.
/// </summary>
public sealed class MongoPolicyStore : IPolicyAdminStore, IPolicySnapshotLoader, IPolicyVersionPointerAdmin
{
    /// <summary>
    /// Ids per $in read and candidates per parallel work chunk; for example 12,000 candidates
    /// become chunks of 5000, 5000 and 2000.
    /// </summary>
    private const int ChunkSize = 5000;
    /// <summary>
    /// Plan items per bulk delete in DeletePartAsync, so one chunk of up to 5000 reads splits into
    /// up to five delete batches.
    /// </summary>
    private const int DeleteChunkSize = 1000;
    /// <summary>
    /// Driver BatchSize for the streaming cursors of the snapshot load, the batch read and the
    /// prefix read, so a large version is fetched in few round trips.
    /// </summary>
    private const int CursorBatchSize = 10000;
    /// <summary>
    /// Semaphore count in ForEachAsync. Nested calls multiply: UpdateRulesConditionalAsync runs up
    /// to 4 chunks, each running up to 4 replacements, so up to 16 writes can be in flight.
    /// </summary>
    private const int Parallelism = 4;
    /// <summary>
    /// Index on tenant, scope, version and ChangedAtUtc, created in EnsureIndexesAsync. The
    /// fingerprint query matches its first three keys and sorts on the last one.
    /// </summary>
    private const string IxTenantScopeVersionChangedAt = "ix_Tenant_Scope_Version_ChangedAt";
    /// <summary>
    /// All collections are resolved by name from MongoPolicyStoreOptions in the constructor. Every
    /// document is handled as a BsonDocument, so the readers below do their own type checks instead
    /// of relying on a class map.
    /// </summary>
    private readonly IMongoCollection<BsonDocument> _rules;
    private readonly IMongoCollection<BsonDocument> _versions;
    private readonly IMongoCollection<BsonDocument> _fieldClasses;
    private readonly IMongoCollection<BsonDocument> _changeLog;
    private readonly IMongoCollection<BsonDocument> _fieldNotes;
    /// <summary>
    /// Set only after all rule, field class and pointer indexes were created. It is read once
    /// without the gate and again under _indexGate.
    /// </summary>
    private bool _indexesReady;
    /// <summary>
    /// These two flags have no gate, unlike _indexesReady: two first callers can both reach the
    /// create call before either one sets its flag.
    /// </summary>
    private bool _changeLogIndexesReady;
    private bool _fieldNoteIndexesReady;
    #region Field status change log
    /// <summary>Appends change log entries; every entry must be complete or none is written.</summary>
    public async Task AppendChangeLogAsync(IReadOnlyList<PolicyChangeLogEntry> entries, CancellationToken ct = default)
    {
        // A null list throws, but an empty list returns before any index work or write.
        if (entries == null) throw new ArgumentNullException(nameof(entries));
        if (entries.Count == 0) return;
        // All entries are checked before anything is written, so one incomplete entry means no
        // insert at all. RoleKey may be blank only for the note action, and a ChangedAtUtc equal
        // to default(DateTime) counts as missing.
        foreach (var e in entries)
            if (e == null || string.IsNullOrWhiteSpace(e.TenantId) || string.IsNullOrWhiteSpace(e.PolicyScope) ||
                string.IsNullOrWhiteSpace(e.EntityKey) || (string.IsNullOrWhiteSpace(e.RoleKey) && e.Action != PolicyChangeLogEntry.NoteAction) ||
                string.IsNullOrWhiteSpace(e.Action) || string.IsNullOrWhiteSpace(e.ChangedBy) || string.IsNullOrWhiteSpace(e.Reason) ||
                e.ChangedAtUtc == default)
                throw new ArgumentException("Every change log entry needs tenant, scope, entity, role (except a note), action, author, reason and time.", nameof(entries));
        // Indexes are ensured only once validation has passed, so rejected input never triggers
        // index creation.
        await EnsureChangeLogIndexesAsync(ct).ConfigureAwait(false);
        var docs = entries.Select(e =>
        {
            // _id is the caller's Id when given, otherwise a new GUID string. A missing RoleKey or
            // FieldPath is stored as an empty string, and missing text fields and BatchId are
            // stored as BSON null, which the lenient readers turn back into null.
            var d = new BsonDocument
            {
                { "_id", string.IsNullOrEmpty(e.Id) ? Guid.NewGuid().ToString() : e.Id },
                { "TenantId", e.TenantId },
                { "PolicyScope", e.PolicyScope },
                { "PolicyVersion", e.PolicyVersion },
                { "EntityKey", e.EntityKey },
                { "RoleKey", e.RoleKey ?? string.Empty },
                { "FieldPath", e.FieldPath ?? string.Empty },
                { "Action", e.Action },
                { "From", NullableBool(e.From) },
                { "To", NullableBool(e.To) },
                { "FromText", (BsonValue)e.FromText ?? BsonNull.Value },
                { "ToText", (BsonValue)e.ToText ?? BsonNull.Value },
                { "ChangedBy", e.ChangedBy },
                { "ChangedByName", (BsonValue)e.ChangedByName ?? BsonNull.Value },
                { "ChangedAtUtc", ToBsonDate(e.ChangedAtUtc) },
                { "Reason", e.Reason },
                { "BatchId", (BsonValue)e.BatchId ?? BsonNull.Value },
            };
            return d;
        }).ToList();
        // IsOrdered = false lets the server continue past a failing document, such as a repeated
        // caller-supplied Id, so the remaining documents are still attempted. The driver then
        // reports the failures as an exception.
        await _changeLog.InsertManyAsync(docs, new InsertManyOptions { IsOrdered = false }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Newest first; <c>_id</c> breaks ties so the order is total across pages. Search is a
    /// case-insensitive literal match over the searchable columns of the admin's log view.
    /// </summary>
    public async Task<PolicyChangeLogPage> FindChangeLogAsync(PolicyChangeLogQuery query, CancellationToken ct = default)
    {
        // Paging bounds: Skip 40 with Limit 20 returns the third page of twenty. A Limit of 0 or
        // above 500 is refused before any query.
        if (query == null) throw new ArgumentNullException(nameof(query));
        if (string.IsNullOrWhiteSpace(query.TenantId)) throw new ArgumentException("TenantId is required.", nameof(query));
        if (query.Skip < 0 || query.Limit < 1 || query.Limit > 500)
            throw new ArgumentException("Skip must be >= 0 and Limit between 1 and 500.", nameof(query));
        await EnsureChangeLogIndexesAsync(ct).ConfigureAwait(false);
        // Every query is scoped to one tenant. EntityKey is an exact top-level match, which lets
        // the tenant+entity index serve it.
        var filter = new BsonDocument("TenantId", query.TenantId);
        var clauses = new BsonArray();
        if (!string.IsNullOrWhiteSpace(query.EntityKey)) filter["EntityKey"] = query.EntityKey;
        // A role filter still keeps note entries, which are stored with an empty RoleKey. Without
        // the $or, notes would disappear whenever a role is selected.
        if (!string.IsNullOrWhiteSpace(query.RoleKey))
            clauses.Add(new BsonDocument("$or", new BsonArray { new BsonDocument("RoleKey", query.RoleKey), new BsonDocument("Action", PolicyChangeLogEntry.NoteAction) }));
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            // Regex.Escape makes the trimmed search a literal, so "a.b" matches only "a.b" and
            // never "axb". The "i" option makes the match case-insensitive, and a match anywhere
            // in the value counts.
            var rx = new BsonRegularExpression(Regex.Escape(query.Search.Trim()), "i");
            // The search passes when any one of these eight fields contains the text. Fields that
            // are null or missing simply do not match.
            clauses.Add(new BsonDocument("$or", new BsonArray(new[] { "EntityKey", "RoleKey", "FieldPath", "ChangedByName", "ChangedBy", "Reason", "FromText", "ToText" }
                .Select(f => (BsonValue)new BsonDocument(f, rx)))));
        }
        // The role and search conditions are each an $or, and one document cannot hold two $or
        // keys. Wrapping them in $and keeps both conditions.
        if (clauses.Count > 0) filter["$and"] = clauses;
        // The total is counted over the whole filter, not over the page, so the pager knows the
        // size of the set rather than only whether there is more.
        var total = await _changeLog.CountDocumentsAsync(filter, cancellationToken: ct).ConfigureAwait(false);
        // Descending time with ascending _id as tie-breaker gives entries with equal timestamps a
        // fixed order. Without it, Skip could repeat or drop such entries between pages.
        var docs = await _changeLog.Find(filter).Sort(new BsonDocument { { "ChangedAtUtc", -1 }, { "_id", 1 } })
            .Skip(query.Skip).Limit(query.Limit).ToListAsync(ct).ConfigureAwait(false);
        // Mapping back is lenient: a PolicyVersion that is not Int32 reads as 0, a non-date
        // ChangedAtUtc reads as default, and a wrong-typed string field reads as null.
        return new PolicyChangeLogPage(docs.Select(d => new PolicyChangeLogEntry
        {
            Id = ReadString(d, "_id"), TenantId = ReadString(d, "TenantId"), PolicyScope = ReadString(d, "PolicyScope"),
            PolicyVersion = d.TryGetValue("PolicyVersion", out var pv) && pv.IsInt32 ? pv.AsInt32 : 0,
            EntityKey = ReadString(d, "EntityKey"), RoleKey = ReadString(d, "RoleKey"), FieldPath = ReadString(d, "FieldPath") ?? string.Empty,
            Action = ReadString(d, "Action"), From = ReadBool(d, "From"), To = ReadBool(d, "To"),
            FromText = ReadString(d, "FromText"), ToText = ReadString(d, "ToText"),
            ChangedBy = ReadString(d, "ChangedBy"), ChangedByName = ReadString(d, "ChangedByName"),
            ChangedAtUtc = d.TryGetValue("ChangedAtUtc", out var at) && at.IsValidDateTime ? at.ToUniversalTime() : default,
            Reason = ReadString(d, "Reason"), BatchId = ReadString(d, "BatchId"),
        }).ToList(), total);
    }

    #endregion

    #region Field notes
    /// <summary>One field note per <c>{tenant}|{entity}|{field}</c>.</summary>
    public static string FieldNoteDocumentId(string tenantId, string entityKey, string fieldPath)
        => Sha256Hex($"{tenantId}|{entityKey}|{fieldPath ?? string.Empty}");

    /// <summary>
    /// Returns every note of one tenant and entity, keyed by FieldPath with ordinal comparison. The
    /// dictionary is empty when there are no notes.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, PolicyFieldNote>> FindFieldNotesAsync(
        string tenantId, string entityKey, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(tenantId)) throw new ArgumentException("TenantId is required.", nameof(tenantId));
        if (string.IsNullOrWhiteSpace(entityKey)) throw new ArgumentException("EntityKey is required.", nameof(entityKey));
        await EnsureFieldNoteIndexesAsync(ct).ConfigureAwait(false);
        var docs = await _fieldNotes.Find(new BsonDocument { { "TenantId", tenantId }, { "EntityKey", entityKey } })
            .ToListAsync(ct).ConfigureAwait(false);
        var result = new Dictionary<string, PolicyFieldNote>(StringComparer.Ordinal);
        foreach (var d in docs)
        {
            var n = FieldNoteFromDocument(d);
            // Documents without a string FieldPath are left out. If two documents share a
            // FieldPath, the one read later replaces the earlier one in the dictionary.
            if (n.FieldPath != null) result[n.FieldPath] = n;
        }
        return result;
    }

    /// <summary>
    /// The expected revision travels in the filter so a concurrent edit is detected rather than
    /// silently overwritten.
    /// </summary>
    public async Task<bool> SetFieldNoteConditionalAsync(PolicyFieldNote note, long expectedRevision, CancellationToken ct = default)
    {
        // A null FieldPath is allowed; it is hashed and stored as the empty string, so it
        // addresses the same note as "".
        if (note == null) throw new ArgumentNullException(nameof(note));
        if (string.IsNullOrWhiteSpace(note.TenantId)) throw new ArgumentException("TenantId is required.", nameof(note));
        if (string.IsNullOrWhiteSpace(note.EntityKey)) throw new ArgumentException("EntityKey is required.", nameof(note));
        await EnsureFieldNoteIndexesAsync(ct).ConfigureAwait(false);
        // Deriving _id from tenant, entity and field means each triple has one document, so the
        // upsert below cannot create a second note for the same field.
        var id = FieldNoteDocumentId(note.TenantId, note.EntityKey, note.FieldPath);
        // The stored Revision is expectedRevision + 1. A writer who read revision 3 stores 4, and
        // the next writer must then pass 4.
        var doc = new BsonDocument
        {
            { "_id", id }, { "TenantId", note.TenantId }, { "EntityKey", note.EntityKey }, { "FieldPath", note.FieldPath ?? string.Empty },
            { "Note", note.Note ?? string.Empty }, { "Revision", expectedRevision + 1 },
            { "ChangedBy", note.ChangedBy }, { "ChangedByName", note.ChangedByName ?? (BsonValue)BsonNull.Value }, { "ChangedAtUtc", ToBsonDate(note.ChangedAtUtc) },
        };
        // Revision 0 means "must not exist yet" — any other value must match the stored one.
        var filter = new BsonDocument("_id", id);
        // When the filter does not match, for example expected 3 against stored 4, the upsert
        // tries to insert the same _id and hits a duplicate key error. The catch below turns that
        // into false, so a stale writer never overwrites.
        if (expectedRevision == 0) filter["Revision"] = new BsonDocument("$exists", false);
        else filter["Revision"] = expectedRevision;
        // The same path covers expectedRevision 0 when the note already exists: the $exists:false
        // filter misses, the insert collides on _id, and the call returns false.
        try
        {
            var res = await _fieldNotes.UpdateOneAsync(filter, new BsonDocument("$set", doc), new UpdateOptions { IsUpsert = true }, ct).ConfigureAwait(false);
            // True when the expected revision matched an existing note, or when no note existed
            // and one was inserted.
            return res.MatchedCount == 1 || res.UpsertedId != null;
        }
        catch (MongoWriteException ex) when (ex.WriteError.Category == ServerErrorCategory.DuplicateKey)
        {
            // A duplicate key here means the note exists at a different revision, which is
            // reported as a lost race rather than an error.
            return false;
        }
    }

    /// <summary>
    /// Lenient reader: any numeric Revision is widened to long, and a missing one reads as 0, which
    /// SetFieldNoteConditionalAsync treats as "not yet stored".
    /// </summary>
    private static PolicyFieldNote FieldNoteFromDocument(BsonDocument d)
    {
        string Str(string n) => d.TryGetValue(n, out var v) && v.IsString ? v.AsString : null;
        return new PolicyFieldNote
        {
            TenantId = Str("TenantId"), EntityKey = Str("EntityKey"), FieldPath = Str("FieldPath"),
            Note = Str("Note") ?? string.Empty,
            Revision = d.TryGetValue("Revision", out var rv) && rv.IsNumeric ? rv.ToInt64() : 0,
            ChangedBy = Str("ChangedBy"), ChangedByName = Str("ChangedByName"),
            ChangedAtUtc = d.TryGetValue("ChangedAtUtc", out var at) && at.IsValidDateTime ? at.ToUniversalTime() : default,
        };
    }

    /// <summary>
    /// Creates the tenant+entity index that serves FindFieldNotesAsync. The flag is set only after
    /// creation succeeds, so a failed attempt is retried on the next call.
    /// </summary>
    private async Task EnsureFieldNoteIndexesAsync(CancellationToken ct)
    {
        if (_fieldNoteIndexesReady) return;
        await _fieldNotes.Indexes.CreateOneAsync(
            new CreateIndexModel<BsonDocument>(Builders<BsonDocument>.IndexKeys.Ascending("TenantId").Ascending("EntityKey"),
                new CreateIndexOptions { Name = "ix_Tenant_Entity" }), cancellationToken: ct).ConfigureAwait(false);
        _fieldNoteIndexesReady = true;
    }
    #endregion

    /// <summary>
    /// Serves the admin's newest-first paging, per tenant and per tenant and entity, with a sort the
    /// index covers instead of an in-memory sort of the whole history.
    /// </summary>
    private async Task EnsureChangeLogIndexesAsync(CancellationToken ct)
    {
        // Once the flag is set, later calls skip the server round trip entirely.
        if (_changeLogIndexesReady) return;
        // One index serves tenant-only paging and the other serves tenant+entity paging. Both end
        // in descending ChangedAtUtc, matching the sort of FindChangeLogAsync.
        await _changeLog.Indexes.CreateManyAsync(new[]
        {
            new CreateIndexModel<BsonDocument>(
                Builders<BsonDocument>.IndexKeys.Ascending("TenantId").Descending("ChangedAtUtc"),
                new CreateIndexOptions { Name = "ix_Tenant_ChangedAt" }),
            new CreateIndexModel<BsonDocument>(
                Builders<BsonDocument>.IndexKeys.Ascending("TenantId").Ascending("EntityKey").Descending("ChangedAtUtc"),
                new CreateIndexOptions { Name = "ix_Tenant_Entity_ChangedAt" }),
        }, cancellationToken: ct).ConfigureAwait(false);
        _changeLogIndexesReady = true;
    }
    #region Version pointer (admin)

    /// <summary>Reads the pointer; an absent pointer is <see cref="PolicyPointer.None"/>, never a crash.</summary>
    public async Task<PolicyPointer> GetPointerAsync(string tenantId, string policyScope, CancellationToken ct = default)
    {
        // A blank, padded, wildcard or '|'-containing key returns None without touching the
        // database.
        if (!IsValidPointerKey(tenantId, policyScope)) return PolicyPointer.None;
        await EnsureIndexesAsync(ct).ConfigureAwait(false);
        // The pointer is found by its hashed _id. The projection fetches only the fields that
        // ParsePointer and the fingerprint need.
        var doc = await _versions.Find(new BsonDocument("_id", PointerId(tenantId, policyScope)))
            .Project(Builders<BsonDocument>.Projection.Include("TenantId").Include("PolicyScope").Include("ActiveVersion").Include("Revision"))
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        // ParsePointer refuses a document whose stored tenant or scope differs from the request,
        // so a hash collision or a misfiled pointer throws instead of being used.
        var pointer = ParsePointer(doc, tenantId, policyScope);
        // An inactive pointer carries no fingerprint, so no rule or class queries are run for it.
        if (!pointer.HasActiveVersion) return pointer;
        // Every active read adds a newest-timestamp query and, unless memoised, two counts.
        // LoadActiveAsync and GetActiveVersionAsync pay this cost too.
        var fingerprint = await ComputeContentFingerprintAsync(tenantId, policyScope, pointer.ActiveVersion, ct).ConfigureAwait(false);
        return new PolicyPointer(true, pointer.ActiveVersion, pointer.Revision, fingerprint);
    }

    /// <summary>
    /// Revision alone cannot tell one content from another. The fingerprint folds in the newest
    /// content timestamp and the counts of rules and field classes of the active version.
    /// </summary>
    private async Task<string> ComputeContentFingerprintAsync(string tenantId, string policyScope, int activeVersion, CancellationToken ct)
    {
        // This match equals the first three keys of the timestamp index and of the class index.
        var match = new BsonDocument { { "TenantId", tenantId }, { "PolicyScope", policyScope }, { "PolicyVersion", activeVersion } };
        // Fetches only the newest ChangedAtUtc of the version; a version with no rules yields null
        // and the token "0".
        var newest = await _rules.Find(match).Project(Builders<BsonDocument>.Projection.Include("ChangedAtUtc").Exclude("_id"))
            .Sort(Builders<BsonDocument>.Sort.Descending("ChangedAtUtc")).Limit(1).FirstOrDefaultAsync(ct).ConfigureAwait(false);
        var (rules, classes) = await CountsAsync(tenantId, policyScope, activeVersion, match, ct).ConfigureAwait(false);
        // For 120 rules and 4 classes the result is "t<ticks>:n120:c4". The invariant culture
        // keeps the numbers free of culture-specific formatting.
        return $"t{NewestToken(newest)}:n{rules.ToString(System.Globalization.CultureInfo.InvariantCulture)}:c{classes.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
    }

    private static string NewestToken(BsonDocument newest)
    {
        // No rule, no timestamp field, or a null timestamp all give "0".
        if (newest == null || !newest.TryGetValue("ChangedAtUtc", out var at) || at.IsBsonNull) return "0";
        // A malformed value is unreadable rather than older than everything: it must not compare
        // equal to "no rules" or to any well-formed timestamp.
        if (!at.IsValidDateTime) return "s" + at;
        // UTC ticks give every well-formed instant its own decimal token.
        return at.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Memo of rule and class counts, keyed by tenant, scope and version and shared by every caller
    /// of this instance. Parallel readers can both miss and recount; the last write wins.
    /// </summary>
    private readonly ConcurrentDictionary<string, CountMemo> _counts = new(StringComparer.Ordinal);

    /// <summary>
    /// Counts younger than this are reused; zero recounts on every read.
    /// </summary>
    private readonly TimeSpan _countInterval;
    /// <summary>
    /// Injectable clock, so tests can move time across _countInterval without waiting.
    /// </summary>
    private readonly IClock _clock;

    /// <summary>
    /// Each recount stores a new instance rather than changing an existing one, so a reader never
    /// sees Rules and Classes from different counts.
    /// </summary>
    private sealed class CountMemo
    {
        public long Rules, Classes;
        public DateTime AtUtc;
    }

    private async Task<(long Rules, long Classes)> CountsAsync(
        string tenantId, string policyScope, int activeVersion, BsonDocument match, CancellationToken ct)
    {
        var key = tenantId + "\u001F" + policyScope + "\u001F" + activeVersion.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var now = _clock.UtcNow;
        // With a 30 s interval and a memo taken at time t, a read at t+20 s reuses it, while a
        // read at t+30 s recounts because the comparison is strict. A zero interval skips the memo
        // entirely.
        if (_countInterval > TimeSpan.Zero && _counts.TryGetValue(key, out var memo) && now - memo.AtUtc < _countInterval)
            return (memo.Rules, memo.Classes);
        // The two counts run one after the other with the same match on both collections; each
        // uses an index that starts with tenant, scope and version.
        var rules = await _rules.CountDocumentsAsync(match, cancellationToken: ct).ConfigureAwait(false);
        var classes = await _fieldClasses.CountDocumentsAsync(match, cancellationToken: ct).ConfigureAwait(false);
        // The memo is stamped with the time taken before counting, so its age includes the time
        // the counts took.
        _counts[key] = new CountMemo { Rules = rules, Classes = classes, AtUtc = now };
        return (rules, classes);
    }

    /// <summary>
    /// Tenant, scope, version, Enabled index. It is the hint for the malformed-version key ranges
    /// and for the activation probe, so this name must stay equal to the one given at creation.
    /// </summary>
    private const string IxTenantScopeVersionEnabled = "ix_Tenant_Scope_Version_Enabled";
    #endregion

    #region Snapshot loader

    /// <summary>
    /// Reads the pointer, loads the documents of this tenant and scope with a non-numeric
    /// PolicyVersion, streams the active version's rules, then reads its field classes. Any
    /// document that fails to read or belongs elsewhere throws, so the caller gets a complete
    /// snapshot or an exception.
    /// </summary>
    public async Task<LoadedPolicy> LoadActiveAsync(string tenantId, string policyScope, CancellationToken ct = default)
    {
        // The pointer returned here already carries the content fingerprint, and it is passed on
        // inside LoadedPolicy.
        var pointer = await GetPointerAsync(tenantId, policyScope, ct).ConfigureAwait(false);
        // With no active version the result has no rules, and the field classes come from the
        // two-argument LoadedPolicy constructor.
        if (!pointer.HasActiveVersion)
            return new LoadedPolicy(pointer, Array.Empty<PolicyRule>());
        // Rules are collected in cursor order; no sort is applied.
        var rules = new List<PolicyRule>();

        // Documents of this tenant/scope whose PolicyVersion is absent or not a number are loaded
        // too, so the record check refuses them instead of silently skipping them.
        var malformed = await LoadMalformedVersionRulesAsync(tenantId, policyScope, ct).ConfigureAwait(false);
        // One string pool per load, so repeated tenant, scope, role and entity strings share a
        // single instance across all rules of the snapshot.
        var shared = new Dictionary<string, string>(StringComparer.Ordinal);
        // FromDocument accepts only an Int32 or Int64 PolicyVersion, so any document found here
        // throws PolicyStoreException and fails the whole load.
        foreach (var d in malformed)
            AddCounted(d);

        // Every rule of the active version, then its field classes.
        var match = new BsonDocument
        {
            { "TenantId", tenantId }, { "PolicyScope", policyScope }, { "PolicyVersion", pointer.ActiveVersion },
        };
        // Streams the version in batches of CursorBatchSize instead of materializing the raw
        // documents first.
        using (var cursor = await _rules.FindAsync(match,
            new FindOptions<BsonDocument, BsonDocument> { BatchSize = CursorBatchSize }, ct).ConfigureAwait(false))
        {
            // Each document is converted and checked as it arrives, so a bad document stops the
            // load before the rest is read.
            while (await cursor.MoveNextAsync(ct).ConfigureAwait(false))
                foreach (var d in cursor.Current)
                    AddCounted(d);
        }
        // Field classes are read into one list, since there are expected to be far fewer of them
        // than rules.
        var classDocs = await _fieldClasses.Find(new BsonDocument
        {
            { "TenantId", tenantId }, { "PolicyScope", policyScope }, { "PolicyVersion", pointer.ActiveVersion },
        }).ToListAsync(ct).ConfigureAwait(false);
        var classes = new List<PolicyFieldClass>(classDocs.Count);
        foreach (var d in classDocs)
        {
            var c = FieldClassFromDocument(d);
            // Re-checks the owner fields after parsing, so a class misfiled under another tenant,
            // scope or version is refused rather than mixed into the snapshot.
            if (c.TenantId != tenantId || c.PolicyScope != policyScope || c.PolicyVersion != pointer.ActiveVersion)
                throw new PolicyStoreException("A field class outside the requested tenant/scope/version was returned by the store.");
            classes.Add(c);
        }
        return new LoadedPolicy(pointer, rules, classes);

        // Converts through FromDocument with the shared pool, then requires the rule's tenant,
        // scope and version to equal the requested ones before adding it.
        void AddCounted(BsonDocument d)
        {
            var rule = FromDocument(d, shared).Rule;
            if (rule.TenantId != tenantId || rule.PolicyScope != policyScope || rule.PolicyVersion != pointer.ActiveVersion)
                throw new PolicyStoreException("A rule outside the requested tenant/scope/version was returned by the store.");
            rules.Add(rule);
        }
    }

    /// <summary>
    /// The rules of one tenant/scope whose PolicyVersion is absent or not a number, each returned once.
    /// </summary>
    private async Task<List<BsonDocument>> LoadMalformedVersionRulesAsync(string tenantId, string policyScope, CancellationToken ct)
    {
        // Deduplicated by _id, so a document returned by both key ranges is kept once.
        var result = new List<BsonDocument>();
        var seen = new HashSet<BsonValue>();
        foreach (var options in MalformedVersionKeyRanges(tenantId, policyScope))
        {
            // The same $not-number filter is applied inside each hinted key range, so only
            // malformed documents within those bounds are returned.
            var docs = await _rules.Find(MalformedVersionFilter(tenantId, policyScope), options).ToListAsync(ct).ConfigureAwait(false);
            foreach (var d in docs)
                if (seen.Add(d["_id"]))
                    result.Add(d);
        }
        return result;
    }

    /// <summary>
    /// $not with $type "number" matches a missing PolicyVersion as well as any non-numeric type
    /// such as string, null or boolean. Numeric types, including double and decimal, are excluded.
    /// </summary>
    internal static BsonDocument MalformedVersionFilter(string tenantId, string policyScope) => new()
    {
        { "TenantId", tenantId }, { "PolicyScope", policyScope },
        { "PolicyVersion", new BsonDocument("$not", new BsonDocument("$type", "number")) },
    };

    /// <summary>
    /// Those documents by index key range rather than by a collection scan: one range below the
    /// numbers (up to NaN, the lowest number) and one from the empty string to the end of the scope.
    /// The hint names the index the bounds belong to.
    /// </summary>
    internal static IReadOnlyList<FindOptions> MalformedVersionKeyRanges(string tenantId, string policyScope)
    {
        // Builds an index bound in the index's key order. Enabled at MinKey places each bound
        // below every Enabled value for that tenant, scope and version.
        BsonDocument Key(string scope, BsonValue version) => new()
        {
            { "TenantId", tenantId }, { "PolicyScope", scope }, { "PolicyVersion", version }, { "Enabled", BsonMinKey.Value },
        };
        // In BSON order, MinKey and null come before numbers and NaN is the lowest number, so the
        // first range covers missing and null versions. Strings and all later types come after
        // numbers, so the second range runs from "" up to scope+"\0", the first key past this
        // scope. Min is inclusive and Max exclusive.
        return new[]
        {
            new FindOptions { Hint = IxTenantScopeVersionEnabled, Min = Key(policyScope, BsonMinKey.Value), Max = Key(policyScope, double.NaN) },
            new FindOptions { Hint = IxTenantScopeVersionEnabled, Min = Key(policyScope, ""), Max = Key(policyScope + "\0", BsonMinKey.Value) },
        };
    }
    #endregion

    #region Field classes

    /// <summary>A document carries its own integrity fields so a mutated or misfiled field class is refused at the boundary.</summary>
    internal static BsonDocument ToDocument(PolicyFieldClass c)
    {
        // The same UniqueKey feeds both _id and the stored field, which is what
        // FieldClassFromDocument checks on read.
        var key = c.UniqueKey();
        // Fields is stored as an array of strings, in the order the class holds them.
        return new BsonDocument
        {
            { "_id", RuleDocumentId(key) },
            { "UniqueKey", key },
            { "TenantId", c.TenantId },
            { "PolicyScope", c.PolicyScope },
            { "PolicyVersion", c.PolicyVersion },
            { "EntityKey", c.EntityKey },
            { "ClassId", c.ClassId },
            { "Fields", new BsonArray(c.Fields) },
        };
    }

    /// <summary>
    /// Strict reader: any missing, mistyped or inconsistent field throws PolicyStoreException, and
    /// nothing is defaulted.
    /// </summary>
    internal static PolicyFieldClass FieldClassFromDocument(BsonDocument d)
    {
        // Str refuses a missing, null, non-string or empty value, so every identifying field must
        // be a non-empty string.
        string Str(string name)
        {
            if (!d.TryGetValue(name, out var v) || v.IsBsonNull) throw new PolicyStoreException($"Field class record field '{name}' is missing.");
            if (!v.IsString) throw new PolicyStoreException($"Field class record field '{name}' has BSON type {v.BsonType}, expected string.");
            var s = v.AsString;
            if (s.Length == 0) throw new PolicyStoreException($"Field class record field '{name}' is empty.");
            return s;
        }
        // _id must be the hash of the stored UniqueKey; otherwise the document sits under an id
        // that does not belong to it.
        var id = Str("_id");
        var stored = Str("UniqueKey");
        if (!string.Equals(id, RuleDocumentId(stored), StringComparison.Ordinal))
            throw new PolicyStoreException("Field class record _id does not match the hash of its UniqueKey.");
        // Only Int32 or Int64 are accepted, so a double such as 3.0 is refused even though it is
        // numerically whole.
        if (!d.TryGetValue("PolicyVersion", out var version) || !(version.IsInt32 || version.IsInt64))
            throw new PolicyStoreException("Field class record field 'PolicyVersion' must be an integer.");
        // Int64 3 becomes 3, while Int64 5,000,000,000 becomes -1. Both that and an Int32 below 1
        // are then refused by the range check.
        var versionInt = version.IsInt32 ? version.AsInt32 : version.AsInt64 >= 1 && version.AsInt64 <= int.MaxValue ? (int)version.AsInt64 : -1;
        if (versionInt < 1)
            throw new PolicyStoreException("Field class record field 'PolicyVersion' is out of range.");
        // An empty Fields array passes this reader; only a non-array value, or a non-string item
        // inside the array, throws.
        if (!d.TryGetValue("Fields", out var fieldsValue) || !fieldsValue.IsBsonArray)
            throw new PolicyStoreException("Field class record field 'Fields' must be an array.");
        var fields = new List<string>(fieldsValue.AsBsonArray.Count);
        foreach (var item in fieldsValue.AsBsonArray)
        {
            if (!item.IsString) throw new PolicyStoreException("Field class record 'Fields' must contain only strings.");
            fields.Add(item.AsString);
        }
        // The class is rebuilt from its fields, and its UniqueKey is recomputed from them before
        // it is returned.
        var c = new PolicyFieldClass(Str("TenantId"), Str("PolicyScope"), versionInt, Str("EntityKey"), Str("ClassId"), fields);
        // Recompute once; a mutated field could otherwise keep an internally consistent pair.
        if (!string.Equals(c.UniqueKey(), stored, StringComparison.Ordinal))
            throw new PolicyStoreException("Field class record UniqueKey does not match its identifying fields.");
        return c;
    }
    #endregion

    /// <summary>
    /// Inserts validated field classes in one default ordered insert, so a duplicate UniqueKey
    /// stops at the first failing document and throws. No pointer revision is changed.
    /// </summary>
    public async Task InsertFieldClassesAsync(IReadOnlyList<PolicyFieldClass> classes, CancellationToken ct = default)
    {
        // A null or empty list returns without validation or index work.
        if (classes == null || classes.Count == 0) return;
        var errors = new List<string>();
        foreach (var c in classes)
            foreach (var err in PolicyRuleValidator.ValidateFieldClass(c))
                errors.Add($"{c?.ClassId}: {err.Property} {err.Message}");
        // All validation messages are joined into one exception, each prefixed with the class id
        // (empty when the class is null).
        if (errors.Count > 0) throw new PolicyStoreException("Invalid field classes: " + string.Join("; ", errors));
        await EnsureIndexesAsync(ct).ConfigureAwait(false);
        await _fieldClasses.InsertManyAsync(classes.Select(ToDocument), cancellationToken: ct).ConfigureAwait(false);
    }

    #region Document (de)serialization



    // ---- helpers ---------------------------------------------------------

    private static BsonDocument ToDocument(PolicyRule r, ChangeAttribution a) => ToDocument(r, r.UniqueKey(), r.ContentHash(), a);

    /// <summary>
    /// The key and hash come in precomputed, so inserts reuse the values a Candidate already
    /// computed. Null RoleId, CollectionName and FieldPath are stored as empty strings, and
    /// FromDocument reads them back as empty strings too.
    /// </summary>
    private static BsonDocument ToDocument(PolicyRule r, string key, string hash, ChangeAttribution a)
    {
        var d = new BsonDocument
        {
            { "_id", RuleDocumentId(key) },
            { "UniqueKey", key },
            { "ContentHash", hash },
            { "TenantId", r.TenantId },
            { "PolicyScope", r.PolicyScope },
            { "PolicyVersion", r.PolicyVersion },
            { "RoleId", r.RoleId ?? string.Empty },
            { "RoleKey", r.RoleKey },
            { "EntityKey", r.EntityKey },
            { "CollectionName", r.CollectionName ?? string.Empty },
            { "Scope", r.Scope.ToString() },
            { "FieldPath", r.FieldPath ?? string.Empty },
            { "CanRead", NullableBool(r.CanRead) },
            { "CanCreate", NullableBool(r.CanCreate) },
            { "CanUpdate", NullableBool(r.CanUpdate) },
            { "CanDelete", NullableBool(r.CanDelete) },
            { "CanRestore", NullableBool(r.CanRestore) },
            { "Enabled", r.Enabled ? BsonBoolean.True : BsonBoolean.False },
            { "ChangedBy", a.ChangedBy },
            { "ChangedAtUtc", ToBsonDate(a.ChangedAtUtc) },
            { "ChangeReason", a.Reason },
            { "ImportBatchId", string.IsNullOrWhiteSpace(r.ImportBatchId) ? BsonNull.Value : (BsonValue)r.ImportBatchId },
        };
        // FieldClassId is written only when non-empty, so a rule without one has no such field and
        // reads back as null.
        if (!string.IsNullOrEmpty(r.FieldClassId)) d.Add("FieldClassId", r.FieldClassId);
        return d;
    }

    /// <summary>
    /// Null is stored as BSON null, which Flag in FromDocument reads back as null; true and false
    /// map to the BSON booleans.
    /// </summary>
    private static BsonValue NullableBool(bool? v)
        => v.HasValue ? (v.Value ? BsonBoolean.True : BsonBoolean.False) : (BsonValue)BsonNull.Value;

    /// <summary>
    /// Local times are converted to UTC. Utc and Unspecified values are only re-labelled, so the
    /// same input gives the same stored instant on any machine.
    /// </summary>
    private static BsonDateTime ToBsonDate(DateTime d)
    {
        // Deterministic: an Unspecified instant is UTC, not local (§2.9.12).
        var utc = d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : DateTime.SpecifyKind(d, DateTimeKind.Utc);
        return new BsonDateTime(utc);
    }

    /// <summary>
    /// Strict reader for a rule document. It returns the rule together with the stored key, the
    /// stored content hash and a hash recomputed from the parsed fields, and throws
    /// PolicyStoreException on anything malformed.
    /// </summary>
    internal static StoredPolicyRule FromDocument(BsonDocument d, Dictionary<string, string> shared = null)
    {
        // `shared` is the snapshot loader's per-snapshot string pool; equal strings are kept once.
        string Str(string name, bool allowEmpty, bool required = true)
        {
            // A missing or null field throws when required and reads as null otherwise; wrong
            // types always throw.
            if (!d.TryGetValue(name, out var v) || v.IsBsonNull)
                return required ? throw new PolicyStoreException($"Policy record field '{name}' is missing.") : (string)null;
            if (!v.IsString)
                throw new PolicyStoreException($"Policy record field '{name}' has BSON type {v.BsonType}, expected string.");
            var s = v.AsString;
            if (!allowEmpty && s.Length == 0)
                throw new PolicyStoreException($"Policy record field '{name}' is empty.");
            return s;
        }
        // A flag may be missing, null or boolean; any other type throws.
        bool? Flag(string name)
        {
            if (!d.TryGetValue(name, out var v) || v.IsBsonNull) return null;
            if (!v.IsBoolean) throw new PolicyStoreException($"Policy record field '{name}' has BSON type {v.BsonType}, expected boolean or null.");
            return v.AsBoolean;
        }
        // Returns the pooled instance of a string, adding it to the pool when it is new.
        string Intern(string value) => value == null || shared == null ? value : shared.TryGetValue(value, out var pooled) ? pooled : shared[value] = value;

        // _id, UniqueKey and ContentHash must all be non-empty strings before anything else is
        // checked.
        var id = Str("_id", false);
        var key = Str("UniqueKey", false);
        var hash = Str("ContentHash", false);
        // _id must be the SHA-256 hex of the stored UniqueKey, the same derivation RuleDocumentId
        // uses on write.
        if (!string.Equals(id, RuleDocumentId(key), StringComparison.Ordinal))
            throw new PolicyStoreException("Policy record _id does not match the hash of its UniqueKey.");
        // Enabled must be a real boolean; a missing field is refused rather than treated as true
        // or false.
        if (!d.TryGetValue("Enabled", out var en) || !en.IsBoolean)
            throw new PolicyStoreException("Policy record field 'Enabled' must be a boolean.");
        if (!d.TryGetValue("PolicyVersion", out var v) || !(v.IsInt32 || v.IsInt64))
            throw new PolicyStoreException("Policy record field 'PolicyVersion' must be an integer.");
        // Same range rule as for field classes: only 1 to int.MaxValue is accepted.
        var versionInt = v.IsInt32 ? v.AsInt32 : v.AsInt64 >= 1 && v.AsInt64 <= int.MaxValue ? (int)v.AsInt64 : -1;
        if (versionInt < 1)
            throw new PolicyStoreException("Policy record field 'PolicyVersion' is out of range.");
        // Scope is stored as the enum name; only "Entity" and "Field" are accepted, compared
        // case-sensitively.
        PolicyLayer scope;
        var s = Str("Scope", false);
        if (s == "Entity") scope = PolicyLayer.Entity;
        else if (s == "Field") scope = PolicyLayer.Field;
        else throw new PolicyStoreException($"Policy record field 'Scope' has invalid value '{s}'.");
        // A record that predates the field - or has it null - reads as the Unspecified sentinel, never
        // as 1970-01-01: a missing timestamp must not look like real work nobody reviewed.
        var changedAt = default(DateTime);
        // Only a BSON date is accepted; a missing or null value leaves changedAt at default, and
        // any other type throws.
        if (d.TryGetValue("ChangedAtUtc", out var changedAtValue) && !changedAtValue.IsBsonNull)
        {
            if (!changedAtValue.IsBsonDateTime)
                throw new PolicyStoreException("Policy record field 'ChangedAtUtc' must be a date.");
            changedAt = changedAtValue.ToUniversalTime();
        }
        // RoleId and CollectionName may be missing and read as empty strings. FieldPath must be
        // present but may be empty, and FieldClassId, ChangedBy, ChangeReason and ImportBatchId
        // may be missing and read as null.
        var rule = new PolicyRule
        {
            TenantId = Intern(Str("TenantId", false)),
            PolicyScope = Intern(Str("PolicyScope", false)),
            PolicyVersion = versionInt,
            RoleId = Intern(Str("RoleId", true, false)) ?? string.Empty,
            RoleKey = Intern(Str("RoleKey", false)),
            EntityKey = Intern(Str("EntityKey", false)),
            CollectionName = Intern(Str("CollectionName", true, false)) ?? string.Empty,
            Scope = scope,
            FieldPath = Intern(Str("FieldPath", true)) ?? string.Empty,
            FieldClassId = Intern(Str("FieldClassId", true, false)),
            CanRead = Flag("CanRead"),
            CanCreate = Flag("CanCreate"),
            CanUpdate = Flag("CanUpdate"),
            CanDelete = Flag("CanDelete"),
            CanRestore = Flag("CanRestore"),
            Enabled = en.AsBoolean,
            ChangedBy = Intern(Str("ChangedBy", true, false)),
            ChangedAtUtc = changedAt,
            ChangeReason = Intern(Str("ChangeReason", true, false)),
            ImportBatchId = Intern(Str("ImportBatchId", true, false)),
        };
        // Recompute: a mutated record could otherwise keep a matching UniqueKey. The stored content
        // hash is kept beside the recomputed one and compared by the callers.
        if (!string.Equals(rule.UniqueKey(), key, StringComparison.Ordinal))
            throw new PolicyStoreException("Policy record UniqueKey does not match its identifying fields.");
        // StoredContentHash is what the document claims and ComputedContentHash is what its fields
        // produce; Matches and Classify compare both.
        return new StoredPolicyRule(rule, key, hash, rule.ContentHash());
    }

    /// <summary>
    /// Converts a pointer document into a PolicyPointer; a null document means no pointer exists
    /// and returns None.
    /// </summary>
    private static PolicyPointer ParsePointer(BsonDocument doc, string tenantId, string policyScope)
    {
        if (doc == null) return PolicyPointer.None;
        // The stored tenant and scope must equal the requested ones exactly, so a pointer found by
        // hashed _id cannot stand in for another tenant or scope.
        if (!(doc.TryGetValue("TenantId", out var ten) && ten.IsString && ten.AsString == tenantId
            && doc.TryGetValue("PolicyScope", out var scp) && scp.IsString && scp.AsString == policyScope))
            throw new PolicyStoreException("Version pointer does not belong to the requested tenant/scope.");
        // A missing or null Revision reads as 0; an Int32 or Int64 is accepted and any other type
        // throws.
        var revision = 0L;
        if (doc.TryGetValue("Revision", out var r) && !r.IsBsonNull)
            revision = r.IsInt64 ? r.AsInt64 : r.IsInt32 ? r.AsInt32 : throw new PolicyStoreException("Version pointer field 'Revision' must be an integer.");
        // A missing or null ActiveVersion is an inactive pointer that keeps its revision, which is
        // the state DeactivateVersionIfActiveAsync leaves behind.
        if (!doc.TryGetValue("ActiveVersion", out var av) || av.IsBsonNull) return new PolicyPointer(false, 0, revision);
        // Only versions from 1 to int.MaxValue activate; 0, negative, oversized Int64 and
        // non-integer values all fall through to the throw.
        if (av.IsInt32 && av.AsInt32 >= 1) return new PolicyPointer(true, av.AsInt32, revision);
        if (av.IsInt64 && av.AsInt64 >= 1 && av.AsInt64 <= int.MaxValue) return new PolicyPointer(true, (int)av.AsInt64, revision);
        throw new PolicyStoreException("Version pointer field 'ActiveVersion' must be a positive integer or null.");
    }
    #endregion

    #region Conflict classification

    /// <summary>
    /// Compares the stored document with the rule a caller tried to insert. Identical requires a
    /// readable, integral document with the same key and the same recomputed hash; anything else is
    /// a ContentConflict.
    /// </summary>
    private static RuleConflict Classify(Candidate c, BsonDocument existingDoc)
    {
        StoredPolicyRule existing;
        bool identical;
        try
        {
            existing = FromDocument(existingDoc);
            identical = existing.IsIntegral
                && string.Equals(existing.UniqueKey, c.Key, StringComparison.Ordinal)
                && string.Equals(existing.ComputedContentHash, c.Hash, StringComparison.Ordinal);
        }
        catch (PolicyStoreException)
        {
            // An unreadable document still reports its stored ContentHash when it has a string
            // one, otherwise "(unreadable)".
            var storedHash = existingDoc.TryGetValue("ContentHash", out var h) && h.IsString ? h.AsString : "(unreadable)";
            return new RuleConflict(c.Key, storedHash, c.Hash, RuleConflictKinds.ContentConflict);
        }
        // The reported existing hash is the recomputed one, so a document whose stored hash was
        // altered is shown by its real content.
        return new RuleConflict(c.Key, existing.ComputedContentHash, c.Hash,
            identical ? RuleConflictKinds.Identical : RuleConflictKinds.ContentConflict);
    }

    /// <summary>
    /// The stored hash and the recomputed hash must both equal the expected one. A document whose
    /// ContentHash field disagrees with its fields never matches, even when one of the two is
    /// right.
    /// </summary>
    private static bool Matches(StoredPolicyRule s, string uniqueKey, string expectedHash)
        => string.Equals(s.UniqueKey, uniqueKey, StringComparison.Ordinal)
           && string.Equals(s.StoredContentHash, expectedHash, StringComparison.Ordinal)
           && string.Equals(s.ComputedContentHash, expectedHash, StringComparison.Ordinal);

    /// <summary>Document must equal the stored one on every decisive field and the content hash — not just on _id (§2.9.16).</summary>
    private static BsonDocument StrongFilter(BsonDocument doc)
    {
        // _id and ContentHash must both equal the document that was checked, so a write through
        // this filter only hits that exact document.
        var filter = new BsonDocument
        {
            { "_id", doc["_id"] },
            { "ContentHash", doc["ContentHash"] },
        };
        // A missing decisive field is matched as BSON null, which in a MongoDB equality filter
        // matches a null or missing field.
        foreach (var field in DecisiveFields)
            filter[field] = doc.TryGetValue(field, out var v) ? v : BsonNull.Value;
        return filter;
    }

    /// <summary>
    /// Fields the strong filter also compares. Attribution fields such as ChangedBy, ChangedAtUtc,
    /// ChangeReason and ImportBatchId are not in the list.
    /// </summary>
    private static readonly string[] DecisiveFields =
    {
        "UniqueKey", "RoleId", "CollectionName", "CanRead", "CanCreate", "CanUpdate", "CanDelete", "CanRestore", "Enabled",
    };
    #endregion

    #region Low-level helpers

    /// <summary>
    /// Ids are deduplicated and read in ChunkSize $in queries, one after another. Ids with no
    /// document are simply missing from the result, so callers read absence from a failed
    /// TryGetValue.
    /// </summary>
    private async Task<Dictionary<string, BsonDocument>> ReadByIdsAsync(IEnumerable<string> ids, CancellationToken ct)
    {
        var result = new Dictionary<string, BsonDocument>(StringComparer.Ordinal);
        foreach (var chunk in Chunk(ids.Distinct(StringComparer.Ordinal).ToList(), ChunkSize))
        {
            var docs = await _rules.Find(new BsonDocument("_id", new BsonDocument("$in", new BsonArray(chunk)))).ToListAsync(ct).ConfigureAwait(false);
            foreach (var d in docs) result[d["_id"].AsString] = d;
        }
        return result;
    }

    /// <summary>
    /// Batch reads must also return rows with a different _id but the requested UniqueKey, so a
    /// raced insert is classified by the content comparison instead of being reported as
    /// unreadable (§2.9.16).
    /// </summary>
    private async Task<List<BsonDocument>> ReadByKeysAsync(IEnumerable<string> ids, IEnumerable<string> keys, CancellationToken ct)
    {
        // Unlike ReadByIdsAsync this issues a single query without chunking, and it returns the
        // raw documents, possibly several per candidate.
        var idList = ids.Distinct(StringComparer.Ordinal).ToList();
        var keyList = keys.Distinct(StringComparer.Ordinal).ToList();
        var result = new List<BsonDocument>();
        // With no ids it returns at once, so an $in over an empty key list is never sent.
        if (idList.Count == 0) return result;
        // Documents are matched by _id or by UniqueKey, so a document that holds the key under a
        // different _id is also found.
        var filter = new BsonDocument("$or", new BsonArray
        {
            new BsonDocument("_id", new BsonDocument("$in", new BsonArray(idList))),
            new BsonDocument("UniqueKey", new BsonDocument("$in", new BsonArray(keyList))),
        });
        result.AddRange(await _rules.Find(filter).ToListAsync(ct).ConfigureAwait(false));
        return result;
    }

    /// <summary>
    /// GetRange copies each slice. 7 items with size 3 give chunks of 3, 3 and 1, and an empty list
    /// gives none.
    /// </summary>
    private static IEnumerable<List<T>> Chunk<T>(List<T> list, int size)
    {
        for (var i = 0; i < list.Count; i += size)
            yield return list.GetRange(i, Math.Min(size, list.Count - i));
    }

    /// <summary>
    /// The chunks are materialized first so ForEachAsync knows their count and can take the
    /// one-item path.
    /// </summary>
    private static Task ForEachChunkAsync<T>(List<T> items, int chunkSize, Func<List<T>, CancellationToken, Task> body, CancellationToken ct)
        => ForEachAsync(Chunk(items, chunkSize).ToList(), body, ct);

    /// <summary>
    /// Runs body for every item, at most Parallelism at once. The first failure cancels the rest,
    /// and the caller sees that failure rather than a cancellation.
    /// </summary>
    private static async Task ForEachAsync<T>(List<T> items, Func<T, CancellationToken, Task> body, CancellationToken ct)
    {
        // No items means no work; a single item runs inline on the caller's token, without a
        // semaphore or linked source.
        if (items.Count == 0) return;
        if (items.Count == 1) { await body(items[0], ct).ConfigureAwait(false); return; }
        // A linked source lets one failing body cancel its siblings while still honouring the
        // caller's token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var gate = new SemaphoreSlim(Parallelism);
        // ToList starts every task at once; each then waits on the gate for a slot, so queued
        // items cost no work until admitted.
        var tasks = items.Select(async item =>
        {
            // Waiting is cancellable, so after the first failure items still queued throw
            // OperationCanceledException without running.
            await gate.WaitAsync(cts.Token).ConfigureAwait(false);
            // A failing body cancels the siblings before rethrowing, and the slot is released in
            // every case so queued items can proceed.
            try { await body(item, cts.Token).ConfigureAwait(false); }
            catch { cts.Cancel(); throw; }
            finally { gate.Release(); }
        }).ToList();
        // WhenAll waits for every task, including cancelled ones, before any error is surfaced.
        try { await Task.WhenAll(tasks).ConfigureAwait(false); }
        catch
        {
            // Picks the first faulted task in list order, not the earliest failure in time, and
            // rethrows its inner exception with the original stack trace. When only cancellations
            // occurred, the original exception is rethrown.
            var real = tasks.Where(t => t.IsFaulted).Select(t => t.Exception.InnerException).FirstOrDefault();
            if (real != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(real).Throw();
            throw;
        }
    }

    /// <summary>
    /// Increments Revision once per distinct tenant, scope and version, one update at a time. The
    /// filter requires ActiveVersion to equal the written version, so writes to an inactive version
    /// leave every pointer unchanged, and with no upsert a missing pointer is never created.
    /// </summary>
    private async Task BumpRevisionsAsync(IEnumerable<PointerRef> pointers, CancellationToken ct)
    {
        foreach (var p in pointers.Distinct())
        {
            // Keys that could never form a pointer are skipped rather than thrown on, so rules
            // under such keys still write.
            if (!IsValidPointerKey(p.Tenant, p.Scope)) continue;
            await _versions.UpdateOneAsync(
                new BsonDocument { { "_id", PointerId(p.Tenant, p.Scope) }, { "ActiveVersion", p.Version } },
                new BsonDocument("$inc", new BsonDocument("Revision", 1L)),
                new UpdateOptions { IsUpsert = false }, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Two concurrent upserts can both find no pointer and both try to insert it; the loser gets a
    /// duplicate key error. A retry then matches the pointer the winner created.
    /// </summary>
    private async Task UpsertPointerAsync(string pointerId, BsonDocument update, CancellationToken ct)
    {
        var attempts = 0;
        while (true)
        {
            try
            {
                await _versions.UpdateOneAsync(new BsonDocument("_id", pointerId), update,
                    new UpdateOptions { IsUpsert = true }, ct).ConfigureAwait(false);
                return;
            }
            catch (MongoWriteException ex) when (ex.WriteError.Category == ServerErrorCategory.DuplicateKey && attempts < 2)
            {
                attempts++;
            }
        }
    }

    /// <summary>
    /// Rule errors keep their input index, while attribution errors get index -1, so one
    /// PolicyValidationException carries both.
    /// </summary>
    private static void ThrowIfInvalid(IReadOnlyList<KeyValuePair<int, PolicyRuleError>> ruleErrors, ChangeAttribution attribution)
    {
        var all = new List<KeyValuePair<int, PolicyRuleError>>(ruleErrors);
        foreach (var e in PolicyRuleValidator.ValidateAttribution(attribution))
            all.Add(new KeyValuePair<int, PolicyRuleError>(-1, e));
        if (all.Count > 0) throw new PolicyValidationException(all);
    }

    /// <summary>An empty tenant or scope would activate a version no loader could ever find — a black hole.</summary>
    private static bool IsValidPointerKey(string tenantId, string policyScope)
        => !string.IsNullOrWhiteSpace(tenantId) && !string.IsNullOrWhiteSpace(policyScope)
            && tenantId.IndexOf('|') < 0 && policyScope.IndexOf('|') < 0
            && tenantId.IndexOf('*') < 0 && policyScope.IndexOf('*') < 0
            && tenantId == tenantId.Trim() && policyScope == policyScope.Trim();

    /// <summary>
    /// The throwing form of IsValidPointerKey, used by the admin methods that must not silently do
    /// nothing.
    /// </summary>
    private static void RequirePointerKey(string tenantId, string policyScope)
    {
        if (!IsValidPointerKey(tenantId, policyScope))
            throw new PolicyActivationException("Tenant and policy scope are required and must not be wildcards, padded or contain '|'.");
    }

    /// <summary>
    /// Valid keys contain no '|', so tenant "a|b" with scope "c" and tenant "a" with scope "b|c"
    /// cannot produce the same pointer id.
    /// </summary>
    private static string PointerId(string tenantId, string policyScope)
        => Sha256Hex(tenantId + "|" + policyScope);



    /// <summary>
    /// Lowercase hex of SHA-256 over UTF-8, 64 characters long; a null input is hashed as the empty
    /// string.
    /// </summary>
    private static string Sha256Hex(string s)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? string.Empty))).Replace("-", string.Empty).ToLowerInvariant();
    }

    /// <summary>Lenient readers: a missing or wrong-typed field reads as null, never a throw.</summary>
    internal static string ReadString(BsonDocument d, string n)
        => d.TryGetValue(n, out var v) && v.IsString ? v.AsString : null;
    /// <summary>
    /// Same lenient rule as ReadString: a missing or non-boolean value reads as null.
    /// </summary>
    internal static bool? ReadBool(BsonDocument d, string n)
        => d.TryGetValue(n, out var v) && v.IsBoolean ? v.AsBoolean : (bool?)null;
    #endregion
    /// <summary>
    /// Collections are bound once here. Options may be null, in which case the defaults apply, and
    /// a negative count interval is refused.
    /// </summary>
    public MongoPolicyStore(IMongoDatabase database, MongoPolicyStoreOptions options = null)
    {
        if (database == null) throw new ArgumentNullException(nameof(database));
        options = options ?? new MongoPolicyStoreOptions();
        _rules = database.GetCollection<BsonDocument>(options.RulesCollectionName);
        _versions = database.GetCollection<BsonDocument>(options.VersionsCollectionName);
        _fieldClasses = database.GetCollection<BsonDocument>(options.FieldClassesCollectionName);
        _changeLog = database.GetCollection<BsonDocument>(options.ChangeLogCollectionName);
        _fieldNotes = database.GetCollection<BsonDocument>(options.FieldNotesCollectionName);
        if (options.ContentCountInterval < TimeSpan.Zero) throw new ArgumentException("ContentCountInterval must not be negative.", nameof(options));
        _countInterval = options.ContentCountInterval;
        // Without an injected clock the system clock supplies UtcNow to the count memo.
        _clock = options.Clock ?? SystemClock.Instance;
    }

    /// <summary>
    /// Used for both rule and field class documents, and every integrity check on read compares
    /// against it.
    /// </summary>
    public static string RuleDocumentId(string uniqueKey) => Sha256Hex(uniqueKey);

    #region Indexes & bootstrap

    /// <summary>Idempotent: creating an existing index with the same name and options is a no-op.</summary>
    public async Task EnsureIndexesAsync(CancellationToken ct = default)
    {
        // Fast path: once the flag is set, no lock or round trip is needed.
        if (_indexesReady) return;
        // A policy admin API calls activation, rollback, reads and bulk paths in parallel, and
        // MongoDB index creation has real latency - the naive check-then-create let N of them each
        // issue the same createIndexes, each paying the full latency. The gate makes it one: the
        // losers wait, then see the flag.
        await _indexGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Re-checked under the gate, because a waiter admitted after the first creator
            // finished must not create the indexes again.
            if (_indexesReady) return;
            // The unique UniqueKey index is what turns a second insert of a key under a different
            // _id into a duplicate key error.
            await _rules.Indexes.CreateManyAsync(new[]
            {
                new CreateIndexModel<BsonDocument>(
                    Builders<BsonDocument>.IndexKeys.Ascending("UniqueKey"),
                    new CreateIndexOptions { Unique = true, Name = "ux_UniqueKey" }),
                new CreateIndexModel<BsonDocument>(
                    Builders<BsonDocument>.IndexKeys.Ascending("ImportBatchId"),
                    new CreateIndexOptions { Name = "ix_ImportBatchId" }),
                // The version-pointer census counts documents per {tenant, scope, version}. The
                // unique UniqueKey index above leads with UniqueKey and serves none of those counts;
                // without this index each count scans the whole collection once per entity read.
                new CreateIndexModel<BsonDocument>(
                    Builders<BsonDocument>.IndexKeys.Ascending("TenantId").Ascending("PolicyScope").Ascending("PolicyVersion").Ascending("Enabled"),
                    new CreateIndexOptions { Name = IxTenantScopeVersionEnabled }),
                // Serves the newest-ChangedAtUtc lookup of one version for the content fingerprint.
                new CreateIndexModel<BsonDocument>(
                    Builders<BsonDocument>.IndexKeys.Ascending("TenantId").Ascending("PolicyScope").Ascending("PolicyVersion").Ascending("ChangedAtUtc"),
                    new CreateIndexOptions { Name = IxTenantScopeVersionChangedAt }),
            }, cancellationToken: ct).ConfigureAwait(false);
            // The field class UniqueKey is also unique, so InsertFieldClassesAsync fails on a
            // repeated class instead of storing two copies.
            await _fieldClasses.Indexes.CreateManyAsync(new[]
            {
                new CreateIndexModel<BsonDocument>(
                    Builders<BsonDocument>.IndexKeys.Ascending("UniqueKey"),
                    new CreateIndexOptions { Unique = true, Name = "ux_Class_UniqueKey" }),
                new CreateIndexModel<BsonDocument>(
                    Builders<BsonDocument>.IndexKeys.Ascending("TenantId").Ascending("PolicyScope").Ascending("PolicyVersion"),
                    new CreateIndexOptions { Name = "ix_Class_Tenant_Scope_Version" }),
            }, cancellationToken: ct).ConfigureAwait(false);
            // The unique tenant+scope index refuses a second pointer document for the same tenant
            // and scope, even one with a different _id.
            await _versions.Indexes.CreateOneAsync(new CreateIndexModel<BsonDocument>(
                Builders<BsonDocument>.IndexKeys.Ascending("TenantId").Ascending("PolicyScope"),
                new CreateIndexOptions { Unique = true, Name = "ux_Tenant_Scope" }), cancellationToken: ct).ConfigureAwait(false);
            // Set only after all three collections succeeded; if any creation throws, the flag
            // stays false and the next call tries again.
            _indexesReady = true;
        }
        finally { _indexGate.Release(); }
    }

    /// <summary>
    /// One permit, so only one caller creates indexes at a time; the others wait and then see the
    /// flag.
    /// </summary>
    private readonly SemaphoreSlim _indexGate = new SemaphoreSlim(1, 1);
    #endregion

    #region Monotonic insert

    /// <summary>
    /// Insert-only, one rule per document, chunked bulk writes (§2.9.15). The conflict outcome
    /// comes from the store's structured write results, never from message text (§2.9.17). Inserts
    /// of different documents run in parallel (§2.9.30).
    /// </summary>
    public async Task<InsertRulesResult> InsertRulesAsync(IReadOnlyList<PolicyRule> rules, ChangeAttribution attribution, CancellationToken ct = default)
    {
        // Validates, splits duplicate keys off the input, reads existing documents per chunk,
        // inserts the rest unordered, re-classifies duplicate key losers, then bumps the revisions
        // of active versions that got new rules.
        if (rules == null) throw new ArgumentNullException(nameof(rules));
        // Validation runs before the empty check, so an empty list with bad attribution still
        // throws.
        ThrowIfInvalid(PolicyRuleValidator.ValidateAll(rules), attribution);
        if (rules.Count == 0) return new InsertRulesResult(Array.Empty<string>(), Array.Empty<RuleConflict>());
        await EnsureIndexesAsync(ct).ConfigureAwait(false);

        // Conflicts are kept with their input index so the result can be ordered like the input.
        var conflicts = new List<KeyValuePair<int, RuleConflict>>();
        var candidates = new List<Candidate>();
        // Keys are grouped in input order. If inputs 0, 3 and 7 share a key, 0 becomes the
        // candidate, and 3 and 7 become DuplicateInInput conflicts comparing the hash of 0 with
        // their own.
        foreach (var group in rules.Select((r, i) => new Candidate(i, r)).ToList().GroupBy(c => c.Key, StringComparer.Ordinal))
        {
            var list = group.ToList();
            candidates.Add(list[0]);
            foreach (var extra in list.Skip(1))
                conflicts.Add(new KeyValuePair<int, RuleConflict>(extra.Index,
                    new RuleConflict(group.Key, list[0].Hash, extra.Hash, RuleConflictKinds.DuplicateInInput)));
        }

        // Chunks run in parallel, so all three shared lists are only changed under this lock, once
        // per chunk.
        var gate = new object();
        var inserted = new List<Candidate>(candidates.Count);
        var raced = new List<Candidate>();
        await ForEachChunkAsync(candidates, ChunkSize, async (chunk, token) =>
        {
            // One $in read per chunk finds the keys that are already stored before any insert is
            // tried.
            var existing = await ReadByIdsAsync(chunk.Select(c => c.Id), token).ConfigureAwait(false);
            var toInsertChunk = new List<Candidate>(chunk.Count);
            var conflictsChunk = new List<KeyValuePair<int, RuleConflict>>();
            foreach (var c in chunk)
            {
                // An existing document means no write: the candidate is reported as Identical or
                // as ContentConflict.
                if (existing.TryGetValue(c.Id, out var existingDoc))
                    conflictsChunk.Add(new KeyValuePair<int, RuleConflict>(c.Index, Classify(c, existingDoc)));
                else
                    toInsertChunk.Add(c);
            }
            var insertedChunk = new List<Candidate>(toInsertChunk.Count);
            var racedChunk = new List<Candidate>();
            if (toInsertChunk.Count > 0)
            {
                var docs = new List<BsonDocument>(toInsertChunk.Count);
                foreach (var c in toInsertChunk) docs.Add(ToDocument(c.Rule, c.Key, c.Hash, attribution));
                try
                {
                    // Unordered, so one duplicate does not stop the remaining documents of the
                    // chunk.
                    await _rules.InsertManyAsync(docs, new InsertManyOptions { IsOrdered = false }, token).ConfigureAwait(false);
                    insertedChunk.AddRange(toInsertChunk);
                }
                catch (MongoBulkWriteException<BsonDocument> ex)
                {
                    // Any error other than a duplicate key is rethrown, failing the call and
                    // cancelling the other chunks.
                    if (ex.WriteErrors.Any(e => e.Category != ServerErrorCategory.DuplicateKey))
                        throw;
                    // WriteError.Index is the position in docs, which matches toInsertChunk. With
                    // errors at 1 and 4 out of 6, those two are raced and the other four count as
                    // inserted.
                    var racedIndices = new HashSet<int>(ex.WriteErrors.Select(e => e.Index));
                    for (var j = 0; j < toInsertChunk.Count; j++)
                        if (racedIndices.Contains(j)) racedChunk.Add(toInsertChunk[j]);
                        else insertedChunk.Add(toInsertChunk[j]);
                }
            }
            // Each chunk's results are published in one step, so the shared lists always hold
            // whole chunks.
            lock (gate)
            {
                conflicts.AddRange(conflictsChunk);
                inserted.AddRange(insertedChunk);
                raced.AddRange(racedChunk);
            }
        }, ct).ConfigureAwait(false);

        // Candidates that lost an insert race are re-read by _id or UniqueKey and classified
        // against whatever document won.
        if (raced.Count > 0)
            await ForEachChunkAsync(raced, ChunkSize, async (chunk, token) =>
            {
                var docs = await ReadByKeysAsync(chunk.Select(c => c.Id), chunk.Select(c => c.Key), token).ConfigureAwait(false);
                var byKey = new Dictionary<string, BsonDocument>(StringComparer.Ordinal);
                var byId = new Dictionary<string, BsonDocument>(StringComparer.Ordinal);
                // When several documents share a key or an id, the last one read wins in these
                // maps.
                foreach (var d in docs)
                {
                    if (d.TryGetValue("UniqueKey", out var k) && k.IsString) byKey[k.AsString] = d;
                    if (d.TryGetValue("_id", out var id) && id.IsString) byId[id.AsString] = d;
                }
                var conflictsChunk = new List<KeyValuePair<int, RuleConflict>>(chunk.Count);
                foreach (var c in chunk)
                {
                    // A UniqueKey match is preferred over an _id match; with neither, the conflict
                    // is reported as unreadable.
                    if (!byKey.TryGetValue(c.Key, out var doc) && !byId.TryGetValue(c.Id, out doc))
                        doc = null;
                    // Reported against the input occurrence, not merely the unique key.
                    conflictsChunk.Add(new KeyValuePair<int, RuleConflict>(c.Index,
                        doc == null ? new RuleConflict(c.Key, "(unreadable)", c.Hash, RuleConflictKinds.ContentConflict) : Classify(c, doc)));
                }
                lock (gate) conflicts.AddRange(conflictsChunk);
            }, ct).ConfigureAwait(false);

        // Only inserted rules bump revisions; conflicts and identical rules change nothing.
        if (inserted.Count > 0)
            await BumpRevisionsAsync(inserted.Select(c => new PointerRef(c.Rule.TenantId, c.Rule.PolicyScope, c.Rule.PolicyVersion)), ct).ConfigureAwait(false);

        // Inserted keys are ordered by input position. Conflicts, including duplicates and raced
        // ones, are ordered by the index of the input they refer to.
        return new InsertRulesResult(
            inserted.OrderBy(c => c.Index).Select(c => c.Key).ToList(),
            conflicts.OrderBy(c => c.Key).Select(c => c.Value).ToList());
    }
    #endregion

    #region Read

    /// <summary>
    /// Same query as FindStoredByBatchAsync, keeping only the rules.
    /// </summary>
    public async Task<IReadOnlyList<PolicyRule>> FindByBatchAsync(string importBatchId, CancellationToken ct = default)
        => (await FindStoredByBatchAsync(importBatchId, ct).ConfigureAwait(false)).Select(s => s.Rule).ToList();

    /// <summary>
    /// Same lookup as FindStoredByUniqueKeysAsync, keeping only the rules.
    /// </summary>
    public async Task<IReadOnlyList<PolicyRule>> FindByUniqueKeysAsync(IReadOnlyList<string> uniqueKeys, CancellationToken ct = default)
        => (await FindStoredByUniqueKeysAsync(uniqueKeys, ct).ConfigureAwait(false)).Select(s => s.Rule).ToList();

    /// <summary>Filter on the leading indexed field; no ToList inside filters (§2.9.30).</summary>
    public async Task<IReadOnlyList<StoredPolicyRule>> FindStoredByBatchAsync(string importBatchId, CancellationToken ct = default)
    {
        // A blank batch id is refused, since it would otherwise match every rule stored without a
        // batch.
        if (string.IsNullOrWhiteSpace(importBatchId))
            throw new ArgumentException("ImportBatchId is required.", nameof(importBatchId));
        await EnsureIndexesAsync(ct).ConfigureAwait(false);
        var result = new List<StoredPolicyRule>();
        // Served by ix_ImportBatchId. Every document goes through the strict reader, so one
        // malformed document fails the whole read.
        using (var cursor = await _rules.FindAsync(new BsonDocument("ImportBatchId", importBatchId),
            new FindOptions<BsonDocument, BsonDocument> { BatchSize = CursorBatchSize }, ct).ConfigureAwait(false))
        {
            while (await cursor.MoveNextAsync(ct).ConfigureAwait(false))
                foreach (var d in cursor.Current) result.Add(FromDocument(d));
        }
        // The result is sorted ordinally by UniqueKey, so it does not depend on the order in which
        // the cursor returned documents.
        return result.OrderBy(s => s.UniqueKey, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Looks rules up by hashed _id instead of by the UniqueKey index; unknown keys are left out of
    /// the result rather than reported.
    /// </summary>
    public async Task<IReadOnlyList<StoredPolicyRule>> FindStoredByUniqueKeysAsync(IReadOnlyList<string> uniqueKeys, CancellationToken ct = default)
    {
        if (uniqueKeys == null) throw new ArgumentNullException(nameof(uniqueKeys));
        await EnsureIndexesAsync(ct).ConfigureAwait(false);
        // Null and empty keys are dropped and duplicates removed, so each key appears at most once
        // in the result.
        var keys = uniqueKeys.Where(k => !string.IsNullOrEmpty(k)).Distinct(StringComparer.Ordinal).ToList();
        var existing = await ReadByIdsAsync(keys.Select(RuleDocumentId), ct).ConfigureAwait(false);
        var result = new List<StoredPolicyRule>();
        foreach (var k in keys)
        {
            // The result follows the order of the first occurrence of each key; a stored document
            // that fails strict reading throws.
            if (existing.TryGetValue(RuleDocumentId(k), out var d))
            {
                var s = FromDocument(d);
                // A document under the right _id but holding a different UniqueKey is left out
                // instead of being returned for the requested key.
                if (string.Equals(s.UniqueKey, k, StringComparison.Ordinal)) result.Add(s);
            }
        }
        return result;
    }

    #endregion

    #region Conditional update

    /// <summary>One optimistic update; retried only by callers who re-read and recompute their replacement (§2.9.18).</summary>
    public async Task<bool> UpdateRuleConditionalAsync(string uniqueKey, string expectedContentHash, PolicyRule replacement, ChangeAttribution attribution, CancellationToken ct = default)
    {
        // Both the key and the expected hash are required; an empty hash could never match a
        // stored document.
        if (string.IsNullOrEmpty(uniqueKey)) throw new ArgumentException("uniqueKey is required.", nameof(uniqueKey));
        if (string.IsNullOrEmpty(expectedContentHash)) throw new ArgumentException("expectedContentHash is required.", nameof(expectedContentHash));
        ThrowIfInvalid(PolicyRuleValidator.ValidateAll(new[] { replacement }), attribution);
        // The replacement cannot move to another tenant, scope, version, role, entity, layer or
        // field, because the _id derived from the key must stay the same.
        if (!string.Equals(replacement.UniqueKey(), uniqueKey, StringComparison.Ordinal))
            throw new ArgumentException("The replacement must have the same UniqueKey (tenant/scope/version/role/entity/layer/field cannot change).", nameof(replacement));
        await EnsureIndexesAsync(ct).ConfigureAwait(false);
        var id = RuleDocumentId(uniqueKey);
        // The current document is read first so it can be checked against the expected hash and
        // used to build the strong filter.
        var doc = await _rules.Find(new BsonDocument("_id", id)).FirstOrDefaultAsync(ct).ConfigureAwait(false);
        // A missing rule returns false, just like a lost race; callers cannot tell the two apart
        // from the result.
        if (doc == null) return false;
        StoredPolicyRule stored;
        // An unreadable stored document is not overwritten; the update reports false.
        try { stored = FromDocument(doc); } catch (PolicyStoreException) { return false; }
        // Both the stored and the recomputed hash must equal the caller's expected hash.
        if (!Matches(stored, uniqueKey, expectedContentHash)) return false;
        // The strong filter is built from the document read above, so a change between that read
        // and this replace makes MatchedCount 0. Attribution fields are replaced along with the
        // content.
        var res = await _rules.ReplaceOneAsync(StrongFilter(doc), ToDocument(replacement, attribution), new ReplaceOptions { IsUpsert = false }, ct).ConfigureAwait(false);
        if (res.MatchedCount != 1) return false;
        // A metadata-only save still won its OCC race: it succeeds without changing content hash and pointer.
        if (!string.Equals(replacement.ContentHash(), expectedContentHash, StringComparison.Ordinal))
            await BumpRevisionsAsync(new[] { new PointerRef(replacement.TenantId, replacement.PolicyScope, replacement.PolicyVersion) }, ct).ConfigureAwait(false);
        // True means the replace landed; revisions are bumped only when the content hash changed.
        return true;
    }
    #endregion

    #region Conditional delete

    /// <summary>
    /// Deduplicates the requests, reads and checks each stored rule, deletes the matching ones in
    /// parallel bulk parts, then gives each distinct key exactly one outcome: deleted, absent or
    /// conflict. Pointers of deleted rules get their revision bumped.
    /// </summary>
    public async Task<ExactDeleteResult> DeleteExactAsync(IReadOnlyList<ExactDeleteRequest> requests, CancellationToken ct = default)
    {
        if (requests == null) throw new ArgumentNullException(nameof(requests));
        foreach (var r in requests)
            if (r == null || string.IsNullOrEmpty(r.UniqueKey) || string.IsNullOrEmpty(r.ExpectedContentHash))
                throw new ArgumentException("Every request needs a UniqueKey and an ExpectedContentHash.", nameof(requests));
        await EnsureIndexesAsync(ct).ConfigureAwait(false);

        var conflicts = new List<RuleConflict>();

        // Duplicate entries with one writer-chosen hash would claim a hash verification the store
        // never performed; one copy decides the row and the other cannot remove anything (§2.9.14).
        var expected = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only the first request per key is worked. A repeat with the same hash is dropped
        // silently, and a repeat with a different hash adds a ContentChanged conflict.
        var work = new List<ExactDeleteRequest>(requests.Count);
        foreach (var r in requests)
        {
            if (expected.TryGetValue(r.UniqueKey, out var prior))
            {
                if (!string.Equals(prior, r.ExpectedContentHash, StringComparison.Ordinal))
                    conflicts.Add(new RuleConflict(r.UniqueKey, prior, r.ExpectedContentHash, RuleConflictKinds.ContentChanged));
            }
            else
            {
                expected[r.UniqueKey] = r.ExpectedContentHash;
                work.Add(r);
            }
        }

        // Written from parallel chunks and delete parts; each key is set by the planning stage or
        // by DeletePartAsync.
        var outcomes = new System.Collections.Concurrent.ConcurrentDictionary<string, DeleteOutcome>(StringComparer.Ordinal);
        // The plan list is also the lock object for adding each chunk's planned items.
        var plan = new List<DeletePlanItem>(work.Count);

        await ForEachChunkAsync(work, ChunkSize, async (chunk, token) =>
        {
            // One $in read per chunk, looking up the hashed ids of the requested keys.
            var existing = await ReadByIdsAsync(chunk.Select(r => RuleDocumentId(r.UniqueKey)), token).ConfigureAwait(false);
            var chunkPlan = new List<DeletePlanItem>(chunk.Count);
            foreach (var r in chunk)
            {
                // No document means Absent, and no delete is attempted for that key.
                if (!existing.TryGetValue(RuleDocumentId(r.UniqueKey), out var doc)) { outcomes[r.UniqueKey] = DeleteOutcome.Absent(); continue; }
                var item = Plan(r, doc, out var conflict);
                if (conflict != null) outcomes[r.UniqueKey] = DeleteOutcome.Changed(conflict);
                else chunkPlan.Add(item);
            }
            // Planned items from all chunks are gathered into one list, then split again into
            // DeleteChunkSize parts.
            lock (plan) plan.AddRange(chunkPlan);
        }, ct).ConfigureAwait(false);

        // Delete parts run up to Parallelism at once, each through DeletePartAsync.
        await ForEachChunkAsync(plan, DeleteChunkSize, (part, token) => DeletePartAsync(part, outcomes, token), ct).ConfigureAwait(false);

        var deleted = new List<string>();
        var absent = new List<string>();
        var changedPointers = new List<PointerRef>();
        // Every worked key is guaranteed an outcome by now, so the indexer lookup cannot miss.
        foreach (var r in work)
        {
            var o = outcomes[r.UniqueKey];
            if (o.Kind == DeleteKind.Deleted) { deleted.Add(r.UniqueKey); changedPointers.Add(o.Pointer); }
            else if (o.Kind == DeleteKind.Absent) absent.Add(r.UniqueKey);
            else conflicts.Add(o.Conflict);
        }
        // BumpRevisionsAsync removes duplicate pointers, so deleting many rules of one version
        // bumps its revision once.
        if (changedPointers.Count > 0)
            await BumpRevisionsAsync(changedPointers, ct).ConfigureAwait(false);
        // Deleted and absent keys follow request order; conflicts from the deduplication step come
        // before the others.
        return new ExactDeleteResult(deleted, absent, conflicts);
    }

    /// <summary>
    /// Turns a request and its stored document into a deletable item, or sets conflict and returns
    /// null.
    /// </summary>
    private static DeletePlanItem Plan(ExactDeleteRequest r, BsonDocument doc, out RuleConflict conflict)
    {
        conflict = null;
        StoredPolicyRule stored;
        try { stored = FromDocument(doc); }
        catch (PolicyStoreException)
        {
            // An unreadable stored document is never deleted; it is reported as changed, with the
            // placeholder hash.
            conflict = new RuleConflict(r.UniqueKey, "(unreadable)", r.ExpectedContentHash, RuleConflictKinds.ContentChanged);
            return null;
        }
        // A stored document that no longer matches the expected hash is reported with its
        // recomputed hash.
        if (!Matches(stored, r.UniqueKey, r.ExpectedContentHash))
        {
            conflict = new RuleConflict(r.UniqueKey, stored.ComputedContentHash, r.ExpectedContentHash, RuleConflictKinds.ContentChanged);
            return null;
        }
        // The strong filter and the pointer both come from the document that was checked, so the
        // delete only removes that document and the bump targets its version.
        return new DeletePlanItem
        {
            Request = r,
            Id = ((BsonValue)doc["_id"]).AsString,
            Filter = StrongFilter(doc),
            Pointer = new PointerRef(stored.Rule.TenantId, stored.Rule.PolicyScope, stored.Rule.PolicyVersion),
        };
    }

    /// <summary>Bulk delete, then exact-read attribution: every requested key is resolved to exactly one outcome (§2.9.16).</summary>
    private async Task DeletePartAsync(List<DeletePlanItem> part, System.Collections.Concurrent.ConcurrentDictionary<string, DeleteOutcome> outcomes, CancellationToken ct)
    {
        // Up to three passes over the items that neither vanished nor changed.
        var pending = part;
        for (var pass = 0; pass < 3 && pending.Count > 0; pass++)
        {
            var writes = new List<WriteModel<BsonDocument>>(pending.Count);
            foreach (var item in pending)
                writes.Add(new DeleteOneModel<BsonDocument>(item.Filter));
            // Unordered DeleteOne models; each one removes at most the single document its strong
            // filter matches.
            var res = await _rules.BulkWriteAsync(writes, new BulkWriteOptions { IsOrdered = false }, ct).ConfigureAwait(false);
            // When every filter removed a document, all items are deleted, with no re-read needed.
            if (res.DeletedCount >= pending.Count)
            {
                foreach (var item in pending) outcomes[item.Request.UniqueKey] = DeleteOutcome.Removed(item.Pointer);
                return;
            }
            // After a partial delete the survivors are re-read to sort out which items are gone,
            // changed or still deletable.
            var current = await ReadByIdsAsync(pending.Select(p => p.Id), ct).ConfigureAwait(false);
            var gone = new List<DeletePlanItem>();
            var retry = new List<DeletePlanItem>();
            foreach (var item in pending)
            {
                // A document missing on re-read is treated as gone, whether this bulk or another
                // writer removed it.
                if (!current.TryGetValue(item.Id, out var d)) { gone.Add(item); continue; }
                // A survivor that still matches the expected hash gets a fresh strong filter and
                // is tried again; one that now differs becomes a conflict.
                var retryItem = Plan(item.Request, d, out var conflict);
                if (conflict != null) outcomes[item.Request.UniqueKey] = DeleteOutcome.Changed(conflict);
                else retry.Add(retryItem);
            }
            // Vanished documents up to the bulk's DeletedCount are attributed to this delete; the
            // rest are reported absent.
            for (var i = 0; i < gone.Count; i++)
                outcomes[gone[i].Request.UniqueKey] = i < res.DeletedCount ? DeleteOutcome.Removed(gone[i].Pointer) : DeleteOutcome.Absent();
            // For example, 5 pending with DeletedCount 3 and one survivor leaves 4 gone: the first
            // three in list order count as Removed and the fourth as Absent.
            pending = retry;
        }
        // Items still matching after three passes are reported as ContentChanged with the
        // placeholder "(changing)".
        foreach (var item in pending)
            outcomes[item.Request.UniqueKey] = DeleteOutcome.Changed(new RuleConflict(item.Request.UniqueKey, "(changing)", item.Request.ExpectedContentHash, RuleConflictKinds.ContentChanged));
    }
    #endregion

    #region Version activation (admin)



    /// <summary>
    /// Checks key, version and attribution, requires at least one stored rule for that version,
    /// then upserts the pointer and increments its Revision.
    /// </summary>
    public async Task ActivateVersionAsync(string tenantId, string policyScope, int version, ChangeAttribution attribution, CancellationToken ct = default)
    {
        RequirePointerKey(tenantId, policyScope);
        // Version 0 and negative versions are refused before any database access.
        if (version < 1) throw new PolicyActivationException("Version must be >= 1.");
        // Attribution problems are reported as a PolicyValidationException with index -1, the same
        // form ThrowIfInvalid uses.
        var attributionErrors = PolicyRuleValidator.ValidateAttribution(attribution);
        if (attributionErrors.Count > 0)
            throw new PolicyValidationException(attributionErrors.Select(e => new KeyValuePair<int, PolicyRuleError>(-1, e)).ToList());
        await EnsureIndexesAsync(ct).ConfigureAwait(false);
        // Probes for any rule of the version through the hinted tenant, scope, version, Enabled
        // index. Disabled rules also count, since Enabled is not filtered.
        var exists = await _rules.Find(new BsonDocument { { "TenantId", tenantId }, { "PolicyScope", policyScope }, { "PolicyVersion", version } },
            new FindOptions { Hint = IxTenantScopeVersionEnabled }).Limit(1).Project(Builders<BsonDocument>.Projection.Include("_id")).AnyAsync(ct).ConfigureAwait(false);
        if (!exists) throw new PolicyActivationException($"Version {version} of '{tenantId}/{policyScope}' has no rules; refusing to activate.");
        // The probe above is the clear error for the common case of an empty version; the pointer
        // itself is upserted by its _id.
        var update = new BsonDocument("$set", new BsonDocument
        {
            { "TenantId", tenantId }, { "PolicyScope", policyScope }, { "ActiveVersion", version },
            { "UpdatedAtUtc", ToBsonDate(attribution.ChangedAtUtc) }, { "UpdatedBy", attribution.ChangedBy }, { "Reason", attribution.Reason },
        });
        // $inc on a missing Revision sets it to 1, so a newly created pointer starts at revision
        // 1.
        update.Add("$inc", new BsonDocument("Revision", 1L));
        // The upsert is keyed by the hashed pointer _id and retried on duplicate key errors.
        await UpsertPointerAsync(PointerId(tenantId, policyScope), update, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Goes through GetPointerAsync, so it also computes the content fingerprint; an inactive
    /// pointer gives null.
    /// </summary>
    public async Task<int?> GetActiveVersionAsync(string tenantId, string policyScope, CancellationToken ct = default)
    {
        var pointer = await GetPointerAsync(tenantId, policyScope, ct).ConfigureAwait(false);
        return pointer.HasActiveVersion ? (int?)pointer.ActiveVersion : null;
    }

    /// <summary>
    /// Clears the pointer only while it still points at the expected version. Rollback never
    /// deletes any previous version's documents (§2.9.3).
    /// </summary>
    public async Task<bool> DeactivateVersionIfActiveAsync(string tenantId, string policyScope, int expectedVersion, ChangeAttribution attribution, CancellationToken ct = default)
    {
        // Unlike activation, expectedVersion is not range checked; a value below 1 simply matches
        // no pointer and returns false.
        RequirePointerKey(tenantId, policyScope);
        var attributionErrors = PolicyRuleValidator.ValidateAttribution(attribution);
        if (attributionErrors.Count > 0)
            throw new PolicyValidationException(attributionErrors.Select(e => new KeyValuePair<int, PolicyRuleError>(-1, e)).ToList());
        await EnsureIndexesAsync(ct).ConfigureAwait(false);
        // Clears the pointer only if it still points at expectedVersion, so a concurrent
        // activation of another version is not undone.
        var filter = new BsonDocument { { "_id", PointerId(tenantId, policyScope) }, { "ActiveVersion", expectedVersion } };
        // ActiveVersion is set to null rather than the document being deleted, so Revision keeps
        // counting across deactivations and later activations.
        var update = new BsonDocument
        {
            { "$set", new BsonDocument
                {
                    { "ActiveVersion", BsonNull.Value }, { "UpdatedAtUtc", ToBsonDate(attribution.ChangedAtUtc) },
                    { "UpdatedBy", attribution.ChangedBy }, { "Reason", attribution.Reason },
                } },
            { "$inc", new BsonDocument("Revision", 1L) },
        };
        var res = await _versions.UpdateOneAsync(filter, update, new UpdateOptions { IsUpsert = false }, ct).ConfigureAwait(false);
        // False when no pointer exists or it points at another version.
        return res.MatchedCount == 1;
    }

    /// <summary>
    /// Serves the admin's policy list from the pointer collection itself, ordered by scope.
    /// </summary>
    public async Task<IReadOnlyList<PolicyPointerInfo>> ListPointersAsync(string tenantId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(tenantId)) throw new ArgumentException("TenantId is required.", nameof(tenantId));
        await EnsureIndexesAsync(ct).ConfigureAwait(false);
        // Reads every pointer document of the tenant without a sort; ordering is done in memory
        // below.
        var docs = await _versions.Find(new BsonDocument("TenantId", tenantId)).ToListAsync(ct).ConfigureAwait(false);
        var list = new List<PolicyPointerInfo>(docs.Count);
        // Documents without a string PolicyScope are skipped. A pointer with a bad Revision or
        // ActiveVersion makes ParsePointer throw, which fails the whole list.
        foreach (var d in docs)
            if (d.TryGetValue("PolicyScope", out var scp) && scp.IsString)
            {
                var p = ParsePointer(d, tenantId, scp.AsString);
                list.Add(new PolicyPointerInfo(scp.AsString, p.HasActiveVersion ? (int?)p.ActiveVersion : null, p.Revision,
                    d.TryGetValue("UpdatedAtUtc", out var u) && u.IsValidDateTime ? u.ToUniversalTime() : (DateTime?)null,
                    d.TryGetValue("UpdatedBy", out var by) && by.IsString ? by.AsString : null));
            }
        // Ordinal order by scope, so the list order does not depend on culture.
        return list.OrderBy(p => p.PolicyScope, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// The rules of one role and entity in one version — a read bounded by the UniqueKey prefix
    /// <c>tenant|scope|version|role|entity|</c>. Components containing '|' are refused so the
    /// prefix cannot reach into another role or entity.
    /// </summary>
    public async Task<IReadOnlyList<StoredPolicyRule>> FindStoredRulesAsync(
        string tenantId, string policyScope, int policyVersion,
        string roleKey, string entityKey, CancellationToken ct = default)
    {
        // Every key part must be non-blank and free of '|'. A role "a|b" would otherwise let the
        // prefix match rules of another role.
        foreach (var (name, value) in new[] { ("tenantId", tenantId), ("policyScope", policyScope), ("roleKey", roleKey), ("entityKey", entityKey) })
            if (string.IsNullOrWhiteSpace(value) || value.IndexOf('|') >= 0)
                throw new ArgumentException($"{name} is required and must not contain '|'.", name);
        // Versions below 1 are refused, since no stored rule can have one.
        if (policyVersion < 1) throw new ArgumentException("policyVersion must be >= 1.", nameof(policyVersion));
        await EnsureIndexesAsync(ct).ConfigureAwait(false);

        // For tenant t1, scope main, version 3, role editor and entity order, the prefix is
        // "t1|main|3|editor|order|". The trailing bar keeps entity "order" from matching "orders".
        var prefix = string.Join("|", tenantId, policyScope,
            policyVersion.ToString(System.Globalization.CultureInfo.InvariantCulture), roleKey, entityKey) + "|";
        // An anchored, case-sensitive regex with the escaped prefix lets the UniqueKey index be
        // scanned by range instead of the whole collection.
        var match = new BsonDocument("UniqueKey", new BsonRegularExpression("^" + Regex.Escape(prefix)));
        var result = new System.Collections.Generic.List<StoredPolicyRule>();
        using (var cursor = await _rules.FindAsync(match,
            new FindOptions<BsonDocument, BsonDocument> { BatchSize = CursorBatchSize }, ct).ConfigureAwait(false))
        {
            while (await cursor.MoveNextAsync(ct).ConfigureAwait(false))
                foreach (var d in cursor.Current)
                    result.Add(FromDocument(d));
        }
        // Every matching document is strictly read and the result is sorted ordinally by
        // UniqueKey.
        return result.OrderBy(r => r.UniqueKey, StringComparer.Ordinal).ToList();
    }

    #region Conditional bulk update

    /// <summary>
    /// Each replacement is written through the strong filter of the document its hash was checked
    /// against, so it can only replace that row. Returns the keys whose update failed.
    /// </summary>
    public async Task<IReadOnlyList<string>> UpdateRulesConditionalAsync(IReadOnlyList<ConditionalRuleUpdate> updates, ChangeAttribution attribution, CancellationToken ct = default)
    {
        // Checks every update, refuses repeated keys, validates replacements and attribution, then
        // works in parallel chunks, collecting failed keys and changed pointers in concurrent
        // bags.
        if (updates == null) throw new ArgumentNullException(nameof(updates));
        foreach (var u in updates)
            if (u == null || string.IsNullOrEmpty(u.UniqueKey) || string.IsNullOrEmpty(u.ExpectedContentHash) || u.Replacement == null)
                throw new ArgumentException("Every update needs a UniqueKey, an ExpectedContentHash and a replacement.", nameof(updates));
            else if (!string.Equals(u.Replacement.UniqueKey(), u.UniqueKey, StringComparison.Ordinal))
                throw new ArgumentException("A replacement must have the same UniqueKey (tenant/scope/version/role/entity/layer/field cannot change).", nameof(updates));
        // Each key may appear only once, since two replacements for one row would race on the same
        // strong filter.
        if (updates.Select(u => u.UniqueKey).Distinct(StringComparer.Ordinal).Count() != updates.Count)
            throw new ArgumentException("A UniqueKey occurs more than once.", nameof(updates));
        ThrowIfInvalid(PolicyRuleValidator.ValidateAll(updates.Select(u => u.Replacement).ToList()), attribution);
        // An empty list returns only after validation, so bad attribution still throws.
        if (updates.Count == 0) return Array.Empty<string>();
        await EnsureIndexesAsync(ct).ConfigureAwait(false);
        // Bags, because replacements of all chunks report failures and pointer changes
        // concurrently.
        var failed = new System.Collections.Concurrent.ConcurrentBag<string>();
        var changed = new System.Collections.Concurrent.ConcurrentBag<PointerRef>();
        await ForEachChunkAsync(updates.ToList(), ChunkSize, async (chunk, token) =>
        {
            // One read per chunk supplies the stored documents that every replacement in that
            // chunk is checked against.
            var existing = await ReadByIdsAsync(chunk.Select(u => RuleDocumentId(u.UniqueKey)), token).ConfigureAwait(false);
            // Replacements inside a chunk run up to Parallelism at once, on top of the parallel
            // chunks.
            await ForEachAsync(chunk, async (u, t) =>
            {
                // Missing, unreadable or hash-mismatched rows fail their key without writing
                // anything.
                if (!existing.TryGetValue(RuleDocumentId(u.UniqueKey), out var doc)) { failed.Add(u.UniqueKey); return; }
                StoredPolicyRule stored;
                try { stored = FromDocument(doc); } catch (PolicyStoreException) { failed.Add(u.UniqueKey); return; }
                if (!Matches(stored, u.UniqueKey, u.ExpectedContentHash)) { failed.Add(u.UniqueKey); return; }
                // Written through the strong filter of the document read above, so a change since
                // that read leaves MatchedCount at 0 and the key fails.
                var res = await _rules.ReplaceOneAsync(StrongFilter(doc), ToDocument(u.Replacement, attribution), new ReplaceOptions { IsUpsert = false }, t).ConfigureAwait(false);
                if (res.MatchedCount != 1) { failed.Add(u.UniqueKey); return; }
                // Metadata-only updates win the race without touching content revision (§2.9.18).
                if (!string.Equals(u.Replacement.ContentHash(), u.ExpectedContentHash, StringComparison.Ordinal))
                    changed.Add(new PointerRef(u.Replacement.TenantId, u.Replacement.PolicyScope, u.Replacement.PolicyVersion));
            }, token).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
        // Revisions are bumped after all replacements finish, once per distinct pointer.
        if (!changed.IsEmpty)
            await BumpRevisionsAsync(changed, ct).ConfigureAwait(false);
        // Failed keys come back sorted ordinally, so the result does not depend on the order in
        // which the tasks finished.
        return failed.OrderBy(k => k, StringComparer.Ordinal).ToList();
    }
    #endregion
    #endregion

    #region Types

    /// <summary>
    /// The single final result for one delete key; only the field that fits Kind is set.
    /// </summary>
    private sealed class DeleteOutcome
    {
        public DeleteKind Kind;
        public RuleConflict Conflict;
        public PointerRef Pointer;
        public static DeleteOutcome Absent() => new DeleteOutcome { Kind = DeleteKind.Absent };
        public static DeleteOutcome Changed(RuleConflict c) => new DeleteOutcome { Kind = DeleteKind.Conflict, Conflict = c };
        public static DeleteOutcome Removed(PointerRef p) => new DeleteOutcome { Kind = DeleteKind.Deleted, Pointer = p };
    }

    /// <summary>
    /// Deleted, Absent or Conflict: the three outcomes DeleteExactAsync sorts its requests into.
    /// </summary>
    private enum DeleteKind { Deleted, Absent, Conflict }

    /// <summary>
    /// A checked request with the _id to re-read, the strong filter to delete through, and the
    /// pointer to bump.
    /// </summary>
    private sealed class DeletePlanItem
    {
        public ExactDeleteRequest Request;
        public string Id;
        public BsonDocument Filter;
        public PointerRef Pointer;
    }

    /// <summary>
    /// One input rule with its position and its derived key, hash and document id, computed once
    /// and reused for reads, writes and conflict reports.
    /// </summary>
    private sealed class Candidate
    {
        public Candidate(int index, PolicyRule rule)
        {
            Index = index;
            Rule = rule;
            // The key, hash and id are computed from the rule when the candidate is created, so
            // later changes to the rule do not change them.
            Key = rule.UniqueKey();
            Hash = rule.ContentHash();
            Id = MongoPolicyStore.RuleDocumentId(Key);
        }
        public int Index { get; }
        public PolicyRule Rule { get; }
        public string Key { get; }
        public string Hash { get; }
        public string Id { get; }
    }

    /// <summary>
    /// Identifies one tenant, scope and version for revision bumps; equality is ordinal so Distinct
    /// collapses repeats.
    /// </summary>
    private struct PointerRef : IEquatable<PointerRef>
    {
        public string Tenant, Scope;
        public int Version;
        public PointerRef(string tenant, string scope, int version) { Tenant = tenant; Scope = scope; Version = version; }
        public bool Equals(PointerRef o) => Version == o.Version && string.Equals(Tenant, o.Tenant, StringComparison.Ordinal) && string.Equals(Scope, o.Scope, StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is PointerRef p && Equals(p);
        /// <summary>
        /// Combines the version with the ordinal hashes of both strings and treats null as 0,
        /// consistent with Equals.
        /// </summary>
        public override int GetHashCode() => (Version * 397 ^ (Tenant != null ? StringComparer.Ordinal.GetHashCode(Tenant) : 0)) * 397 ^ (Scope != null ? StringComparer.Ordinal.GetHashCode(Scope) : 0);
    }
    #endregion
}
