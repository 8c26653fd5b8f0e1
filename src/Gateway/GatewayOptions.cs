using System;
using System.Collections.Generic;
using System.Linq;

namespace ObvaRen.Data.Authorization.Gateway
{
    /// <summary>
    /// Deployment-time gateway options. The host normalizes and validates them so
    /// invalid staleness / capacity settings fail at startup.
    /// </summary>
    public sealed class GatewayOptions
    {
        /// <summary>Default 5 minutes. Worst-case cache-staleness window.</summary>
        public TimeSpan MaxStaleness { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>Default 30 seconds. 0 disables the periodic checker.</summary>
        public TimeSpan RevocationInterval { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>Default 4096. Bounds the decision memo.</summary>
        public int DecisionCacheCapacity { get; set; } = 4096;

        /// <summary>Optional bounded default for unlimited multi-tenant operations.</summary>
        public int? DefaultPageLimit { get; set; }

        /// <summary>Called when an optional audit operation fails after its response/write
        /// operation has completed. Audit failures never replace a successful result.</summary>
        public Action<Exception> AuditErrorHandler { get; set; }

        /// <summary>
        /// Tenants a trusted service token may be delegated. Entries must be explicit,
        /// trimmed tenant ids; wildcards are rejected.
        /// </summary>
        public IList<string> AllowedServiceTenants { get; set; }

        public PolicyCacheOptions ToPolicyCacheOptions()
        {
            return new PolicyCacheOptions() { MaxStaleness = MaxStaleness, RevocationInterval = RevocationInterval };
        }

        internal GatewayOptions Validated()
        {
            // Zero is allowed here because it turns off the periodic revocation checker.
            if (RevocationInterval < TimeSpan.Zero)
                throw new ArgumentException("RevocationInterval must not be negative.");
            if (MaxStaleness <= TimeSpan.Zero)
                throw new ArgumentException("MaxStaleness must be positive.");
            // Staleness must cover at least one revocation interval, or cached decisions could be
            // dropped before revocation is ever checked.
            if (MaxStaleness < RevocationInterval)
                throw new ArgumentException("MaxStaleness must be >= RevocationInterval.");
            // Capacities below 16 are rejected at startup instead of being clamped.
            if (DecisionCacheCapacity < 16)
                throw new ArgumentException("DecisionCacheCapacity must be at least 16.");
            if (DefaultPageLimit.HasValue && DefaultPageLimit.Value <= 0)
                throw new ArgumentException("DefaultPageLimit must be positive.");
            // Each tenant id must be non-blank, already trimmed and not "*". For example, " t1" or
            // "*" fails validation.
            if (AllowedServiceTenants != null && AllowedServiceTenants.Any(t =>
                    string.IsNullOrWhiteSpace(t) || t.Trim() != t || t == "*"))
                throw new ArgumentException("AllowedServiceTenants must contain explicit, trimmed tenant ids (no blanks, no wildcard).");

            // A fresh copy is returned, and the tenant list is copied too, so later changes to the
            // caller's options or list do not change the validated settings.
            return new GatewayOptions()
            {
                MaxStaleness = MaxStaleness,
                RevocationInterval = RevocationInterval,
                DefaultPageLimit = DefaultPageLimit,
                DecisionCacheCapacity = DecisionCacheCapacity,
                AuditErrorHandler = AuditErrorHandler,
                AllowedServiceTenants = AllowedServiceTenants == null
                    ? null
                    : new List<string>(AllowedServiceTenants)
            };
        }
    }

    /// <summary>
    /// A named capability a service user may enter: the tenants it may act in and, per entity, the
    /// actions it grants and the waivers it carries.
    /// </summary>
    public sealed class DataCapability
    {
        public string Name { get; set; }
        public string Purpose { get; set; }
        /// <summary>Null means the actor's own tenant only.</summary>
        public IList<string> AllowedTenants { get; set; }
        public IList<string> AllowedServiceUsers { get; set; } = new List<string>();
        public IList<CapabilityGrant> Grants { get; set; } = new List<CapabilityGrant>();
    }

    /// <summary>One entity's actions and waivers within a <see cref="DataCapability"/>.</summary>
    public sealed class CapabilityGrant
    {
        public string EntityKey { get; set; }
        public IList<DataAction> Actions { get; set; } = new List<DataAction>();
        public bool WaiveRowAcl { get; set; }
        public bool WaiveFieldPolicy { get; set; }
        public bool AllowAclMaintenance { get; set; }
    }

    /// <summary>
    /// Per-operation attestation that the caller holds a privileged internal
    /// capability for a named purpose.
    /// </summary>
    public sealed class ActiveCapability
    {
        public ActiveCapability() { }
        public ActiveCapability(DataCapability capability, string purpose)
        {
            Capability = capability;
            Purpose = purpose;
        }
        public DataCapability Capability { get; set; }
        public string Purpose { get; set; }
    }

    internal sealed class NoCapabilityScope : ICapabilityScopeAccessor
    {
        public static readonly NoCapabilityScope Instance = new NoCapabilityScope();
        /// <summary>
        /// This accessor always reports that no capability is active.
        /// </summary>
        public ActiveCapability Current { get { return null; } }
    }
}
