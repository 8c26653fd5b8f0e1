namespace ObvaRen.Data.Authorization.Gateway.Control;

/// <summary>
/// How a control grant derives its tenant.
/// </summary>
public enum ControlTenantKind
{
    /// <summary>No mode stated — invalid for a real grant, kept so an accidental default fails validation.</summary>
    Unspecified = 0,

    /// <summary>
    /// The tenant comes from the acting identity (<c>IActorProvider</c>).
    /// </summary>
    Actor = 1,

    /// <summary>
    /// A hard constant tenant.
    /// </summary>
    Fixed = 2,

    /// <summary>
    /// All tenants.
    /// </summary>
    AnyRegistered = 3,
}

/// <summary>The tenant mode of a <see cref="ControlGrant"/>.</summary>
public sealed class ControlTenantMode
{
    /// <summary>
    /// Private, so instances come only from Actor, AnyRegistered or Fixed; Unspecified appears only
    /// through a null or default mode.
    /// </summary>
    private ControlTenantMode(ControlTenantKind kind, string? tenantId)
    {
        Kind = kind;
        TenantId = tenantId;
    }

    public ControlTenantKind Kind { get; }

    /// <summary>The tenant id of a <see cref="ControlTenantKind.Fixed"/> mode; null otherwise.</summary>
    public string? TenantId { get; }

    public static ControlTenantMode Actor { get; } = new ControlTenantMode(ControlTenantKind.Actor, null);

    public static ControlTenantMode AnyRegistered { get; } =
        new ControlTenantMode(ControlTenantKind.AnyRegistered, null);

    /// <summary>
    /// Rejects only null or whitespace; padded or wildcard ids pass here and are caught by
    /// validation.
    /// </summary>
    public static ControlTenantMode Fixed(string tenantId)
    {
        if (string.IsNullOrWhiteSpace(tenantId))
        {
            throw new ArgumentException("A fixed tenant id is required.", nameof(tenantId));
        }
        return new ControlTenantMode(ControlTenantKind.Fixed, tenantId);
    }

    public override string ToString() =>
        Kind == ControlTenantKind.Fixed ? $"Fixed({TenantId})" : Kind.ToString();
}

/// <summary>A grant on the control plane.</summary>
public sealed class ControlGrant
{
    /// <summary>
    /// <see cref="EntityKey"/> of the "policy store" control grant. It is a virtual control
    /// resource: policy collections are reachable only through this grant.
    /// </summary>
    public const string PolicyStoreEntityKey = "DataAccessPolicyStore";

    /// <summary>
    /// A key identifying this grant; distinct grants must have distinct names (compared
    /// case-insensitively).
    /// </summary>
    public string? Name { get; set; }

    /// <summary>Registry key of the registered resource this grant operates on.</summary>
    public string? EntityKey { get; set; }

    /// <summary>
    /// The actions the control plane may perform on <see cref="EntityKey"/>. Empty/missing → invalid.
    /// <list type="bullet">
    /// <item><see cref="DataAction.Delete"/> — requires <see cref="AllowDelete"/>, except on the
    /// policy store.</item>
    /// <item><see cref="DataAction.Restore"/> — not a control action; listing it is rejected by
    /// validation.</item>
    /// </list>
    /// The policy store grant must list exactly Read, Create, Update and Delete.
    /// </summary>
    public IList<DataAction> Actions { get; set; } = new List<DataAction>();

    /// <summary>How the tenant is derived. Must be stated (<see cref="ControlTenantKind.Unspecified"/> is invalid).</summary>
    public ControlTenantMode? TenantMode { get; set; }

    /// <summary>Why this grant exists.</summary>
    public string? Purpose { get; set; }

    /// <summary>
    /// Allow replacement creates. Requires <see cref="DataAction.Update"/> in <see cref="Actions"/>.
    /// </summary>
    public bool AllowReplace { get; set; }

    /// <summary>
    /// Allow the store's hard delete. Required whenever <see cref="DataAction.Delete"/> is listed,
    /// except on the policy store; validation rejects a set flag when <c>Delete</c> is not listed.
    /// </summary>
    public bool AllowDelete { get; set; }

    /// <summary>Return soft-deleted rows too.</summary>
    public bool IncludeSoftDeleted { get; set; }

    /// <summary>
    /// Optional read projection. Validation: non-empty concrete element names (no <c>$</c>
    /// prefix, wildcard or padding) without duplicates; omit it for whole documents.
    /// </summary>
    public IList<string>? ReadFields { get; set; }

    /// <summary>
    /// Hard page cap (1..100 000).
    /// </summary>
    public int MaxReadResults { get; set; } = 1000;

    /// <summary>Whether this grant is the policy store grant.</summary>
    public bool IsPolicyStore =>
        string.Equals(EntityKey, PolicyStoreEntityKey, StringComparison.Ordinal);

    /// <summary>
    /// Copies lists so edits to the clone do not alter the source; TenantMode is shared since it is
    /// immutable. A null Actions stays null.
    /// </summary>
    internal ControlGrant Clone() => new ControlGrant
    {
        Name = Name,
        EntityKey = EntityKey,
        Actions = Actions?.ToList()!,
        TenantMode = TenantMode,
        Purpose = Purpose,
        AllowReplace = AllowReplace,
        AllowDelete = AllowDelete,
        IncludeSoftDeleted = IncludeSoftDeleted,
        ReadFields = ReadFields?.ToList(),
        MaxReadResults = MaxReadResults,
    };
}
