using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ObvaRen.Data.Authorization;

/// <summary>Validated <c>FieldPath</c> and entity model.</summary>
public interface IEntitySchema
{
    /// <summary>Runtime type of the bound collection entity.</summary>
    System.Type? ClrType { get; }
    /// <summary>
    /// The key that identifies the bound entity.
    /// </summary>
    string EntityKey { get; }

    /// <summary>The schema's field nodes.</summary>
    System.Collections.Generic.IReadOnlyCollection<FieldNode> Nodes { get; }

    /// <summary>Resolves the node for a path.</summary>
    bool TryResolve(FieldPath path, out FieldNode node);

    /// <summary>Every leaf under a path prefix.</summary>
    System.Collections.Generic.IReadOnlyCollection<FieldNode> LeavesUnder(FieldPath path);
}

/// <summary>Administrative store for policy rules and their active versions.</summary>
public interface IPolicyAdminStore
{
    Task<InsertRulesResult> InsertRulesAsync(IReadOnlyList<PolicyRule> rules, ChangeAttribution attribution, CancellationToken ct = default);
    Task<IReadOnlyList<PolicyRule>> FindByBatchAsync(string importBatchId, CancellationToken ct = default);
    Task<IReadOnlyList<PolicyRule>> FindByUniqueKeysAsync(IReadOnlyList<string> uniqueKeys, CancellationToken ct = default);
    /// <summary>
    /// Replaces a rule only when the stored content hash matches the expected one, and returns
    /// whether it did.
    /// </summary>
    Task<bool> UpdateRuleConditionalAsync(string uniqueKey, string expectedContentHash, PolicyRule replacement, ChangeAttribution attribution, CancellationToken ct = default);
    Task<ExactDeleteResult> DeleteExactAsync(IReadOnlyList<ExactDeleteRequest> requests, CancellationToken ct = default);
    Task ActivateVersionAsync(string tenantId, string policyScope, int version, ChangeAttribution attribution, CancellationToken ct = default);
    /// <summary>
    /// Returns null when the tenant and scope have no active version.
    /// </summary>
    Task<int?> GetActiveVersionAsync(string tenantId, string policyScope, CancellationToken ct = default);
}

/// <summary>Loads the active policy of a tenant and scope.</summary>
public interface IPolicySnapshotLoader
{
    Task<PolicyPointer> GetPointerAsync(string tenantId, string policyScope, CancellationToken ct = default);
    Task<LoadedPolicy> LoadActiveAsync(string tenantId, string policyScope, CancellationToken ct = default);
}

/// <summary>Provides policy snapshots per tenant and scope.</summary>
public interface IPolicySnapshotProvider
{
    Task<PolicySnapshot> GetSnapshotAsync(string tenantId, string policyScope, CancellationToken cancellationToken = default);
    /// <summary>
    /// A null scope is allowed here; what it clears depends on the implementation.
    /// </summary>
    void Invalidate(string tenantId, string policyScope = null);
}

/// <summary>Deactivates an active policy version.</summary>
public interface IPolicyVersionPointerAdmin
{
    /// <summary>
    /// Deactivates only when the active version still equals expectedVersion, and returns whether
    /// it did.
    /// </summary>
    Task<bool> DeactivateVersionIfActiveAsync(string tenantId, string policyScope, int expectedVersion, ChangeAttribution attribution, CancellationToken ct = default);
}

/// <summary>Why a plan / operation was denied.</summary>
public enum DenyCode
{
    /// <summary>
    /// The numbers are set explicitly, so existing values must not be renumbered.
    /// </summary>
    None = 0,
    NoActor = 1,
    TenantNotPermitted = 2,
    UnknownResource = 3,
    NoApplicablePolicy = 4,
    ExplicitFalse = 5,
    FieldNotPermitted = 6,
    ProtectedMetadata = 7,
    UnsupportedOperation = 8,
    InvalidPlan = 9,
    RowAclDenied = 10,
    PolicyUnavailable = 11,
    CapabilityRequired = 12
}

/// <summary>Data actions answered by the policy and ACL layers.</summary>
public enum DataAction { Read, Create, Update, Delete, Restore, Project }

/// <summary>Which layer produced the outcome.</summary>
public enum PolicyLayer
{
    /// <summary>
    /// The numbers are set explicitly and should not be changed.
    /// </summary>
    Entity = 0,
    Field = 1
}

/// <summary>The closed leaf-kind vocabulary of schema fields.</summary>
public enum FieldKind
{
    Scalar,
    Object,
    Array,
    Dictionary,
    Opaque
}
