/*
 * Names a field class, a list of field strings, for one tenant, policy scope, version and entity,
 * and builds its pipe-joined unique key.
 */
using System.Globalization;

namespace ObvaRen.Data.Authorization;

public sealed class PolicyFieldClass
{
    public PolicyFieldClass(
        string tenantId,
        string policyScope,
        int policyVersion,
        string entityKey,
        string classId,
        IReadOnlyList<string> fields)
    {
        TenantId = tenantId;
        PolicyScope = policyScope;
        PolicyVersion = policyVersion;
        EntityKey = entityKey;
        ClassId = classId;
        // A null field list becomes an empty array, so Fields is never null.
        Fields = fields ?? Array.Empty<string>();
    }

    public string TenantId { get; }
    public string PolicyScope { get; }
    public int PolicyVersion { get; }
    public string EntityKey { get; }
    public string ClassId { get; }
    public IReadOnlyList<string> Fields { get; }

    /// <summary>
    /// Nulls become empty parts and the version is formatted with the invariant culture, so tenant
    /// "t1", scope "s", version 3, entity "orders" and class "pii" give "t1|s|3|orders|pii".
    /// </summary>
    public string UniqueKey() => string.Join(
        "|",
        TenantId ?? "",
        PolicyScope ?? "",
        PolicyVersion.ToString(CultureInfo.InvariantCulture),
        EntityKey ?? "",
        ClassId ?? "");
}
