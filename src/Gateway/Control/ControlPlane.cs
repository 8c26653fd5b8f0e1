/*
 * Runs MongoDB reads and writes on behalf of named control grants. A validated grant set is bound
 * once into a lookup keyed by grant name. Each data operation goes through RunAsync, which builds
 * a Trace, calls Authorize to check the grant, action, tenant, document type and database, and
 * then runs the operation's closure on the resulting Authorized context. GetPolicyStore follows
 * the same steps inline. The closures build filters through Compose and Find, so the soft-delete
 * exclusion and the read projection apply. Each authorized attempt ends in one Record call with
 * Allowed, Denied:<code> or Failed, and a fault in the audit sink is counted rather than thrown.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using ObvaRen.Data.Authorization.Acl;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObvaRen.Data.Authorization.Gateway.Control;

// Data plane for the fixed control identities that control grants declare. Every operation
// names a grant, is authorized against it, runs on the grant's resolved resource and tenant
// database, and is audited.
internal sealed class ControlPlane : IControlPlane
{
    private readonly IDatabaseResolver _databases;
    private readonly IResourceRegistry _resources;
    /// <summary>
    /// Null when no provider is given. Bind tells the validator whether one exists, and only
    /// actor-mode tenant resolution dereferences it.
    /// </summary>
    private readonly IActorProvider _actors;
    private readonly IDataAccessAuditSink _audit;
    private readonly IClock _clock;
    // Swapped wholesale on a reconfiguration; a request binds one dictionary for its whole life.
    private volatile Dictionary<string, Bound> _grants;
    /// <summary>
    /// Changed only through Interlocked, so concurrent Record calls cannot lose increments. It is
    /// read back through AuditFailures.
    /// </summary>
    private long _auditFailures;

    public ControlPlane(IDatabaseResolver databases, IResourceRegistry resources,
                        IEnumerable<ControlGrant> grants, IDataAccessAuditSink audit,
                        IActorProvider? actors = null, IClock? clock = null)
    {
        _databases = databases ?? throw new ArgumentNullException(nameof(databases));
        _resources = resources ?? throw new ArgumentNullException(nameof(resources));
        if (grants is null) throw new ArgumentNullException(nameof(grants));
        // A missing sink falls back to NoAudit, so Record still runs but discards every entry.
        _audit = audit ?? new NoAudit();
        _actors = actors;
        _clock = clock ?? SystemClock.Instance;
        // This must come last: Bind reads _resources and _actors through the validator and
        // ResolveResource, so those fields are assigned first.
        _grants = Bind(grants);
    }

    // Replaces the grant set wholesale; a request already in flight keeps the set it bound.
    internal void ApplyGrants(IEnumerable<ControlGrant> grants)
    {
        if (grants is null) throw new ArgumentNullException(nameof(grants));
        // Bind throws before this assignment when the set is invalid, so a rejected set leaves the
        // previous dictionary in force.
        _grants = Bind(grants);
    }

    /// <summary>
    /// Turns raw grants into Bound entries that hold the resolved resource, an action set and a
    /// ready-made projection, so that per-request work is a dictionary lookup.
    /// </summary>
    private Dictionary<string, Bound> Bind(IEnumerable<ControlGrant> grants)
    {
        // The sequence is materialized once, so the validator and the binding loop see the same
        // grants even when the input is lazy.
        var list = grants.ToList();
        // The whole set is validated before any of it is bound.
        ControlGrantValidator.ThrowIfInvalid(list, _resources, _actors is not null, nameof(ControlPlane));
        var result = new Dictionary<string, Bound>(StringComparer.Ordinal);
        foreach (var raw in list)
        {
            // What gets bound is the Clone() result, not the caller's instance, and all later
            // reads go through that bound object.
            var grant = raw.Clone();
            var bound = new Bound
            {
                Grant = grant,
                Actions = new HashSet<DataAction>(grant.Actions)
            };
            // A policy-store grant has no resource, so its Resource stays null. Any other grant's
            // EntityKey must match exactly one registered resource, because Single throws when
            // none or several match.
            if (!grant.IsPolicyStore)
                bound.Resource = ResolveResource(grant.EntityKey);
            if (grant.ReadFields is not null)
            {
                // For example, ReadFields ["name","email"] yields the projection { name: 1, email:
                // 1 }. The same array is reported as the audit entry's Fields.
                bound.ReadFields = grant.ReadFields.ToArray();
                var projection = new BsonDocument();
                foreach (var field in bound.ReadFields) projection[field] = 1;
                bound.Projection = projection;
            }
            // Add throws on a duplicate name, compared ordinally, so "Ops" and "ops" are distinct.
            // The throw aborts the whole Bind before anything is assigned.
            result.Add(grant.Name, bound);
        }
        return result;
    }

    /// <summary>The registered grant names. Exposed for diagnostics; names are not secret.</summary>
    public IReadOnlyCollection<string> GrantNames => _grants.Keys.ToArray();

    // Copies of the grants currently in force.
    internal IReadOnlyList<ControlGrant> DescribeGrants() =>
        _grants.Values.Select(b => b.Grant.Clone()).ToList();

    /// <summary>Audit sink failures swallowed by the fail-open policy so far.</summary>
    public long AuditFailures => Interlocked.Read(ref _auditFailures);

    // ------------------------------------------------------------------ reads

    public Task<T?> ReadOneAsync<T>(string grantName, FilterDefinition<T> filter,
                                    CancellationToken ct = default, string? tenantId = null)
    {
        // Argument checks run before RunAsync, so a null filter throws without any audit entry.
        // Limit(1) followed by FirstOrDefaultAsync gives default(T) when nothing matches.
        if (filter is null) throw new ArgumentNullException(nameof(filter));
        return RunAsync<T, T?>("Control.ReadOne", grantName, DataAction.Read, tenantId, false, a =>
            Find(a, filter).Limit(1).FirstOrDefaultAsync(ct));
    }

    public Task<IReadOnlyList<T>> ReadManyAsync<T>(string grantName, FilterDefinition<T> filter,
                                                   CancellationToken ct = default, string? tenantId = null, int? limit = null)
    {
        if (filter is null) throw new ArgumentNullException(nameof(filter));
        // A limit of zero or less is refused here, before authorization, so the refusal is not
        // audited.
        if (limit is not null && limit.Value < 1) throw new ArgumentOutOfRangeException(nameof(limit));
        return RunAsync<T, IReadOnlyList<T>>("Control.ReadMany", grantName, DataAction.Read, tenantId, false, async a =>
        {
            // The grant's MaxReadResults is the ceiling for both explicit limits and unbounded
            // reads.
            int ceiling = a.Bound.Grant.MaxReadResults;
            if (limit is not null && limit.Value > ceiling)
                throw new DataAccessDeniedException(DenyCode.InvalidPlan,
                    "The requested limit exceeds the grant's MaxReadResults.", Describe(a.Tenant, a.Bound));
            // With a ceiling of 100 and no limit, 101 documents are fetched and a 101st result
            // triggers a denial. With limit 50, exactly 50 are fetched and no overflow check
            // applies. Limit 150 is refused just above.
            int effective = limit ?? ceiling;
            // Probe one past the ceiling only to detect overflow; the caller never sees it.
            var documents = await Find(a, filter).Limit(limit.HasValue ? effective : effective + 1).ToListAsync(ct).ConfigureAwait(false);
            if (limit is null && documents.Count > ceiling)
                throw new DataAccessDeniedException(DenyCode.InvalidPlan,
                    $"The result exceeds the grant's MaxReadResults ({ceiling}); narrow the filter.",
                    Describe(a.Tenant, a.Bound));
            return documents;
        });
    }

    public Task<ControlPage<T>> ReadPageAsync<T>(string grantName, FilterDefinition<T> filter,
                                                 SortDefinition<T>? sort, int skip, int take,
                                                 CancellationToken ct = default, string? tenantId = null)
    {
        if (filter is null) throw new ArgumentNullException(nameof(filter));
        if (skip < 0) throw new ArgumentOutOfRangeException(nameof(skip));
        if (take < 1) throw new ArgumentOutOfRangeException(nameof(take));
        // Only take is capped by MaxReadResults. Skip is unbounded, and the total counts every
        // match regardless of skip and take.
        return RunAsync<T, ControlPage<T>>("Control.ReadPage", grantName, DataAction.Read, tenantId, false, async a =>
        {
            int ceiling = a.Bound.Grant.MaxReadResults;
            if (take > ceiling)
                throw new DataAccessDeniedException(DenyCode.InvalidPlan,
                    "The requested page size exceeds the grant's MaxReadResults.", Describe(a.Tenant, a.Bound));
            var composed = Compose(a.Bound, filter);
            // The count uses the same composed filter as the page query, so the total and the
            // items share one soft-delete rule. The count and the find are two separate queries.
            long total = await Collection<T>(a).CountDocumentsAsync(composed, cancellationToken: ct).ConfigureAwait(false);
            var query = Find(a, filter);
            if (sort is not null) query = query.Sort(sort);
            // For example, skip 20 and take 10 with a total of 45 return the 21st to 30th
            // documents of the sorted, or unsorted, result.
            var items = await query.Skip(skip).Limit(take).ToListAsync(ct).ConfigureAwait(false);
            return new ControlPage<T>(items, total);
        });
    }

    public Task<long> CountAsync<T>(string grantName, FilterDefinition<T> filter,
                                    CancellationToken ct = default, string? tenantId = null)
    {
        if (filter is null) throw new ArgumentNullException(nameof(filter));
        // Count needs no projection, so it uses Compose directly. It is not capped by
        // MaxReadResults.
        return RunAsync<T, long>("Control.Count", grantName, DataAction.Read, tenantId, false, a =>
            Collection<T>(a).CountDocumentsAsync(Compose(a.Bound, filter), cancellationToken: ct));
    }

    // ------------------------------------------------------------------ writes

    public Task InsertAsync<T>(string grantName, T document,
                               CancellationToken ct = default, string? tenantId = null)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));
        // Insertion takes no filter, so Compose plays no part. The closure returns true only to
        // fit RunAsync's result type.
        return RunAsync<T, bool>("Control.Insert", grantName, DataAction.Create, tenantId, false, async a =>
        {
            await Collection<T>(a).InsertOneAsync(document, cancellationToken: ct).ConfigureAwait(false);
            return true;
        });
    }

    public Task<UpdateOutcome> UpdateOneAsync<T>(string grantName, FilterDefinition<T> filter,
                                                 UpdateDefinition<T> update,
                                                 CancellationToken ct = default, string? tenantId = null)
    {
        if (filter is null) throw new ArgumentNullException(nameof(filter));
        if (update is null) throw new ArgumentNullException(nameof(update));
        // IsUpsert is false, so a filter that matches nothing, including documents hidden by the
        // soft-delete exclusion, never creates a document. The third outcome value is 0 here.
        return RunAsync<T, UpdateOutcome>("Control.UpdateOne", grantName, DataAction.Update, tenantId, false, async a =>
        {
            var result = await Collection<T>(a)
                .UpdateOneAsync(Compose(a.Bound, filter), update, new UpdateOptions { IsUpsert = false }, ct)
                .ConfigureAwait(false);
            return new UpdateOutcome(result.MatchedCount, result.ModifiedCount, 0);
        });
    }

    public Task<UpdateOutcome> ReplaceOneAsync<T>(string grantName, FilterDefinition<T> filter, T replacement,
                                                  CancellationToken ct = default, string? tenantId = null)
    {
        if (filter is null) throw new ArgumentNullException(nameof(filter));
        if (replacement is null) throw new ArgumentNullException(nameof(replacement));
        // Passing requireReplace true makes Authorize demand AllowReplace on top of the Update
        // action.
        return RunAsync<T, UpdateOutcome>("Control.ReplaceOne", grantName, DataAction.Update, tenantId, true, async a =>
        {
            var result = await Collection<T>(a)
                .ReplaceOneAsync(Compose(a.Bound, filter), replacement, new ReplaceOptions { IsUpsert = false }, ct)
                .ConfigureAwait(false);
            return new UpdateOutcome(result.MatchedCount, result.ModifiedCount, 0);
        });
    }

    public Task<long> DeleteManyAsync<T>(string grantName, FilterDefinition<T> filter,
                                         CancellationToken ct = default, string? tenantId = null)
    {
        if (filter is null) throw new ArgumentNullException(nameof(filter));
        return RunAsync<T, long>("Control.DeleteMany", grantName, DataAction.Delete, tenantId, false, async a =>
        {
            // Deletion needs the Delete action, checked in Authorize, and also AllowDelete,
            // checked here. Because this check runs after authorization, its denial is audited
            // with the resolved tenant.
            if (!a.Bound.Grant.AllowDelete)
                throw new DataAccessDeniedException(DenyCode.CapabilityRequired,
                    "The control grant does not allow deletion.", Describe(a.Tenant, a.Bound));
            // An empty caller filter removes every document that the composed soft-delete
            // exclusion lets through.
            var result = await Collection<T>(a).DeleteManyAsync(Compose(a.Bound, filter), ct).ConfigureAwait(false);
            return result.DeletedCount;
        });
    }

    public Task<UpdateOutcome> UpdateManyAsync<T>(string grantName, FilterDefinition<T> filter,
                                                  UpdateDefinition<T> update,
                                                  CancellationToken ct = default, string? tenantId = null)
    {
        if (filter is null) throw new ArgumentNullException(nameof(filter));
        if (update is null) throw new ArgumentNullException(nameof(update));
        // This is the multi-document form of UpdateOneAsync, with the same composed filter and the
        // same no-upsert rule.
        return RunAsync<T, UpdateOutcome>("Control.UpdateMany", grantName, DataAction.Update, tenantId, false, async a =>
        {
            var result = await Collection<T>(a)
                .UpdateManyAsync(Compose(a.Bound, filter), update, new UpdateOptions { IsUpsert = false }, ct)
                .ConfigureAwait(false);
            return new UpdateOutcome(result.MatchedCount, result.ModifiedCount, 0);
        });
    }

    // ------------------------------------------------------------------ policy store

    /// <summary>
    /// The policy store of the named grant, bound to that grant's tenant database. A grant that
    /// is not the policy-store grant is refused with a thrown denial; every attempt is audited.
    /// </summary>
    public MongoPolicyStore GetPolicyStore(string grantName, string? tenantId = null)
    {
        // These are the same steps as RunAsync, but synchronous. The attempt is audited as a Read.
        var tr = new Trace { Operation = "Control.OpenPolicyStore", GrantName = grantName, Action = DataAction.Read };
        try
        {
            // policyStore true makes Authorize skip the action and document-type checks, so
            // typeof(MongoPolicyStore) only satisfies the signature.
            var authorized = Authorize(tr, typeof(MongoPolicyStore), tenantId, false, policyStore: true);
            // If the store's constructor throws, the attempt is recorded as Failed.
            var store = new MongoPolicyStore(authorized.Database);
            Record(tr, "Allowed");
            return store;
        }
        catch (DataAccessDeniedException denial) { Record(tr, "Denied:" + denial.Code); throw; }
        catch (Exception) { Record(tr, "Failed"); throw; }
    }

    // ============================================================ core

    private RegisteredResource ResolveResource(string entityKey) =>
        (_resources.All ?? Array.Empty<RegisteredResource>())
            .Single(r => r is not null && string.Equals(r.EntityKey, entityKey, StringComparison.Ordinal));

    /// <summary>
    /// The record is written only after the work completes. A driver error or a cancellation is not
    /// a DataAccessDeniedException, so it is recorded as Failed. Both catch blocks rethrow the
    /// original exception.
    /// </summary>
    private async Task<TResult> RunAsync<T, TResult>(string operation, string grantName, DataAction action,
                                                     string? tenantId, bool requireReplace,
                                                     Func<Authorized, Task<TResult>> work)
    {
        var tr = new Trace { Operation = operation, GrantName = grantName, Action = action };
        try
        {
            // typeof(T) drives the document-type check in Authorize.
            var authorized = Authorize(tr, typeof(T), tenantId, requireReplace, policyStore: false);
            var result = await work(authorized).ConfigureAwait(false);
            Record(tr, "Allowed");
            return result;
        }
        catch (DataAccessDeniedException denial) { Record(tr, "Denied:" + denial.Code); throw; }
        catch (Exception) { Record(tr, "Failed"); throw; }
    }

    private Authorized Authorize(Trace tr, Type documentType, string? explicitTenant, bool requireReplace,
                                 bool policyStore)
    {
        // The unknown-grant denial fires before tr.Bound is set, so its audit entry has an empty
        // resource and no tenant.
        if (string.IsNullOrWhiteSpace(tr.GrantName) || !_grants.TryGetValue(tr.GrantName!, out var bound))
            throw new DataAccessDeniedException(DenyCode.CapabilityRequired, "Unknown control grant.");
        tr.Bound = bound;
        string description = Describe(null, bound);

        // The policy-store grant is usable only through GetPolicyStore, and any other grant only
        // through the data operations.
        if (bound.Grant.IsPolicyStore != policyStore)
            throw new DataAccessDeniedException(DenyCode.CapabilityRequired,
                policyStore ? "The grant is not the policy store grant." : "The policy store grant offers no data operations.",
                description);
        // The action check applies only to data operations. Policy-store access never consults the
        // action set.
        if (!policyStore && !bound.Actions.Contains(tr.Action))
            throw new DataAccessDeniedException(DenyCode.CapabilityRequired,
                $"The control grant does not allow {tr.Action}.", description);
        if (requireReplace && !bound.Grant.AllowReplace)
            throw new DataAccessDeniedException(DenyCode.CapabilityRequired,
                "The control grant does not allow replacement.", description);

        // Tenant resolution can itself deny, for example when there is no actor, before any
        // resource or database work.
        string tenant = ResolveTenant(tr, bound, explicitTenant);

        // The tenant is resolved before the resource check. The policy store and untyped
        // BsonDocument access are not checked against the document resource.
        if (!policyStore && documentType != typeof(BsonDocument) &&
            (!_resources.TryResolve(new ResourceRef(documentType, bound.Resource!.CollectionName), tenant, out var resolved) ||
             resolved is null || !string.Equals(resolved.EntityKey, bound.Grant.EntityKey, StringComparison.Ordinal)))
            throw new DataAccessDeniedException(DenyCode.UnknownResource,
                "The document type is not the resource of the control grant.", Describe(tenant, bound));

        // Database resolution may throw anything; every failure becomes a denial and so lands
        // on the audit trail exactly once.
        IMongoDatabase database;
        try { database = _databases.GetDatabase(tenant); }
        catch (DataAccessDeniedException) { throw; }
        catch (Exception e) when (e is not OutOfMemoryException)
        { throw new DataAccessDeniedException(DenyCode.TenantNotPermitted,
            "The tenant database could not be resolved (" + e.GetType().Name + ").", Describe(tenant, bound)); }
        // A resolver that returns null instead of throwing is also turned into a denial.
        if (database is null)
            throw new DataAccessDeniedException(DenyCode.TenantNotPermitted,
                "The tenant database could not be resolved.", Describe(tenant, bound));
        return new Authorized { Bound = bound, Tenant = tenant, Database = database };
    }

    /// <summary>
    /// tr.UserId and tr.Tenant are filled in as resolution proceeds, so a denial raised here is
    /// still audited with whatever identity was known.
    /// </summary>
    private string ResolveTenant(Trace tr, Bound bound, string? explicitTenant)
    {
        var mode = bound.Grant.TenantMode;
        string tenant;
        switch (mode.Kind)
        {
            case ControlTenantKind.Actor:
                // Fails closed, and the tenant is always anchored in the actor context — a caller
                // can never choose the tenant a control operation runs under.
                var actor = _actors!.GetActor();
                if (actor is null || !actor.IsAuthenticated)
                    throw new DataAccessDeniedException(DenyCode.NoActor, "The control grant needs an authenticated actor.",
                        Describe(null, bound));
                // The user id is recorded before the empty-tenant check, so an actor without a
                // tenant is still identified in the audit entry.
                tr.UserId = actor.UserId;
                tenant = actor.TenantId;
                tr.Tenant = tenant;
                if (string.IsNullOrEmpty(tenant))
                    throw new DataAccessDeniedException(DenyCode.TenantNotPermitted, "The actor has no tenant.",
                        Describe(null, bound));
                break;

            case ControlTenantKind.Fixed:
                // Grants without an actor are audited under the synthetic id "control:" plus the
                // grant name.
                tr.UserId = "control:" + bound.Grant.Name;
                tenant = mode.TenantId!;
                tr.Tenant = tenant;
                break;

            case ControlTenantKind.AnyRegistered:
                // No implicit identity exists, so the tenant must be named explicitly and concretely:
                // a wildcard would widen the identity, whitespace is an ambiguous spelling.
                tr.UserId = "control:" + bound.Grant.Name;
                // The requested tenant is recorded before validation, so a refused spelling still
                // appears in the audit entry.
                tr.Tenant = explicitTenant;
                if (GrantText.IsBlank(explicitTenant) || GrantText.IsPadded(explicitTenant) || GrantText.IsWildcard(explicitTenant))
                    throw new DataAccessDeniedException(DenyCode.TenantNotPermitted,
                        "The control grant needs an explicit, concrete tenant id.", Describe(null, bound));
                tenant = explicitTenant!;
                break;

            default:
                throw new DataAccessDeniedException(DenyCode.TenantNotPermitted,
                    "The control grant has no valid tenant mode.", Describe(null, bound));
        }
        // A tenant never silently overrides the anchored one.
        if (mode.Kind != ControlTenantKind.AnyRegistered && explicitTenant is not null &&
            !string.Equals(explicitTenant, tenant, StringComparison.Ordinal))
            throw new DataAccessDeniedException(DenyCode.TenantNotPermitted,
                "An explicit tenant differs from the tenant of the control grant.", Describe(tenant, bound));
        return tenant;
    }

    /// <summary>
    /// Resource is non-null on every path here, because only non-policy-store grants reach
    /// RunAsync.
    /// </summary>
    private static IMongoCollection<T> Collection<T>(Authorized a) =>
        a.Database.GetCollection<T>(a.Bound.Resource!.CollectionName);

    // Applies the grant's read-field projection, when it has one.
    private static IFindFluent<T, T> Find<T>(Authorized a, FilterDefinition<T> filter)
    {
        var find = Collection<T>(a).Find(Compose(a.Bound, filter));
        if (a.Bound.Projection is not null)
            find = find.Project<T>(new BsonDocumentProjectionDefinition<T, T>(a.Bound.Projection.DeepClone().AsBsonDocument));
        return find;
    }

    // Adds the soft-delete exclusion to the caller's filter unless the grant includes
    // soft-deleted documents.
    private static FilterDefinition<T> Compose<T>(Bound bound, FilterDefinition<T> caller)
    {
        // For example, with a soft-delete field "deletedAt" and IncludeSoftDeleted false, the
        // result is And(caller, ExcludeDeleted("deletedAt")). With no field, the caller's filter
        // is returned unchanged.
        var parts = new List<FilterDefinition<T>> { caller };
        var softDelete = bound.Resource?.SoftDeleteField;
        if (!bound.Grant.IncludeSoftDeleted && !string.IsNullOrEmpty(softDelete))
            parts.Add(SoftDeleteFilter.ExcludeDeleted<T>(softDelete!));
        return parts.Count == 1 ? parts[0] : Builders<T>.Filter.And(parts);
    }

    /// <summary>
    /// Builds the resource key text used in denials and audit entries. A null bound gives an empty
    /// entity and collection, and the policy-store grant is labelled "DataAccessPolicy*".
    /// </summary>
    private static string Describe(string? tenant, Bound? bound)
    {
        string entity = bound?.Grant.EntityKey ?? string.Empty;
        string collection = bound?.Resource?.CollectionName
            ?? (bound is not null && bound.Grant.IsPolicyStore ? "DataAccessPolicy*" : string.Empty);
        return new ResourceKey(tenant, bound?.Resource?.PolicyScope, entity, collection).ToString();
    }

    // Appended after the guarded operation, never instead of it, and fail-open: a sink fault
    // is counted, not surfaced. Only an out-of-memory condition is let through.
    private void Record(Trace tr, string outcome)
    {
        try
        {
            string capability = tr.GrantName ?? string.Empty;
            // The grant name comes from the caller and may be unknown, so it is cut to 128
            // characters before it enters the audit entry.
            if (capability.Length > 128)
                capability = capability[..128];
            var entry = new DataAccessAuditEntry
            {
                AtUtc = _clock.UtcNow,
                UserId = tr.UserId ?? string.Empty,
                TenantId = tr.Tenant ?? string.Empty,
                Resource = tr.Bound is null ? string.Empty : Describe(tr.Tenant, tr.Bound),
                OperationKind = tr.Operation,
                Action = tr.Action,
                Outcome = outcome,
                CapabilityName = capability,
                Purpose = tr.Bound?.Grant.Purpose,
                Fields = tr.Bound?.ReadFields,
            };
            _audit.Record(entry);
        }
        catch (Exception auditFault) when (auditFault is not OutOfMemoryException)
        {
            // The exception is dropped after counting, so the guarded operation's own result or
            // exception is what the caller sees.
            Interlocked.Increment(ref _auditFailures);
        }
    }

    /// <summary>
    /// A per-grant entry built once by Bind and then shared by every request that names the grant.
    /// </summary>
    private sealed class Bound
    {
        public ControlGrant Grant = null!;
        public RegisteredResource? Resource; // null exactly for the policy-store grant
        public HashSet<DataAction> Actions = null!;
        public string[]? ReadFields;
        public BsonDocument? Projection;
    }

    /// <summary>
    /// A mutable per-call record that Authorize and ResolveTenant fill in step by step. Whatever is
    /// set when a failure occurs is what Record audits.
    /// </summary>
    private sealed class Trace
    {
        public string Operation = null!;
        public string? GrantName;
        public DataAction Action;
        public Bound? Bound;
        public string? Tenant;
        public string? UserId;
    }

    /// <summary>
    /// The output of a successful Authorize: the grant, the final tenant and that tenant's
    /// database, handed to each operation closure.
    /// </summary>
    private sealed class Authorized
    {
        public Bound Bound = null!;
        public string Tenant = null!;
        public IMongoDatabase Database = null!;
    }

    /// <summary>
    /// The fallback sink used when none is supplied, so auditing costs nothing and never fails.
    /// </summary>
    private sealed class NoAudit : IDataAccessAuditSink
    {
        public void Record(DataAccessAuditEntry entry)
        {
        }
    }
}
