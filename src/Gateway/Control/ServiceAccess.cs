
namespace ObvaRen.Data.Authorization.Gateway.Control
{
    /// <summary>
    /// Default service-to-service access implementation. The active capability lives in an
    /// <see cref="AsyncLocal{T}"/> scope chain, so it flows across awaits within one execution context.
    ///
    /// A session holds at most one capability at a time: entering a second, different one while a
    /// scope is active is rejected. Disposing a scope restores the enclosing state.
    ///
    /// Entering emits an identity-bound audit record. The audit write is best-effort and never
    /// blocks entry.
    /// </summary>
    internal sealed class ServiceAccess : IServiceAccess, ICapabilityScopeAccessor
    {
        private readonly CapabilityRegistry _registry;
        private readonly IActorProvider _actors;
        private readonly IDataAccessAuditSink? _audit;
        private readonly IClock _clock;

        // Per execution-context scope chain.
        private readonly AsyncLocal<Scope?> _current = new();

        public ServiceAccess(
            CapabilityRegistry registry,
            IActorProvider actors,
            IDataAccessAuditSink? audit = null,
            IClock? clock = null)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _actors = actors ?? throw new ArgumentNullException(nameof(actors));
            _audit = audit;
            _clock = clock ?? SystemClock.Instance;
        }

        /// <summary>
        /// Enters the exact-name capability. Entering a *different* capability while another scope is
        /// active is rejected; disposing the returned scope restores the enclosing one. Throws
        /// <see cref="DataAccessDeniedException"/> for an unknown capability, an unauthenticated actor
        /// or an identity that is not an allowed service user; no scope is created on failure.
        /// Emits an identity-bound audit record.
        /// </summary>
        public IDisposable Enter(string capabilityName, string? purpose = null)
        {
            // Captured outside the try so the finally block can audit whatever stage was reached,
            // even when a check throws.
            ActorContext? actor = null;
            // Stays null when an exception other than a denial escapes, which the finally block
            // records as "Failed".
            string? outcome = null;
            DataCapability? capability = null;
            try
            {
                // The capability is checked before the actor, so an unknown name is denied without
                // touching the actor provider.
                if (!_registry.TryGetFrozen(capabilityName, out capability))
                {
                    throw new DataAccessDeniedException(
                        DenyCode.CapabilityRequired, "Unknown capability.");
                }

                actor = _actors.GetActor();
                if (actor is null || !actor.IsAuthenticated)
                {
                    throw new DataAccessDeniedException(
                        DenyCode.NoActor, "A capability can only be entered by an authenticated service identity.");
                }

                var allowed = capability.AllowedServiceUsers;
                // An empty or null allow-list admits any authenticated identity; the list is
                // matched ordinally, so user ids are case-sensitive.
                if (allowed is { Count: > 0 }
                    && !allowed.Contains(actor.UserId, StringComparer.Ordinal))
                {
                    throw new DataAccessDeniedException(
                        DenyCode.CapabilityRequired,
                        "The identity is not an allowed service user of the capability.");
                }

                // Re-entering the same capability by name nests a new scope; only a different name
                // is refused.
                var outer = EffectiveScope();
                if (outer is not null
                    && !string.Equals(outer.State.Capability.Name, capability.Name, StringComparison.Ordinal))
                {
                    throw new DataAccessDeniedException(
                        DenyCode.CapabilityRequired,
                        "Capability '" + outer.State.Capability.Name + "' is active; a different capability cannot be entered inside it.");
                }

                // The new scope links to the raw current value, not the effective one, so disposal
                // order can be detected later through the parent chain.
                var scope = new Scope(this, _current.Value, new ActiveCapability
                {
                    Capability = capability,
                    Purpose = string.IsNullOrWhiteSpace(purpose)
                        ? capability.Purpose
                        : purpose!.Trim(),
                });
                // Set only after every check passed, so a denied entry never leaves a scope in
                // place.
                _current.Value = scope;
                outcome = "Allowed";
                return scope;
            }
            catch (DataAccessDeniedException ex)
            {
                outcome = "Denied:" + ex.Code;
                throw;
            }
            finally
            {
                // Runs on success, denial and unexpected failure alike; the raw requested name is
                // audited even when the capability was never found.
                Record(capabilityName, capability, actor, outcome ?? "Failed", purpose);
            }
        }

        /// <summary>
        /// The active state. Disposed scopes at the top of the chain are skipped until the first
        /// live one.
        /// </summary>
        public ActiveCapability? Current => EffectiveScope()?.State;

        public bool IsActive => EffectiveScope() is not null;

        /// <summary>
        /// Example: chain A &lt;- B &lt;- C with C disposed yields B; with B disposed but C live,
        /// the result is null.
        /// </summary>
        private Scope? EffectiveScope()
        {
            var current = _current.Value;
            // Skips disposed scopes at the top, which occur when a scope is disposed from a
            // different execution context than the one holding the chain.
            while (current is not null && !current.IsActive)
            {
                current = current.Parent;
            }

            // A live scope above a disposed ancestor blocks all access rather than weakening it.
            for (var link = current?.Parent; link is not null; link = link.Parent)
            {
                if (!link.IsActive)
                {
                    return null;
                }
            }

            return current;
        }

        private void Record(string name, DataCapability? capability, ActorContext? actor, string outcome, string? purpose)
        {
            if (_audit is null)
            {
                return;
            }

            try
            {
                // Truncate the caller-supplied name before it enters the audit record.
                var safeName = name ?? string.Empty;
                // Caps the audited name at 128 characters regardless of how long the caller's
                // string is.
                if (safeName.Length > 128)
                {
                    safeName = safeName[..128];
                }

                // The purpose uses the same trim-or-fallback rule as Enter, so the audit matches
                // the active state.
                _audit.Record(new DataAccessAuditEntry
                {
                    AtUtc = _clock.UtcNow,
                    UserId = actor?.UserId ?? string.Empty,
                    TenantId = actor?.TenantId ?? string.Empty,
                    Resource = string.Empty,
                    OperationKind = "Capability.Enter",
                    Action = DataAction.Read,
                    Outcome = outcome,
                    CapabilityName = safeName,
                    Purpose = !string.IsNullOrWhiteSpace(purpose)
                        ? purpose!.Trim()
                        : capability?.Purpose,
                });
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Audit must never block or fail capability entry.
            }
        }

        /// <summary>Restores the enclosing scope on dispose, tolerating out-of-order disposal.</summary>
        private sealed class Scope : IDisposable
        {
            private readonly ServiceAccess _owner;
            /// <summary>
            /// Volatile because Dispose may run on another thread while a scope is read through
            /// EffectiveScope.
            /// </summary>
            private volatile bool _active = true;

            public Scope(ServiceAccess owner, Scope? parent, ActiveCapability state)
            {
                _owner = owner;
                Parent = parent;
                State = state;
            }

            public Scope? Parent { get; }
            public ActiveCapability State { get; }
            public bool IsActive => _active;

            public void Dispose()
            {
                // Makes Dispose idempotent; a second call changes nothing.
                if (!_active)
                {
                    return;
                }

                _active = false;
                // Only the scope that is current in this execution context pops itself; otherwise
                // it is just marked inactive and skipped or blocked by EffectiveScope.
                if (ReferenceEquals(_owner._current.Value, this))
                {
                    _owner._current.Value = Parent;
                }
            }
        }
    }
}
