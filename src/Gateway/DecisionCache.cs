using System.Runtime.CompilerServices;
using System.Text;
using ObvaRen.Data.Authorization.Analysis;

namespace ObvaRen.Data.Authorization.Gateway;

/// <summary>
/// Bounded, thread-safe decision cache. The outer key is a publication stamp
/// assigned the FIRST time a snapshot instance is cached: a new snapshot
/// instance gets a new stamp, so stale entries become unreachable and age out
/// of the LRU bound. The stamp table is a weak table keyed by snapshot
/// instance — entries for discarded snapshots self-evict; the cache can never
/// grow past its capacity.
/// </summary>
internal sealed class DecisionCache
{
  private readonly int _capacity;
  private readonly Dictionary<string, LinkedListNode<KeyValuePair<string, object>>> _map;
  private readonly object _gate = new();
  private readonly LinkedList<KeyValuePair<string, object>> _lru = new();
  private readonly ConditionalWeakTable<PolicySnapshot, StampBox> _stamps = new();
  private long _stampCounter;
  private long _hits;
  private long _misses;

  public DecisionCache(int capacity)
  {
    if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
    _capacity = capacity;
    // The initial size is capped at 1024 so a large capacity does not preallocate a huge table.
    _map = new Dictionary<string, LinkedListNode<KeyValuePair<string, object>>>(
      Math.Min(capacity, 1024), StringComparer.Ordinal);
  }

  public int Capacity => _capacity;
  public int Count { get { lock (_gate) return _map.Count; } }
  public long Hits => Interlocked.Read(ref _hits);
  public long Misses => Interlocked.Read(ref _misses);

  /// <summary>
  /// A null snapshot gets stamp 0; real snapshots start at 1, so they never share a key with it.
  /// </summary>
  public long StampOf(PolicySnapshot? snapshot) =>
    snapshot == null ? 0 : _stamps.GetValue(snapshot,
      _ => new StampBox { Id = Interlocked.Increment(ref _stampCounter) }).Id;

  /// <summary>Get-or-create with LRU promotion; evicts least-recently-used past capacity.</summary>
  public T GetOrAdd<T>(string key, Func<T> factory) where T : class
  {
    // The factory runs outside the lock so a slow evaluation never blocks other lookups.
    lock (_gate)
    {
      if (_map.TryGetValue(key, out var node))
      {
        _lru.Remove(node);
        _lru.AddFirst(node);
        Interlocked.Increment(ref _hits);
        return (T)node.Value.Value;
      }
    }
    // Counted before the factory runs; two racing misses on one key both count although one result
    // is discarded.
    Interlocked.Increment(ref _misses);
    var created = factory();
    lock (_gate)
    {
      // Another thread may have inserted the key meanwhile; its value wins so all callers see one
      // instance.
      if (_map.TryGetValue(key, out var node))
      {
        _lru.Remove(node);
        _lru.AddFirst(node);
        return (T)node.Value.Value;
      }
      var fresh = new LinkedListNode<KeyValuePair<string, object>>(
        new KeyValuePair<string, object>(key, created));
      _lru.AddFirst(fresh);
      _map[key] = fresh;
      // New entries go to the front, so eviction from the tail drops least-recently-used keys down
      // to capacity.
      while (_map.Count > _capacity)
      {
        var last = _lru.Last!;
        _lru.RemoveLast();
        _map.Remove(last.Value.Key);
      }
    }
    return created;
  }

  public void Clear()
  {
    lock (_gate) { _map.Clear(); _lru.Clear(); }
  }

  private sealed class StampBox { public long Id; }
}

/// <summary>
/// Collision-resistant key prefix. A scope named within a key as plain text is
/// collidable (tenant-a/one|section:b vs tenant-a|one/section:b), so every text
/// component is length-prefixed in decimal, which makes the whole key unambiguous.
/// </summary>
internal static class DecisionKeys
{
  public static string Prefix(DecisionCache cache, PolicySnapshot snapshot, string actorKey,
                              ResourceKey key, CapabilityEffect? capability)
  {
    var c = System.Globalization.CultureInfo.InvariantCulture;
    // Each text part reads length#text, e.g. "a/b" becomes 3#a/b, so a separator inside a name
    // cannot shift component boundaries.
    return cache.StampOf(snapshot).ToString(c) + "|" + actorKey + "|" +
           key.TenantId.Length.ToString(c) + "#" + key.TenantId + "|" +
           key.PolicyScope.Length.ToString(c) + "#" + key.PolicyScope + "|" +
           key.EntityKey.Length.ToString(c) + "#" + key.EntityKey + "|" +
           key.CollectionName.Length.ToString(c) + "#" + key.CollectionName + "|" +
           (capability ?? CapabilityEffect.None).Mask.ToString(c) + "|";
  }
}

internal static class ActorKey
{
  /// <summary>Structure token for the actor axis: tenant, auth state, and the
  /// sorted role set, each length-prefixed.</summary>
  public static string Of(ActorContext? actor)
  {
    if (actor == null) return "-";
    // Sorting makes the key independent of role order, so equal role sets share cache entries.
    var roles = new List<string>(actor.Roles);
    roles.Sort(StringComparer.Ordinal);
    var sb = new StringBuilder(64);
    Append(sb, actor.TenantId);
    sb.Append(actor.IsAuthenticated ? 'A' : 'U');
    // The role count prefix keeps the first role from being read as part of the auth marker.
    sb.Append(roles.Count).Append(':');
    foreach (var r in roles) Append(sb, r);
    return sb.ToString();
  }

  private static void Append(StringBuilder sb, string? s)
  {
    // Null and empty tenants both encode as 0#;.
    s ??= string.Empty;
    sb.Append(s.Length).Append('#').Append(s).Append(';');
  }
}
