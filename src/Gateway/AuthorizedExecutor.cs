using MongoDB.Driver;
using ObvaRen.Data.Authorization.Analysis;

namespace ObvaRen.Data.Authorization.Gateway;

/// <summary>
/// The assembled gateway: actor → resource registry → binder (outer, cached) →
/// inner snapshot+section+memberships key → database. Request scope (active
/// capability, purpose) is read per call from the capability scope accessor;
/// nothing mutable is stored on the executor, so one instance can be shared by
/// concurrent requests.
///
/// Trails: every outcome — allowed, invalid plan, denial, storage failure — is
/// recorded once through the audit sink. Sink failures are isolated; storage
/// failures record the DECLARED capability and purpose, so a
/// capability-spoofing direct call is audited honestly.
/// </summary>
public sealed class AuthorizedExecutor : IDataAccessGateway
{
  private readonly IActorProvider _actors;
  private readonly IResourceRegistry _registry;
  private readonly IPolicySnapshotProvider _snapshots;
  private readonly IDatabaseResolver _databases;
  private readonly ICapabilityScopeAccessor _capabilities;
  private readonly IDataAccessAuditSink _audit;
  private readonly IAclStampingService? _stamping;
  private readonly GatewayOptions _options;
  private readonly IClock _clock;
  private readonly DecisionCache _cache;
  private readonly ResourceBinder _binder;

  internal AuthorizedExecutor(
    IActorProvider actors,
    IResourceRegistry registry,
    IPolicySnapshotProvider snapshots,
    IDatabaseResolver databases,
    ICapabilityScopeAccessor? capabilities = null,
    IDataAccessAuditSink? audit = null,
    IAclStampingService? stamping = null,
    GatewayOptions? options = null,
    IClock? clock = null,
    PolicyEvaluator? evaluator = null,
    EntitySchemaBuilder? schemas = null)
  {
    // A null collaborator throws here instead of at the first request, so a miswired gateway never
    // starts.
    _actors = actors ?? throw new ArgumentNullException(nameof(actors));
    _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    _snapshots = snapshots ?? throw new ArgumentNullException(nameof(snapshots));
    _databases = databases ?? throw new ArgumentNullException(nameof(databases));
    // Missing optional collaborators fall back to shared no-op instances, so later code never
    // null-checks them.
    _capabilities = capabilities ?? NoCapabilityScope.Instance;
    _audit = audit ?? NullAuditSink.Instance;
    _stamping = stamping;
    _options = (options ?? new GatewayOptions()).Validated(); // fail at construction
    _clock = clock ?? SystemClock.Instance;
    // Capacity comes from the validated options; DecisionCache itself also rejects values below 1.
    _cache = new DecisionCache(_options.DecisionCacheCapacity);
    _binder = new ResourceBinder(
      evaluator ?? new PolicyEvaluator(_clock),
      schemas ?? EntitySchemaBuilder.Default,
      _cache,
      _clock);
  }

  // ---- introspection for tests and operators ---------------------------------
  internal int CachedDecisionCount => _cache.Count;
  /// <summary>
  /// Both counters are read with Interlocked.Read, so a 64-bit value is never torn on 32-bit hosts.
  /// </summary>
  internal long DecisionCacheHits => _cache.Hits;
  internal long DecisionCacheMisses => _cache.Misses;

