using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObvaRen.Data.Authorization
{
    /// <summary>
    /// TTL-bound, tenant-scoped snapshot cache (§18.1). The provider never caches across tenants: the key is
    /// (<c>tenantId</c>, <c>policyScope</c>) and a lookup carrying any other tenant never resolves another
    /// tenant's entry. Distinct tenants resolve snapshots in parallel (the cache lock is not held across the
    /// database load).
    /// </summary>
    /// <remarks>
    /// Install protocol (§10.5, §16.3): (1) read the pointer — the single source of truth; (2) compare its
    /// token with the cached token — on match schedule the next poll and serve the cached snapshot (<b>metadata-only;
    /// rules/field classes are never reloaded under an unchanged token</b>); (3) only on mismatch load the new
    /// active version's rules and field classes, scope-filtered to (<c>tenantId</c>, <c>policyScope</c>), and build
    /// an immutable snapshot. An in-flight load bounds racing enforcement to the single old <c>ValidUntilUtc</c>.
    /// The per-key record is single-writer (§17.1): installs for one key are serialised behind that key's lock
    /// and carry a per-key generation number, so a load started before an invalidation cannot complete last
    /// and overwrite the state published after it.
    /// </remarks>
    public sealed class CachingPolicySnapshotProvider : IPolicySnapshotProvider
    {
        private readonly IPolicySnapshotLoader _loader;
        private readonly IClock _clock;
        private readonly PolicyCacheOptions _options;
        /// <summary>
        /// Keys compare by value on both strings, so equal tenant and scope strings always share
        /// one entry; entries are never removed, only cleared by invalidation.
        /// </summary>
        private readonly ConcurrentDictionary<Tuple<string, string>, Entry> _entries =
            new ConcurrentDictionary<Tuple<string, string>, Entry>();

        public CachingPolicySnapshotProvider(
            IPolicySnapshotLoader loader,
            PolicyCacheOptions options = null,
            IClock clock = null)
        {
            _loader = loader ?? throw new ArgumentNullException(nameof(loader));
            // The options are cloned before validation, so later changes by the caller to the
            // passed instance cannot alter intervals or bypass validation.
            _options = (options ?? new PolicyCacheOptions()).Clone();
            _options.Validate();
            _clock = clock ?? SystemClock.Instance;
        }

        /// <summary>Number of currently indexed (tenant, policy-scope) entries.</summary>
        public int CachedEntryCount => _entries.Count;

        public async Task<PolicySnapshot> GetSnapshotAsync(
            string tenantId,
            string policyScope,
            CancellationToken cancellationToken = default)
        {
            // Empty or whitespace tenant or scope is treated as a denial rather than an argument
            // error, so callers never reach the cache with a key that Invalidate would read as a
            // wildcard.
            if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(policyScope))
            {
                throw new DataAccessDeniedException(
                    DenyCode.TenantNotPermitted,
                    "Tenant and policy scope are required to resolve a policy snapshot.");
            }

            cancellationToken.ThrowIfCancellationRequested();

            // GetOrAdd may run the factory more than once under a race, but only one Entry is
            // kept, so every caller locks the same Gate.
            var entry = _entries.GetOrAdd(Tuple.Create(tenantId, policyScope), _ => new Entry());
            // Lock-free fast path; a stale read here only sends the caller into the locked
            // re-check below.
            var state = Volatile.Read(ref entry.State);
            if (IsFresh(state, _clock.UtcNow))
            {
                return state.Snapshot;
            }

            Task<PolicySnapshot> load;
            long generation;
            object token;
            lock (entry.Gate)
            {
                // Under the key lock: re-check (a concurrent reinstall or invalidation may have happened),
                // then single-flight — at most one refresh per key, so a burst behind an expiry performs one
                // pointer read and at most one contents read.
                state = entry.State;
                if (IsFresh(state, _clock.UtcNow))
                {
                    return state.Snapshot;
                }

                if (entry.InFlight == null)
                {
                    // The generation is captured under the lock, so an invalidation after this
                    // point makes every Install from this refresh a no-op.
                    generation = entry.Generation;
                    token = new object();
                    entry.InFlightToken = token;
                    // Task.Run keeps the loader's synchronous work out of the lock and off the
                    // caller's thread; the refresh uses no caller token, so one cancelled waiter
                    // cannot abort the shared load.
                    entry.InFlight = Task.Run(() => RefreshAsync(entry, tenantId, policyScope, generation, token));
                }

                load = entry.InFlight;
            }

            // A caller that joins an existing load also receives its failure, including the
            // PolicyUnavailable denial.
            return await WaitAsync(load, cancellationToken).ConfigureAwait(false);
        }

        public void Invalidate(string tenantId, string policyScope = null)
        {
            // Enumerating the ConcurrentDictionary does not block concurrent adds; a key added
            // during the loop may be missed, but it starts with no state anyway.
            foreach (var kvp in _entries)
            {
                var key = kvp.Key;
                // A null or whitespace tenant or scope acts as a wildcard, so Invalidate(null)
                // clears every key.
                if (!string.IsNullOrWhiteSpace(tenantId) && !string.Equals(key.Item1, tenantId, StringComparison.Ordinal))
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(policyScope) && !string.Equals(key.Item2, policyScope, StringComparison.Ordinal))
                {
                    continue;
                }

                var entry = kvp.Value;
                lock (entry.Gate)
                {
                    // Clear the cached snapshot AND abandon any in-flight refresh so a stale load cannot
                    // repopulate this key after the invalidation (§18.1 "else reload").
                    // Invalidation is a revocation, so the NextPollUtc guard (a heartbeat only) does not apply.
                    // The generation bump abandons any orphaned in-flight load too — install is single-writer.
                    entry.Generation++;
                    entry.State = null;
                    entry.InFlight = null;
                    entry.InFlightToken = null;
                }
            }
        }

        public void InvalidateAll()
        {
            Invalidate(null);
        }

        private static bool IsFresh(State state, DateTime now)
        {
            // Both bounds must hold: NextPollUtc forces a pointer re-read, and ValidUntilUtc caps
            // staleness even if heartbeats keep pushing the poll time forward.
            return state != null && now < state.NextPollUtc && now < state.Snapshot.ValidUntilUtc;
        }

        private async Task<PolicySnapshot> RefreshAsync(Entry entry, string tenantId, string policyScope, long generation, object token)
        {
            // Read outside the lock; if an invalidation races in, the generation check in Install
            // discards anything this refresh publishes.
            var state = Volatile.Read(ref entry.State);
            var started = _clock.UtcNow;

            // A zero or negative LoadTimeout means no timeout, so the load runs until the loader
            // returns or fails.
            using (var cts = _options.LoadTimeout > TimeSpan.Zero
                ? new CancellationTokenSource(_options.LoadTimeout)
                : new CancellationTokenSource())
            {
                try
                {
                    // (1)+(2) Revocation poll heartbeat. Only a pointer read, so pointer churn costs this
                    // read, never a full reload.
                    // Skipped when the cached snapshot is expired (must reload contents) or on the first load.
                    if (state != null && started < state.Snapshot.ValidUntilUtc)
                    {
                        var pointer = await _loader.GetPointerAsync(tenantId, policyScope, cts.Token).ConfigureAwait(false);
                        // A null pointer falls through to a full load instead of being treated as
                        // unchanged.
                        if (pointer != null && string.Equals(pointer.Token, state.Token, StringComparison.Ordinal))
                        {
                            // (3) token unchanged: keep serving the cached snapshot, schedule the next poll.
                            var heartbeat = new State(state.Snapshot, state.Token, started + _options.RevocationInterval);
                            Install(entry, generation, heartbeat);
                            return heartbeat.Snapshot;
                        }
                    }

                    // (4) token changed (or first load / expired cache): (5) load the full active version.
                    var loadStart = _clock.UtcNow;
                    var loaded = await _loader.LoadActiveAsync(tenantId, policyScope, cts.Token).ConfigureAwait(false);
                    var snapshot = BuildSnapshot(tenantId, policyScope, loaded, loadStart);

                    // (5) publish atomically — in-flight enforcement keeps its own reference (§18.1, §16.3).
                    Install(entry, generation, new State(snapshot, loaded.Pointer.Token, loadStart + _options.RevocationInterval));
                    return snapshot;
                }
                catch (Exception ex)
                {
                    // (6) a load failure keeps the last-known snapshot (if still valid) and retries on its own
                    // short cadence — never a per-request retry, which over a failure window would become a
                    // per-request load exactly when the database is under stress.
                    State last;
                    lock (entry.Gate)
                    {
                        // After an invalidation the generation differs, so no last-known snapshot
                        // is reused and the failure becomes a denial.
                        last = entry.Generation == generation ? entry.State : null;
                    }

                    var now = _clock.UtcNow;
                    if (last != null && now < last.Snapshot.ValidUntilUtc)
                    {
                        // Retry is pushed out by FailureRetryInterval, not per request, while
                        // validity is still bounded by the old ValidUntilUtc.
                        Install(entry, generation, new State(last.Snapshot, last.Token, now + _options.FailureRetryInterval));
                        return last.Snapshot;
                    }

                    throw new DataAccessDeniedException(
                        DenyCode.PolicyUnavailable,
                        $"Policy for '{tenantId}/{policyScope}' is unavailable ({ex.GetType().Name}) and no valid last-known snapshot exists.");
                }
                finally
                {
                    lock (entry.Gate)
                    {
                        // Only the owning refresh clears InFlight; after an invalidation a newer
                        // refresh may own it and must not be cleared.
                        if (entry.InFlightToken == token)
                        {
                            entry.InFlight = null;
                            entry.InFlightToken = null;
                        }
                    }
                }
            }
        }

        private PolicySnapshot BuildSnapshot(string tenantId, string policyScope, LoadedPolicy loaded, DateTime loadStart)
        {
            if (loaded == null || loaded.Pointer == null)
            {
                // This throw is caught by RefreshAsync and handled as a load failure, not passed
                // on to callers as is.
                throw new InvalidOperationException("Loader returned no pointer.");
            }

            // Bounded loaded fail-safe (§4.8, §18.1): worst case stale = poll interval + load latency under this cap.
            var validUntil = loadStart + _options.MaxStaleness;

            // No active version yields an empty version-0 snapshot, which still expires at
            // validUntil and so is re-polled like any other.
            if (!loaded.Pointer.HasActiveVersion)
            {
                return new PolicySnapshot(
                    tenantId,
                    policyScope,
                    0,
                    loadStart,
                    validUntil,
                    Array.Empty<PolicyRule>());
            }

            // Build-time scope filter (§7.1, §18.1): every rule and field class must match the lookup key and
            // the active version, so a foreign-tenant entry is never indexed under another tenant.
            var rules = loaded.Rules
                .Where(r => r != null
                    && string.Equals(r.TenantId, tenantId, StringComparison.Ordinal)
                    && string.Equals(r.PolicyScope, policyScope, StringComparison.Ordinal)
                    && r.PolicyVersion == loaded.Pointer.ActiveVersion)
                .ToArray();
            var fieldClasses = loaded.FieldClasses
                .Where(c => c != null
                    && string.Equals(c.TenantId, tenantId, StringComparison.Ordinal)
                    && string.Equals(c.PolicyScope, policyScope, StringComparison.Ordinal)
                    && c.PolicyVersion == loaded.Pointer.ActiveVersion)
                .ToArray();

            return new PolicySnapshot(
                tenantId,
                policyScope,
                loaded.Pointer.ActiveVersion,
                loadStart,
                validUntil,
                rules,
                fieldClasses);
        }

        /// <summary>
        /// Installs a refreshed state only while its generation is current — a key invalidated during the load
        /// abandons the refresh, and a superseded in-flight load can never overwrite a fresh snapshot.
        /// </summary>
        private static void Install(Entry entry, long generation, State state)
        {
            lock (entry.Gate)
            {
                if (entry.Generation == generation)
                {
                    entry.State = state;
                }
            }
        }

        private static async Task<T> WaitAsync<T>(Task<T> task, CancellationToken ct)
        {
            // A token that cannot be cancelled, or an already finished load, needs no
            // registration.
            if (!ct.CanBeCanceled || task.IsCompleted)
            {
                return await task.ConfigureAwait(false);
            }

            // Cooperative wait: the load cannot observe our token (it is shared by waiters and owned by the
            // internal load timeout), so this caller abandons the wait with an OperationCanceledException
            // while the load completes normally for any other waiters and warms the cache.
            var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Disposing the registration after the wait keeps a long-lived token from holding this
            // waiter alive.
            using (ct.Register(() => cancelled.TrySetResult(true)))
            {
                if (await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false) != task)
                {
                    throw new OperationCanceledException(ct);
                }

                return await task.ConfigureAwait(false);
            }
        }

        /// <summary>Immutable cache record: the published snapshot plus the metadata needed to continue polling.</summary>
        private sealed class State
        {
            public State(PolicySnapshot snapshot, string token, DateTime nextPollUtc)
            {
                Snapshot = snapshot;
                Token = token;
                NextPollUtc = nextPollUtc;
            }

            public PolicySnapshot Snapshot { get; }

            /// <summary>The pointer token this snapshot was fully loaded against.</summary>
            public string Token { get; }

            /// <summary>Earliest time the pointer may be re-read (poll heartbeat bound).</summary>
            public DateTime NextPollUtc { get; }
        }

        private sealed class Entry
        {
            public readonly object Gate = new object();

            /// <summary>Published only under <see cref="Gate"/>; read via volatile fast path.</summary>
            public State State;

            /// <summary>The key's single-flight refresh task (§17.2), guarded by <see cref="Gate"/>.</summary>
            public Task<PolicySnapshot> InFlight;

            /// <summary>Identity of the caller that owns <see cref="InFlight"/>, guarded by <see cref="Gate"/>.</summary>
            public object InFlightToken;

            /// <summary>
            /// Incremented under <see cref="Gate"/> on every invalidation. A refresh installs only while its
            /// captured generation is still current — the per-key install is single-writer, so a load superseded
            /// by invalidation cannot publish over newer state.
            /// </summary>
            public long Generation;
        }
    }
}
