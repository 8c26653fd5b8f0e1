using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObvaRen.Data.Authorization.Acl;
namespace ObvaRen.Data.Authorization.Gateway.Control;
/// <summary>
/// Bounded, TTL cache of the raw entity admission-control settings, with two properties:
/// single-flight loading (one query per <c>(tenant, entity)</c> even under a concurrent burst) and fail-closed expiry — an entry whose
/// load failed or found nothing is treated as a miss, so the settings can never go stale indefinitely.
/// </summary>
internal sealed class AclSettingsCache
{
    /// <summary>
    /// Keys compare with ordinal, case-sensitive string equality, the same comparison Invalidate
    /// uses.
    /// </summary>
    private readonly ConcurrentDictionary<(string TenantId, string EntityName), Entry> _entries = new();
    private readonly IAclSettingsSource _source;
    private readonly IClock _clock;
    private readonly TimeSpan _ttl;
    private readonly TimeSpan _loadTimeout;
    private readonly int _maxEntries;

    public AclSettingsCache(IAclSettingsSource source, IClock clock, TimeSpan ttl, TimeSpan loadTimeout, int maxEntries)
    {
        _source = source;
        _clock = clock;
        _ttl = ttl;
        _loadTimeout = loadTimeout;
        _maxEntries = maxEntries;
    }

    /// <summary>Number of cached entries — diagnostics and tests.</summary>
    public int Count => _entries.Count;

    /// <summary>
    /// The entity's settings (defensive copy per caller); <c>null</c> when no row exists. Concurrent calls for the same key share
    /// one load task — never more than one query — and every caller is bounded by the caller's own <paramref name="ct"/>.
    /// </summary>
    public async Task<AclPermissionSettings> GetAsync(string tenantId, string entityName, CancellationToken ct) =>
        Copy(await WaitAsync(GetOrStart((tenantId, entityName)).Load, ct).ConfigureAwait(false));

    /// <summary>Clears matching entries; no arguments clears everything. The next <see cref="GetAsync"/> reloads.</summary>
    public void Invalidate(string? tenantId = null, string? entityName = null)
    {
        // Iterates a snapshot of the keys. Entries added after the snapshot survive this call.
        foreach (var key in _entries.Keys.ToList())
        {
            if ((tenantId is null || string.Equals(key.TenantId, tenantId, StringComparison.Ordinal))
                && (entityName is null || string.Equals(key.EntityName, entityName, StringComparison.Ordinal)))
            {
                // An in-flight load is not cancelled. Callers already awaiting it still get its
                // result, but later calls start a new load.
                _entries.TryRemove(key, out _);
            }
        }
    }

    /// <summary>
    /// Returns the live entry for <paramref name="key"/>, starting (and registering) a fresh load when there is none. Never blocks.
    /// When the cache is still full after purging, the fresh load is returned without being cached.
    /// </summary>
    private Entry GetOrStart((string TenantId, string EntityName) key)
    {
        // Loops only when TryAdd loses a race. The next pass then returns the winner's entry.
        while (true)
        {
            var now = _clock.UtcNow;
            if (_entries.TryGetValue(key, out var existing))
            {
                if (!IsExpired(existing, now))
                {
                    return existing;
                }

                // Removes only if the key still maps to this expired entry, so a fresh entry
                // registered meanwhile by another caller is kept.
                _entries.TryRemove(new KeyValuePair<(string, string), Entry>(key, existing));
            }

            // Completing the load must not run awaiting callers' continuations inline on the
            // loading thread.
            var tcs = new TaskCompletionSource<AclPermissionSettings?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The TTL counts from the start of the load. With a 5-minute TTL and a 30-second load,
            // the result is served for 4.5 minutes.
            var fresh = new Entry { Load = tcs.Task, ExpiresUtc = now + _ttl };

            // Consume the failure if every awaiter was cancelled and no successor ever read Load.Exception, so a
            // vanished caller can never trigger an unobserved-task-exception event.
            _ = tcs.Task.ContinueWith(static t => _ = t.Exception,
                TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion);

            if (_entries.Count >= _maxEntries)
            {
                Purge(now);
                if (_entries.Count >= _maxEntries)
                {
                    // Each caller that reaches this point runs its own uncached query, so
                    // single-flight does not hold while the cache is full.
                    _ = RunLoadAsync(tcs, key.TenantId, key.EntityName);
                    return fresh;
                }
            }

            if (_entries.TryAdd(key, fresh))
            {
                _ = RunLoadAsync(tcs, key.TenantId, key.EntityName);
                return fresh;
            }
        }
    }

