/*
 * Turns collection names met during one operation into bound resources, for the actor, tenant and
 * capability fixed at construction. A lookup resolves the name through the registry, refuses
 * control resources and entries without a CLR type, and returns the primary resource unchanged
 * when it matches. Any other entry is bound once and memoized by collection and entity key. A
 * policy snapshot is fetched only when the entry's scope differs from the primary's. The
 * synchronous and asynchronous paths share one cache, so a resource bound on one path is returned
 * by the other.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using ObvaRen.Data.Authorization.Acl;
using ObvaRen.Data.Authorization.Analysis;

namespace ObvaRen.Data.Authorization.Gateway
{
    /// <summary>
    /// Binds other collections an operation reaches, each under its own resource's policy
    /// snapshot. The already-resolved primary resource is returned as it is.
    /// </summary>
    internal sealed class OperationResourceResolver : IAsyncResourceResolver, IResourceResolver
    {
        /// <summary>
        /// Joins the collection name and entity key into one cache key. The control character keeps
        /// pairs such as "ab"+"c" and "a"+"bc" apart, as long as neither part contains it.
        /// </summary>
        private const string Sep = "\u001F";

        private readonly IResourceRegistry _registry;
        private readonly IPolicySnapshotProvider _snapshots;
        private readonly ResourceBinder _binder;
        private readonly ActorContext _actor;
        private readonly string _actorKey;
        private readonly string _tenant;
        private readonly ActiveCapability _capability;
        private readonly GatewayOptions _options;
        private readonly CancellationToken _ct;

        /// <summary>The already-resolved primary resource and its scope.</summary>
        private readonly ResolvedResource _primary;
        private readonly string _primaryCollection;
        private readonly string _primaryScope;
        private readonly PolicySnapshot _primarySnapshot;

        /// <summary>Bound related resources, one per (collection, entity key).</summary>
        private readonly ConcurrentDictionary<string, ResolvedResource> _built =
            new ConcurrentDictionary<string, ResolvedResource>(StringComparer.Ordinal);

        public OperationResourceResolver(
            IResourceRegistry registry,
            IPolicySnapshotProvider snapshots,
            ResourceBinder binder,
            ActorContext actor,
            string actorKey,
            string tenant,
            ActiveCapability capability,
            GatewayOptions options,
            ResolvedResource primary,
            RegisteredResource primaryRegistered,
            PolicySnapshot primarySnapshot,
            CancellationToken ct)
        {
            _registry = registry;
            _snapshots = snapshots;
            _binder = binder;
            _actor = actor;
            _actorKey = actorKey;
            _tenant = tenant;
            _capability = capability;
            _options = options;
            _primary = primary;
            // Only the primary registration's collection and scope are kept; together with the
            // primary key's entity key they identify the primary in TryBuilt.
            _primaryCollection = primaryRegistered.CollectionName;
            _primaryScope = primaryRegistered.PolicyScope;
            _primarySnapshot = primarySnapshot;
            _ct = ct;
        }

        /// <summary>Synchronous resolution.</summary>
        public bool TryResolve(string collectionName, out ResolvedResource resource)
        {
            resource = null;
            if (!Lookup(collectionName, out RegisteredResource reg))
            {
                return false;
            }

            if (TryBuilt(reg, out resource))
            {
                return true;
            }

            // Reusing the primary snapshot for the same scope avoids a provider call and evaluates
            // every resource of that scope against the same snapshot object.
            PolicySnapshot snapshot = reg.PolicyScope == _primaryScope
                ? _primarySnapshot
                : GetSnapshotBlocking(reg.PolicyScope);
            // Two threads may both build here; GetOrAdd keeps the first stored instance and
            // returns it, so all callers share one binding per key.
            resource = Build(reg, snapshot);
            return true;
        }

        /// <summary>Asynchronous resolution.</summary>
        public async Task<ResolvedResource> ResolveAsync(string collectionName, CancellationToken cancellationToken)
        {
            // Unlike TryResolve, a refusal surfaces as null, and the caller's token is used in
            // place of the one captured at construction.
            if (!Lookup(collectionName, out RegisteredResource reg))
            {
                return null;
            }

            if (TryBuilt(reg, out ResolvedResource cached))
            {
                return cached;
            }

            PolicySnapshot snapshot = reg.PolicyScope == _primaryScope
                ? _primarySnapshot
                : await _snapshots.GetSnapshotAsync(_tenant, reg.PolicyScope, cancellationToken).ConfigureAwait(false);
            return Build(reg, snapshot);
        }

        private bool Lookup(string collectionName, out RegisteredResource reg)
        {
            reg = null;
            if (string.IsNullOrWhiteSpace(collectionName))
            {
                return false;
            }

            if (!_registry.TryResolveCollection(collectionName, _tenant, out RegisteredResource found) || found == null)
            {
                return false;
            }

            // Control resources are never bound as related collections, and an entry without a CLR
            // type would get no schema from the binder, so both are reported as not found.
            if (found.IsControlResource || found.ClrType == null)
            {
                return false;
            }

            reg = found;
            return true;
        }

        private bool TryBuilt(RegisteredResource reg, out ResolvedResource resource)
        {
            // All three must match. Another entity key or scope over the primary's collection is
            // bound separately, under its own snapshot.
            if (string.Equals(reg.CollectionName, _primaryCollection, StringComparison.Ordinal) &&
                string.Equals(reg.PolicyScope, _primaryScope, StringComparison.Ordinal) &&
                string.Equals(reg.EntityKey, _primary.Key.EntityKey, StringComparison.Ordinal))
            {
                resource = _primary;
                return true;
            }

            return _built.TryGetValue(reg.CollectionName + Sep + reg.EntityKey, out resource);
        }

        private ResolvedResource Build(RegisteredResource reg, PolicySnapshot snapshot)
        {
            // The capability effect is computed per related entity key, so a grant covering the
            // primary need not cover a related collection.
            CapabilityEffect cap = CapabilityEffect.For(_capability, _tenant, _actor.TenantId, reg.EntityKey, _options);
            ResolvedResource built = _binder.Bind(snapshot, _actor, _actorKey, _tenant, reg, cap);
            return _built.GetOrAdd(reg.CollectionName + Sep + reg.EntityKey, built);
        }

        /// <summary>
        /// Blocks on the async snapshot provider. Without a synchronization context or a
        /// custom task scheduler the call is waited on in place; otherwise it runs on the
        /// thread pool so it cannot deadlock on the caller's context.
        /// </summary>
        private PolicySnapshot GetSnapshotBlocking(string scope)
        {
            // On the inline path, GetAwaiter().GetResult() rethrows the provider's own exception
            // rather than an AggregateException.
            if (SynchronizationContext.Current == null && TaskScheduler.Current == TaskScheduler.Default)
            {
                return _snapshots.GetSnapshotAsync(_tenant, scope, _ct).GetAwaiter().GetResult();
            }

            return Task.Run(() => _snapshots.GetSnapshotAsync(_tenant, scope, _ct)).GetAwaiter().GetResult();
        }
    }
}
