/*
 * Stamps a document-level ACL onto an entity before it is written, using the actor's identity and
 * default permission settings cached per tenant and entity type. StampAsync checks the actor, the
 * tenant and the entity's ACL shape, then loads settings through the cache and computes the stamp.
 * It rejects any ACL values already on the entity, overwrites the ACL properties and reports
 * collected diagnostics. Computing the stamp runs the stamper twice: a discovery pass records
 * which person-id sets need resolving, the resolver is called for them outside the stamper, and a
 * second pass replays those results in order.
 */
namespace ObvaRen.Data.Authorization.Gateway.Control;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using ObvaRen.Data.Authorization.Acl;

public sealed class AclStampingService : IAclStampingService
{
    private readonly AclSettingsCache _settings;
    private readonly IPersonUserResolver? _persons;
    private readonly AclStampingOptions _options;
    private readonly TrustedAclStamper _stamper;

    /// <summary>
    /// Null options means defaults (60 s TTL, 15 s load timeout, 4096 entries). A zero TTL is
    /// accepted; a negative one is not. The three cache values are handed to the cache here, while
    /// ExtrasProvider, PersonUsersCanUpdate and OnDiagnostic are read from the kept options object
    /// on every stamp.
    /// </summary>
    public AclStampingService(
        IAclSettingsSource settings,
        IPersonUserResolver? persons = null,
        AclStampingOptions? options = null,
        IClock? clock = null)
    {
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        _options = options ?? new AclStampingOptions();
        if (_options.SettingsCacheTtl < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(options), "SettingsCacheTtl must not be negative.");
        if (_options.SettingsLoadTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(options), "SettingsLoadTimeout must be positive.");
        if (_options.MaxCachedSettings < 1)
            throw new ArgumentOutOfRangeException(nameof(options), "MaxCachedSettings must be at least 1.");
        _persons = persons;
        _stamper = new TrustedAclStamper(_options.Interpreter);
        _settings = new AclSettingsCache(settings, clock ?? SystemClock.Instance,
            _options.SettingsCacheTtl, _options.SettingsLoadTimeout, _options.MaxCachedSettings);
    }

  
    /// <summary>
    /// Number of (tenant, entity) settings entries the cache currently holds.
    /// </summary>
    public int CachedSettingsCount => _settings.Count;

    public void InvalidateSettings(string? tenantId = null, string? entityName = null)
        => _settings.Invalidate(tenantId, entityName);

    /// <summary>
    /// Uses allowNoAcl false, so an entity type with no ACL properties is refused rather than
    /// passed through.
    /// </summary>
    public Task<T> StampAsync<T>(T entity, ActorContext actor, string tenantId, CancellationToken ct)
        where T : class
        => StampAsync(entity, actor, tenantId, allowNoAcl: false, ct);