  public async Task<TResult> ExecuteAuthorizedAsync<TResult>(
    DataAccessOperation<TResult> operation,
    CancellationToken cancellationToken = default)
  {
    if (operation == null) throw new ArgumentNullException(nameof(operation));

    // Moving trail: the declared identity. Resource identifiers become the
    // redacted display form once the reference resolves (a missing identifier
    // invariant may echo caller text in its reason).
    var trail = new Trail
    {
      Kind = SafeKind(operation),
      Action = operation.Action,
      Purpose = operation.Purpose,
    };
    // A non-blank audit purpose replaces the declared one; blank or whitespace keeps the
    // operation's purpose.
    if (operation is IAuditedOperation audited)
    {
      if (!string.IsNullOrWhiteSpace(audited.AuditPurpose))
        trail.Purpose = audited.AuditPurpose;
      trail.Fields = audited.AuditFields;
    }

    try
    {
      // Cancellation before any work still produces a "Failed" trail entry through the general
      // catch.
      cancellationToken.ThrowIfCancellationRequested();

      var reference = operation.Resource;
      if (reference == null)
        throw new DataAccessDeniedException(
          DenyCode.InvalidPlan, "The operation does not name a resource.");
      // Set before actor lookup so that even a NoActor denial records which resource was named.
      trail.Resource = Describe(reference);

      // --- 1. actor: one immutable decision input, never exceptions ------------
      var actor = GetActor();
      trail.UserId = actor.UserId;
      trail.Tenant = actor.TenantId;

      // --- 2. ambient capability + purpose (request data, resolved per call) ---
      ActiveCapability? active = _capabilities.Current;
      // A capability scope without a capability leaves both capability and purpose untouched in
      // the trail.
      if (active?.Capability != null)
      {
        trail.Capability = active.Capability.Name;
        // The capability purpose fills in only when neither the operation nor its audit purpose
        // supplied one.
        if (string.IsNullOrWhiteSpace(trail.Purpose))
          trail.Purpose = active.Purpose; // used only when the operation declared none
      }

      // --- 3. tenant: derived from the actor, never from reference text --------
      var tenant = ResolveTenant(actor, reference, active);
      // Overwrites the actor tenant recorded earlier, so a permitted override is what gets
      // audited.
      trail.Tenant = tenant;

      // --- 4. resource resolution: tenant-bound, fail closed -------------------
      if (!_registry.TryResolve(reference, tenant, out var registered) || registered == null)
        throw new DataAccessDeniedException(
          DenyCode.UnknownResource, "The resource is not registered.", trail.Resource);

      // identity is now the REGISTERED scope — a reference can never relabel it
      trail.Resource = new ResourceKey(
        tenant, registered.PolicyScope, registered.EntityKey, registered.CollectionName).ToString();

      // --- 5. control plane is not a gateway surface ---------------------------
      if (registered.IsControlResource)
        throw new DataAccessDeniedException(
          DenyCode.CapabilityRequired,
          "Control resources are reachable only through the control plane.",
          trail.Resource);

      // --- 6. snapshot: per (tenant, scope) ------------------------------------
      var snapshot = await _snapshots
        .GetSnapshotAsync(tenant, registered.PolicyScope, cancellationToken)
        .ConfigureAwait(false);

      // --- 7. capability effect: same-tenant only; entity-specific grants ------
      var effect = CapabilityEffect.For(active, tenant, actor.TenantId, registered.EntityKey, _options);

      // --- 8. bind (cached by snapshot × badge × actor × tenant × scope × cap) -
      var actorKey = ActorKey.Of(actor);
      // Bind consults the decision cache, so actorKey and the effect mask must cover every input
      // that changes the verdict.
      var bound = _binder.Bind(snapshot, actor, actorKey, tenant, registered, effect);
      bound.RequireEntity(operation.Action); // throws when capped out

      // --- 9. infrastructure capabilities prepare a trusted initializer --------
      if (operation is IRequiresStamping stampable)
      {
        // Stamping operations are refused rather than run without a service, so no document is
        // written unstamped.
        if (_stamping == null)
          throw new DataAccessDeniedException(
            DenyCode.NoApplicablePolicy,
            "No trusted ACL stamping service is configured; the operation is refused " +
            "instead of running unstamped.",
            trail.Resource);
        stampable.StampingService = _stamping;
      }
      // Trusted timestamps come from the gateway's clock.
      if (operation is WriteOperationBase<TResult> write) write.Clock = _clock;

      // --- 10. database, execution frame, operation -----------------------------
      var database = _databases.GetDatabase(tenant);
      // A null database is a denial, not a failure, and is recorded as
      // "Denied:TenantNotPermitted".
      if (database == null)
        throw new DataAccessDeniedException(
          DenyCode.TenantNotPermitted, "The tenant has no database.", trail.Resource);

      // A fresh correlation id per call ties this execution to its trail entry without reusing
      // identifiers.
      var execution = new GatewayExecutionInfo
      {
        CapabilityName = effect.Name ?? trail.Capability,
        Purpose = trail.Purpose,
        RowAclWaivedFor = effect.RowAclWaivedSet(),
        FieldPolicyWaivedFor = effect.FieldPolicyWaivedSet(),
        CorrelationId = Guid.NewGuid().ToString("N"),
      };
      // Nested resources go through the same registry, snapshots and binder, reusing the parent's
      // actor, tenant and capability.
      var child = new OperationResourceResolver(
        _registry, _snapshots, _binder, actor, actorKey, tenant, active, _options,
        bound, registered, snapshot, cancellationToken);
      var context = new OperationContext(
        actor, bound, registered, database, child, null, execution);

      var result = await operation.ExecuteAsync(context, cancellationToken)
                                  .ConfigureAwait(false);

      // Recorded only after the operation completes; an exception from ExecuteAsync falls to one
      // of the catches instead.
      Record(trail, outcome: "Allowed", trail.Fields);
      return result;
    }
    catch (DataAccessDeniedException denied)
    {
      // Decision denial or invalid plan: no storage call happened.
      Record(trail, "Denied:" + denied.Code, denied.Fields is { Count: > 0 }
        ? denied.Fields : trail.Fields);
      // Bare throw keeps the original stack trace; exactly one Record call precedes each exit
      // path.
      throw;
    }
    catch (Exception ex)
    {
      // Storage/operation failure: continue recording the declared action,
      // capability, purpose, and resource identity, then propagate unchanged.
      Annotate(ex, trail);
      // Annotate runs before Record so the exception carries its context even if the audit sink
      // throws and is swallowed.
      Record(trail, "Failed", trail.Fields);
      throw;
    }
  }

