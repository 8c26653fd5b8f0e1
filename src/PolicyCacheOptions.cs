namespace ObvaRen.Data.Authorization;

/// <summary>
/// Configures the policy-snapshot cache timing.
/// </summary>
public sealed class PolicyCacheOptions
{
    /// <summary>Minimum gap between policy-version checks. Must not be negative.</summary>
    public TimeSpan RevocationInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Hard ceiling on cache age. Must be &gt; 0 and not less than the revocation interval.</summary>
    public TimeSpan MaxStaleness { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Gap between retries after a failed version check. Must be &gt; 0.</summary>
    public TimeSpan FailureRetryInterval { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Cap on a single policy-version check or snapshot reload. Must not be negative.</summary>
    public TimeSpan LoadTimeout { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Zero is allowed for RevocationInterval and LoadTimeout; MaxStaleness and
    /// FailureRetryInterval must be strictly positive.
    /// </summary>
    internal void Validate()
    {
        if (RevocationInterval < TimeSpan.Zero)
            throw new ArgumentException("RevocationInterval must not be negative.");
        if (MaxStaleness <= TimeSpan.Zero)
            throw new ArgumentException("MaxStaleness must be positive.");
        // Staleness must cover at least one revocation interval: with the 30 s interval, a 20 s
        // MaxStaleness is rejected.
        if (MaxStaleness < RevocationInterval)
            throw new ArgumentException("MaxStaleness must be >= RevocationInterval.");
        if (FailureRetryInterval <= TimeSpan.Zero)
            throw new ArgumentException("FailureRetryInterval must be positive.");
        if (LoadTimeout < TimeSpan.Zero)
            throw new ArgumentException("LoadTimeout must not be negative.");
    }

    /// <summary>
    /// A copy of all four values, so later edits to the caller's instance do not affect the copy.
    /// </summary>
    internal PolicyCacheOptions Clone() => new()
    {
        RevocationInterval = RevocationInterval,
        MaxStaleness = MaxStaleness,
        FailureRetryInterval = FailureRetryInterval,
        LoadTimeout = LoadTimeout
    };
}