    public async Task<T> StampAsync<T>(T entity, ActorContext actor, string tenantId, bool allowNoAcl, CancellationToken ct)
        where T : class
    {
        if (entity == null) throw new ArgumentNullException(nameof(entity));
        // Actor and tenant are checked before any reflection or settings load, so a denied call
        // does no further work.
        if (actor == null || !actor.IsAuthenticated)
            throw new DataAccessDeniedException(DenyCode.NoActor,
                "ACL stamping needs an authenticated actor.");
        if (string.IsNullOrWhiteSpace(tenantId))
            throw new DataAccessDeniedException(DenyCode.TenantNotPermitted,
                "ACL stamping needs a tenant.");

        Type type = entity.GetType();
        AclEntityShape shape = AclEntityShape.For(type);

        // Order matters: a type with no ACL properties at all passes through untouched only when
        // allowNoAcl is set, but a partially declared shape is refused even then.
        if (!shape.HasAnyAclProperty)
        {
            if (allowNoAcl) return entity;
            throw new DataAccessDeniedException(DenyCode.NoApplicablePolicy,
                $"Entity type '{type.Name}' has no document ACL properties, so ordinary actors could never be granted access to its rows.",
                resource: type.Name);
        }
        if (!shape.IsComplete)
        {
            throw new DataAccessDeniedException(DenyCode.NoApplicablePolicy,
                $"Entity type '{type.Name}' cannot be stamped: {string.Join("; ", shape.Problems)}.",
                resource: type.Name);
        }

        // Settings are keyed by the simple type name, so two types with the same Name in different
        // namespaces share one entry.
        AclPermissionSettings settings = await _settings.GetAsync(tenantId, type.Name, ct).ConfigureAwait(false);

        var diagnostics = new List<string>();
        AclStamp stamp = await ComputeStampAsync(entity, type, shape, settings, actor, tenantId, diagnostics, ct)
            .ConfigureAwait(false);

        // Defence in depth: refuse any ACL values the caller put on the entity itself.
        TrustedAclStamper.RejectClientSuppliedAcl(IncomingAcl(entity, shape), stamp, type.Name);

        // Runs only after the rejection check, so a refused write leaves the entity's ACL
        // properties as the caller set them.
        Apply(entity, shape, stamp);

        diagnostics.AddRange(stamp.Diagnostics);
        // Reports only when there is something to say; the entity has already been modified by
        // this point.
        if (diagnostics.Count > 0) Report(new AclStampingDiagnostic(tenantId, type.Name, actor.UserId, diagnostics));

        return entity;
    }

    /// <summary>
    /// Computes the default stamp, resolving person identities only when the stamper asks for them.
    /// Without such a request no resolver is consulted.
    /// </summary>
    private async Task<AclStamp> ComputeStampAsync(
        object entity, Type type, AclEntityShape shape, AclPermissionSettings settings,
        ActorContext actor, string tenantId, List<string> diagnostics, CancellationToken ct)
    {
        // Evaluated once, and the same extras feed both stamper passes, so the provider sees a
        // single call per stamping.
        AclStampExtras? extras = _options.ExtrasProvider?.Invoke(entity, actor);

        // Discovery pass: collect every set of identities the stamper asks for before any resolver call.
        var requested = new List<IReadOnlyCollection<string>>();
        // Each requested id set is copied with ToArray and answered with an empty list, so this
        // pass only records what the stamper would need. For example, two resolver calls leave two
        // entries in requested.
        AclStamp stamp = StampWith(entity, type, shape, settings, actor, extras,
            ids => { requested.Add(ids.ToArray()); return Array.Empty<string>(); });
        // With no requests, the discovery result is final and no resolver is needed, even if none
        // is configured.
        if (requested.Count == 0) return stamp;

        var results = new List<IReadOnlyCollection<string>>();
        Exception? failure = null;
        // A missing resolver is not thrown here; like a resolver fault, it is raised only when the
        // second pass calls the resolver.
        if (_persons == null)
        {
            failure = new InvalidOperationException("No IPersonUserResolver is configured.");
        }
        else
        {
            foreach (IReadOnlyCollection<string> ask in requested)
            {
                try
                {
                    // A null result counts as no users. Cancellation escapes only when ct itself
                    // was cancelled; any other fault stops the loop at the first failing request.
                    results.Add(await _persons.ResolveUserIdsAsync(tenantId, ask, ct).ConfigureAwait(false)
                                ?? Array.Empty<string>());
                }
                catch (OperationCanceledException)
                    when (ct.IsCancellationRequested) { throw; }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    // The resolver fault is rethrown whenever the stamper consults the resolver below.
                    failure = exception;
                    break;
                }
            }
        }

