using System;

namespace ObvaRen.Data.Authorization
{
    /// <summary>UTC time source. Injectable so cache and hint-budget expiry are deterministic in tests.</summary>
    public interface IClock
    {
        /// <summary>Current UTC time. Must be UTC (<see cref="DateTimeKind.Utc"/>).</summary>
        DateTime UtcNow { get; }
    }
}