    /// <summary>Completes <paramref name="tcs"/> with the load's result, or with its failure.</summary>
    private async Task RunLoadAsync(TaskCompletionSource<AclPermissionSettings?> tcs, string tenantId, string entityName)
    {
        try
        {
            tcs.TrySetResult(await LoadAsync(tenantId, entityName).ConfigureAwait(false));
        }
        catch (Exception e)
        {
            tcs.TrySetException(e);
        }
    }

    private static bool IsExpired(Entry e, DateTime now)
    {
        // An in-flight load never counts as expired, so neither Purge nor GetOrStart drops an
        // entry that callers are still sharing.
        if (!e.Load.IsCompleted)
        {
            return false;
        }

        // A failure, a cancellation or a null result expires at once, so the next call retries.
        // Only non-null successes live until ExpiresUtc.
        return e.Load.Status != TaskStatus.RanToCompletion || e.Load.Result is null || now >= e.ExpiresUtc;
    }

    private void Purge(DateTime now)
    {
        // TryRemove(e) removes only when the value is unchanged from the snapshot.
        foreach (var e in _entries.ToList())
        {
            if (IsExpired(e.Value, now))
            {
                _entries.TryRemove(e);
            }
        }
    }

    /// <summary>Runs one source load. Timeout-bounded: on timeout the load's token is cancelled and the orphan load's failure is always consumed.</summary>
    private async Task<AclPermissionSettings?> LoadAsync(string tenantId, string entityName)
    {
        // The source token is cancelled only on timeout and is disposed when this method returns.
        using var cts = new CancellationTokenSource();
        var load = _source.GetSettingsAsync(tenantId, entityName, cts.Token);
        if (await Task.WhenAny(load, Task.Delay(_loadTimeout)).ConfigureAwait(false) != load)
        {
            cts.Cancel();
            _ = load.ContinueWith(static t => _ = t.Exception, // consume a (possible) failure; OperationCanceled is expected noise
                TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion);
            throw new TimeoutException($"Loading the entity default permission settings of '{entityName}' timed out after {_loadTimeout}.");
        }

        // The cached copy is kept apart from the source's object; each caller gets its own copy of it.
        return Copy(await load.ConfigureAwait(false));
    }

    /// <summary>Defensive copy — callers can mutate their array freely without touching the cached entry.</summary>
    private static AclPermissionSettings? Copy(AclPermissionSettings? s) =>
        s is null
            ? null
            : new AclPermissionSettings
            {
                EntityName = s.EntityName,
                RolesAllowedToRead = s.RolesAllowedToRead?.ToArray(),
                IdsAllowedToRead = s.IdsAllowedToRead?.ToArray(),
                RolesAllowedToUpdate = s.RolesAllowedToUpdate?.ToArray(),
                IdsAllowedToUpdate = s.IdsAllowedToUpdate?.ToArray(),
                RolesAllowedToDelete = s.RolesAllowedToDelete?.ToArray(),
                IdsAllowedToDelete = s.IdsAllowedToDelete?.ToArray(),
            };

    /// <summary>Waits for <paramref name="load"/> or <paramref name="ct"/>, whichever is first; a caller cancellation leaves the shared load running (the cache always owns it).</summary>
    private static async Task<AclPermissionSettings?> WaitAsync(Task<AclPermissionSettings?> load, CancellationToken ct)
    {
        // Without a cancellable token or with a finished load, no registration is needed.
        if (!ct.CanBeCanceled || load.IsCompleted)
        {
            return await load.ConfigureAwait(false);
        }

        var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Disposing the registration releases the token's reference once the wait ends.
        using (ct.Register(static s => ((TaskCompletionSource<bool>)s!).TrySetResult(true), cancelled))
        {
            if (await Task.WhenAny(load, cancelled.Task).ConfigureAwait(false) != load)
            {
                // This is reached only when cancellation won. It throws OperationCanceledException
                // and leaves the load running for other callers.
                ct.ThrowIfCancellationRequested();
            }
        }

        return await load.ConfigureAwait(false);
    }

    private sealed class Entry
    {
        public Task<AclPermissionSettings?> Load = default!;
        public DateTime ExpiresUtc;
    }
}
