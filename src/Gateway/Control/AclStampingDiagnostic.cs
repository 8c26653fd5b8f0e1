namespace ObvaRen.Data.Authorization.Gateway.Control;

using System.Collections.Generic;

/// <summary>
/// One ACL stamping event: tenant, entity, actor, and the entity's own
/// diagnostic messages.
/// </summary>
public sealed class AclStampingDiagnostic
{
    /// <summary>
    /// Messages is stored as given, not copied, so the caller should not change the list after
    /// reporting.
    /// </summary>
    public AclStampingDiagnostic(string tenantId, string entityName, string userId,
        IReadOnlyList<string> messages)
    {
        TenantId = tenantId;
        EntityName = entityName;
        UserId = userId;
        Messages = messages;
    }

    public string TenantId { get; }
    public string EntityName { get; }
    public string UserId { get; }
    public IReadOnlyList<string> Messages { get; }
}
