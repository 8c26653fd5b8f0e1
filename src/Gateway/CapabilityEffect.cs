namespace ObvaRen.Data.Authorization.Gateway;

using System.Linq;

/// <summary>
/// The effective waiver contribution of the calling request's ambient capability
/// for one tenant. A grant is tenant-wide, NOT entity-generic: CapabilityGrant
/// carries no collection or policy scope, so tenant + EntityKey is the specific
/// authority. Each action bit is waived only when the same capability grants BOTH
/// (waivers imply a grant). Same-tenant only: a target tenant outside the badge's
/// allow-list contributes NO waiver bits.
/// </summary>
internal sealed class CapabilityEffect
{
  /// <summary>
  /// Mask 0: no grants, no waivers, no maintenance.
  /// </summary>
  public static readonly CapabilityEffect None = new(null, null, 0, 0, 0);

  private readonly int _granted;
  private readonly int _rowWaived;
  private readonly int _fieldWaived;
  private readonly bool _aclMaintenance;

  private CapabilityEffect(string? name, string? purpose, int granted, int rowWaived, int fieldWaived,
                           bool aclMaintenance = false)
  {
    Name = name;
    Purpose = purpose;
    _granted = granted;
    _rowWaived = rowWaived;
    _fieldWaived = fieldWaived;
    _aclMaintenance = aclMaintenance;
  }

  public string? Name { get; }
  public string? Purpose { get; }

  /// <summary>Full decision identity, INCLUDING AllowAclMaintenance so the two
  /// otherwise-equal badges cannot share a cached row-ACL verdict: a
  /// maintenance badge must never inherit a non-maintenance cached denial (or
  /// the reverse) for the same snapshot/actor/tenant/scope/entity.</summary>
  public int Mask => _granted | (_rowWaived << 5) | (_fieldWaived << 10)
                     | (_aclMaintenance ? (1 << 15) : 0);
  public bool AllowsAclMaintenance => _aclMaintenance;

  public bool Grants(DataAction action) => (_granted & Bit(action)) != 0;
  public bool WaivesRowAcl(DataAction action) => (_rowWaived & Bit(action)) != 0;
  public bool WaivesFieldPolicy(DataAction action) => (_fieldWaived & Bit(action)) != 0;

  public ISet<DataAction> RowAclWaivedSet() => ToSet(_rowWaived);
  public ISet<DataAction> FieldPolicyWaivedSet() => ToSet(_fieldWaived);

  /// <summary>
  /// Undefined action values contribute no bits (never a forged cache key), so
  /// strict capabilities still fail closed.
  /// </summary>
  public static CapabilityEffect For(ActiveCapability? active, string tenant,
                                     string? actorTenant, string? entityKey, GatewayOptions options)
  {
    var cap = active?.Capability;
    if (cap == null) return None;
    var purpose = active!.Purpose;

    // An uncovered tenant keeps the badge name and purpose for auditing but contributes mask 0.
    if (!CoversTenant(cap, tenant, actorTenant, options))
      return new CapabilityEffect(cap.Name, purpose, 0, 0, 0);

    int granted = 0, rowWaived = 0, fieldWaived = 0;
    bool aclMaintenance = false;
    // Without an entity key no grant can match, so the effect grants nothing.
    if (cap.Grants != null && entityKey != null)
    {
      foreach (var grant in cap.Grants)
      {
        // Entity keys match exactly by ordinal comparison; a null grant or action list is skipped.
        if (grant == null || !string.Equals(grant.EntityKey, entityKey, StringComparison.Ordinal) ||
            grant.Actions == null) continue;
        foreach (var action in grant.Actions)
        {
          if (!IsDefined(action)) continue;
          int bit = Bit(action);
          granted |= bit;
          // Waiver bits are set only alongside the granted bit, so a waiver never exists without
          // its grant.
          if (grant.WaiveRowAcl) rowWaived |= bit;
          if (grant.WaiveFieldPolicy) fieldWaived |= bit;
        }
        // The ACL-maintenance switch rides the same grant document but waives
        // nothing; it requires the grant to include Update.
        if (grant.AllowAclMaintenance && grant.Actions.Contains(DataAction.Update))
          aclMaintenance = true;
      }
    }
    return new CapabilityEffect(cap.Name, purpose, granted, rowWaived, fieldWaived, aclMaintenance);
  }

  /// <summary>
  /// Covered when the badge has no allow-list and the tenant is the actor's, or the allow-list
  /// names the tenant and, cross-tenant, any ambient list does too.
  /// </summary>
  public static bool CoversTenant(DataCapability? cap, string tenant, string? actorTenant,
                                  GatewayOptions options)
  {
    if (cap == null || string.IsNullOrEmpty(tenant)) return false;
    var sameTenant = string.Equals(tenant, actorTenant, StringComparison.Ordinal);
    if (cap.AllowedTenants == null) return sameTenant; // null = actor tenant only
    if (!cap.AllowedTenants.Contains(tenant, StringComparer.Ordinal)) return false;
    if (!sameTenant && options?.AllowedServiceTenants != null &&
        !options.AllowedServiceTenants.Contains(tenant, StringComparer.Ordinal)) return false;
    return true;
  }

  /// <summary>
  /// Limits shifts to 0–4 so every bit fits in the 5-bit fields that Mask packs.
  /// </summary>
  private static bool IsDefined(DataAction a) =>
    (int)a >= 0 && (int)a <= 4;
  private static int Bit(DataAction a) => IsDefined(a) ? 1 << (int)a : 0;

  private static ISet<DataAction> ToSet(int mask)
  {
    var set = new HashSet<DataAction>();
    foreach (DataAction a in Enum.GetValues(typeof(DataAction)))
      if ((mask & Bit(a)) != 0) set.Add(a);
    return set;
  }
}
