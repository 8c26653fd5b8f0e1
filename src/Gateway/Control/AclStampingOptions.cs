namespace ObvaRen.Data.Authorization.Gateway.Control;

using System;
using ObvaRen.Data.Authorization.Acl;

/// <summary>
/// Behaviour knobs for <see cref="AclStampingService"/>.
/// </summary>
public sealed class AclStampingOptions
{
    /// <summary>
    /// Default permission settings are loaded once per
    /// (tenant, entity). This is the length of time before the next load.
    /// Use a shorter value if you want changes to the default settings to
    /// take effect sooner. There is also a hook for manual invalidation.
    /// </summary>
    public TimeSpan SettingsCacheTtl { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The waiting limit for loading the permission settings. Must be positive.
    /// </summary>
    public TimeSpan SettingsLoadTimeout { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Upper bound on the number of cached (tenant, entity) settings entries.
    /// </summary>
    public int MaxCachedSettings { get; set; } = 4096;

    /// <summary>
    /// Whether users resolved from a document's persons may also UPDATE it.
    /// </summary>
    public bool PersonUsersCanUpdate { get; set; }

    /// <summary>
    /// Produces the request-time additions (roles, direct ids, extra
    /// person ids, extra update grant) for one write. Called once per
    /// stamping; evaluated before any resolver call.
    /// </summary>
    public Func<object, ActorContext, AclStampExtras?>? ExtrasProvider { get; set; }

    /// <summary>
    /// The interpreter handed to the stamper. Share one instance with
    /// read-side enforcement so stamping and enforcement cannot drift apart.
    /// </summary>
    public AclTokenInterpreter? Interpreter { get; set; }

    /// <summary>
    /// Called after a stamp that had something to report. Exceptions thrown
    /// by the callback are swallowed.
    /// </summary>
    public Action<AclStampingDiagnostic>? OnDiagnostic { get; set; }
}
