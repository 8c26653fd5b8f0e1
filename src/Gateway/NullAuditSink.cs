namespace ObvaRen.Data.Authorization.Gateway
{
    /// <summary>One recorded outcome of a gated call.</summary>
    public sealed class DataAccessAuditEntry
    {
        public System.DateTime AtUtc { get; set; }
        public string UserId { get; set; }
        public string TenantId { get; set; }
        public string Resource { get; set; }
        public string OperationKind { get; set; }
        public DataAction Action { get; set; }
        /// <summary>"Allowed", "Denied:" plus the code, or "Failed".</summary>
        public string Outcome { get; set; }
        public string CapabilityName { get; set; }
        public string Purpose { get; set; }
        public System.Collections.Generic.IReadOnlyList<string> Fields { get; set; }
    }

    /// <summary>
    /// An <see cref="IDataAccessAuditSink"/> that discards every entry.
    /// </summary>
    public sealed class NullAuditSink : IDataAccessAuditSink
    {
        /// <summary>
        /// Stateless, so one shared instance serves every caller.
        /// </summary>
        public static readonly NullAuditSink Instance = new NullAuditSink();

        /// <summary>
        /// Null entries are accepted and dropped, unlike InMemoryAuditSink.
        /// </summary>
        public void Record(DataAccessAuditEntry entry) { }
    }

    /// <summary>
    /// A bounded, in-process <see cref="IDataAccessAuditSink"/>: keeps the last
    /// <c>capacity</c> entries in arrival order, evicting the oldest once full,
    /// so what was decided can be queried without standing up a database.
    /// </summary>
    public sealed class InMemoryAuditSink : IDataAccessAuditSink
    {
        private readonly DataAccessAuditEntry[] _ring;
        private readonly object _gate = new();
        private int _next;
        private int _count;
        private long _total;

        public InMemoryAuditSink(int capacity = 1024)
        {
            // Capacity must be at least 1, because the modulo in Record needs a nonzero length.
            if (capacity < 1) throw new System.ArgumentOutOfRangeException(nameof(capacity));
            _ring = new DataAccessAuditEntry[capacity];
        }

        public int Capacity => _ring.Length;
        public int Count { get { lock (_gate) return _count; } }
        /// <summary>Entry count ever recorded, including evicted ones.</summary>
        public long TotalRecorded { get { lock (_gate) return _total; } }

        public void Record(DataAccessAuditEntry entry)
        {
            if (entry == null) throw new System.ArgumentNullException(nameof(entry));
            // The copy is made outside the lock to keep the critical section short.
            var copy = Copy(entry);
            lock (_gate)
            {
                // _next always points at the oldest slot once full, so this overwrites the oldest
                // entry.
                _ring[_next] = copy;
                _next = (_next + 1) % _ring.Length;
                // Count stops at capacity; only _total keeps growing.
                if (_count < _ring.Length) _count++;
                _total++;
            }
        }

        /// <summary>The retained entries, oldest first.</summary>
        public System.Collections.Generic.IReadOnlyList<DataAccessAuditEntry> Entries
        {
            get
            {
                lock (_gate)
                {
                    var list = new System.Collections.Generic.List<DataAccessAuditEntry>(_count);
                    // Before the ring wraps the oldest entry is at 0; after, it is at _next. With
                    // capacity 3 and 4 records, _next is 1, so the order is slots 1, 2, 0.
                    var start = _count < _ring.Length ? 0 : _next;
                    for (var i = 0; i < _count; i++)
                        list.Add(Copy(_ring[(start + i) % _ring.Length]));
                    return list;
                }
            }
        }

        /// <summary>Discards every retained entry (the lifetime total stays).</summary>
        public void Clear()
        {
            lock (_gate)
            {
                // Slots are cleared so discarded entries are no longer referenced.
                System.Array.Clear(_ring, 0, _ring.Length);
                _next = 0;
                _count = 0;
            }
        }

        // Defensive copy: the listed field collection may be the caller's own
        // mutable list, and stored entries must not change under a query.
        private static DataAccessAuditEntry Copy(DataAccessAuditEntry e)
            => new DataAccessAuditEntry
            {
                AtUtc = e.AtUtc,
                UserId = e.UserId,
                TenantId = e.TenantId,
                Resource = e.Resource,
                OperationKind = e.OperationKind,
                Action = e.Action,
                Outcome = e.Outcome,
                CapabilityName = e.CapabilityName,
                Purpose = e.Purpose,
                Fields = e.Fields is null ? null : new System.Collections.Generic.List<string>(e.Fields).AsReadOnly(),
            };
    }
}