  private ActorContext GetActor()
  {
    ActorContext actor;
    try
    {
      // Provider failures become NoActor denials with only the exception type name, so provider
      // message text never reaches the caller or trail.
      actor = _actors.GetActor();
    }
    catch (DataAccessDeniedException) { throw; }
    catch (Exception ex)
    {
      throw new DataAccessDeniedException(
        DenyCode.NoActor,
        "The actor provider failed (" + ex.GetType().Name + "); no actor.");
    }
    // An unauthenticated actor is denied the same way as a missing one.
    if (actor == null || !actor.IsAuthenticated)
      throw new DataAccessDeniedException(DenyCode.NoActor, "No authenticated actor.");
    return actor;
  }

  /// <summary>
  /// Tenant derivation. A reference-level tenant override is never chosen merely
  /// by naming it: it passes two gates: the active badge's own allow-list
  /// must list it, AND the service tenant must pass the optional ambient gate
  /// (null = ungated = deployment trust).
  /// </summary>
  private string ResolveTenant(ActorContext actor, ResourceRef reference, ActiveCapability? active)
  {
    var overrideTenant = reference.TenantOverride;
    string tenant;
    // An override equal to the actor's own tenant (ordinal) needs no capability.
    if (overrideTenant == null || string.Equals(overrideTenant, actor.TenantId, StringComparison.Ordinal))
    {
      tenant = actor.TenantId;
    }
    else
    {
      var badge = active?.Capability;
      // A badge with a null allow-list never permits a cross-tenant override.
      bool badgeAllows = badge?.AllowedTenants != null &&
                         badge.AllowedTenants.Contains(overrideTenant, StringComparer.Ordinal);
      bool ambientAllows = _options.AllowedServiceTenants == null ||
                           _options.AllowedServiceTenants.Contains(overrideTenant, StringComparer.Ordinal);
      // Both gates must pass; an empty service-tenant list blocks every override, unlike null.
      if (!badgeAllows || !ambientAllows)
        throw new DataAccessDeniedException(
          DenyCode.TenantNotPermitted,
          "The tenant override is not permitted for this actor/capability.",
          Describe(reference));
      tenant = overrideTenant;
    }

    // Catches an actor whose own tenant is blank, since that path skips the override gates.
    if (string.IsNullOrWhiteSpace(tenant))
      throw new DataAccessDeniedException(
        DenyCode.TenantNotPermitted, "No tenant could be established.", Describe(reference));
    return tenant;
  }

  /// <summary>Identifiers only — never values, filter/update contents, or documents.</summary>
  private static string Describe(ResourceRef r) => r.EntityType.Name + "@" + (r.CollectionName ?? "(default)");

  private static string SafeKind<T>(DataAccessOperation<T> op)
  {
    // A throwing Kind getter must not break auditing; the runtime type name stands in.
    try { return op.Kind; } catch { return op.GetType().Name; }
  }

  private sealed class Trail
  {
    public string Kind = null!;
    public DataAction Action;
    public string UserId = string.Empty;
    public string Tenant = string.Empty;
    public string Resource = string.Empty;
    public string? Capability;
    public string? Purpose;
    public IReadOnlyList<string>? Fields;
  }

  private void Record(Trail t, string outcome, IReadOnlyList<string>? fields)
  {
    try
    {
      // Fields are copied into an array, and an empty list is recorded as null.
      _audit.Record(new DataAccessAuditEntry
      {
        AtUtc = _clock.UtcNow,
        UserId = t.UserId,
        TenantId = t.Tenant,
        Resource = t.Resource,
        OperationKind = t.Kind,
        Action = t.Action,
        Outcome = outcome,
        CapabilityName = t.Capability,
        Purpose = t.Purpose,
        Fields = fields == null || fields.Count == 0 ? null : fields.ToArray(),
      });
    }
    catch (Exception sinkFailure)
    {
      // Audit is best-effort observability: a sink failure must never change the
      // access decision or swallow a storage error. The error handler
      // itself is isolated.
      try { _options.AuditErrorHandler?.Invoke(sinkFailure); } catch { }
    }
  }

  /// <summary>
  /// Redacted storage-failure context for log-based trails. <see cref="Exception.Data"/>
  /// keys are stable and value-free by construction: declared operation kind,
  /// the already-redacted resource identity, and the derived tenant.
  /// </summary>
  private static void Annotate(Exception ex, Trail t)
  {
    try
    {
  #pragma warning disable S1175 // diagnostic convention: stable, value-free Data key
      // Only values already in the trail are written, so no filter or document content is
      // attached.
      ex.Data["Dalsalix.Gateway.Operation"] = t.Kind;
      ex.Data["Dalsalix.Gateway.Resource"] = t.Resource;
      ex.Data["Dalsalix.Gateway.Tenant"] = t.Tenant;
  #pragma warning restore S1175
    }
    catch { /* some exception types forbid Data mutation — keep the original */ }
  }
}