        // The nth resolver call in this pass receives the nth result, which relies on the stamper
        // asking in the same order as in discovery. With results [A, B], calls 0 and 1 get A and
        // B; a call 2 would get an empty list. If a failure was recorded, every call throws it.
        int call = 0;
        return StampWith(entity, type, shape, settings, actor, extras, _ =>
        {
            if (failure != null) throw failure;
            int index = call++;
            return index < results.Count ? results[index] : Array.Empty<string>();
        });
    }

    private AclStamp StampWith(
        object entity, Type type, AclEntityShape shape, AclPermissionSettings settings,
        ActorContext actor, AclStampExtras? extras, Func<IReadOnlyCollection<string>, IReadOnlyCollection<string>> resolver)
    {
        // The entity's own user id, person id and recipients are read through the shape's
        // accessors and are null where the shape has none.
        var context = new AclTokenContext(actor.UserId, actor.Roles, actor.UserId,
            shape.HasUserIdProperty, shape.UserId?.Invoke(entity), shape.PersonId?.Invoke(entity),
            shape.Recipients?.Invoke(entity), resolver);

        var request = new AclStampRequest
        {
            Settings = settings,
            Context = context,
            EntityName = type.Name,
            PersonUsersCanUpdate = _options.PersonUsersCanUpdate,
        };

        // Extras are copied field by field; with no extras the request keeps its default values.
        if (extras != null)
        {
            request.ExtraRolesAllowedToRead = extras.ExtraRolesAllowedToRead;
            request.ExtraRolesAllowedToUpdate = extras.ExtraRolesAllowedToUpdate;
            request.ExtraRolesAllowedToDelete = extras.ExtraRolesAllowedToDelete;
            request.ExtraIdsAllowedToRead = extras.ExtraIdsAllowedToRead;
            request.ExtraIdsAllowedToUpdate = extras.ExtraIdsAllowedToUpdate;
            request.ExtraIdsAllowedToDelete = extras.ExtraIdsAllowedToDelete;
            request.AdditionalPersonIds = extras.AdditionalPersonIds;
            request.AdditionalPersonsCanUpdate = extras.AdditionalPersonsCanUpdate;
        }

        // Subclasses such as ArgumentNullException and ArgumentOutOfRangeException are caught here
        // too.
        try
        {
            return _stamper.Stamp(request);
        }
        catch (ArgumentException exception)
        {
            // Unusable settings are refused as a typed denial rather than an ArgumentException.
            throw new DataAccessDeniedException(DenyCode.NoApplicablePolicy,
                $"The default permission settings of '{type.Name}' are unusable ({exception.GetType().Name}: {exception.Message}).",
                resource: type.Name);
        }
    }    
    /// <summary>
    /// Builds the caller-supplied ACL as BSON for comparison with the stamp, skipping discarded
    /// fields. A null property becomes BsonNull, and a list such as ["r1", null] becomes an array
    /// with a BsonNull element. The cast requires each ACL property value to be an
    /// IEnumerable&lt;string&gt;.
    /// </summary>
    private static BsonDocument IncomingAcl(object entity, AclEntityShape shape)
    {
        var incoming = new BsonDocument();
        foreach (AclEntityShape.AclProperty property in shape.Properties)
        {
            if (AclFields.IsDiscardedField(property.Name)) continue;
            object? value = property.Get(entity);
            if (value == null) incoming[property.Name] = BsonNull.Value;
            else
            {
                var array = new BsonArray();
                foreach (string element in (IEnumerable<string>)value) array.Add(element != null ? new BsonString(element) : BsonNull.Value);
                incoming[property.Name] = array;
            }
        }
        return incoming;
    }
    private void Report(AclStampingDiagnostic diagnostic)
    {
        // Swallowing callback faults keeps a failing diagnostic handler from turning a completed
        // stamp into a failed write.
        try { _options.OnDiagnostic?.Invoke(diagnostic); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
    }

    /// <summary>
    /// Replaces EVERY declared ACL property's value with the stamp's values for it.
    /// The discarded properties are set to empty lists.
    /// </summary>
    private static void Apply(object entity, AclEntityShape shape, AclStamp stamp)
    {
        // Discarded fields are cleared to empty arrays rather than kept, so nothing the caller put
        // in them survives; every other property gets exactly the stamp's values.
        foreach (AclEntityShape.AclProperty property in shape.Properties)
        {
            string[] values = AclFields.IsDiscardedField(property.Name)
                ? System.Array.Empty<string>()
                : stamp.ValuesFor(property.Name);
            property.Set(entity, values);
        }
    }
}
