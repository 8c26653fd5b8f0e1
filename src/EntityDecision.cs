/*
 * Carries an allow or deny verdict with a deny code and optional detail. Allow pairs true with
 * DenyCode.None, while Deny always sets Allowed to false for whatever code it is given.
 */
namespace ObvaRen.Data.Authorization;

/// <summary>Outcome of an entity-level access check.</summary>
public sealed class EntityDecision
{
    public EntityDecision(bool allowed, DenyCode code, string? detail = null)
    {
        Allowed = allowed;
        Code = code;
        Detail = detail;
    }

    public bool Allowed { get; }
    public DenyCode Code { get; }
    public string? Detail { get; }

    public static EntityDecision Allow() => new(true, DenyCode.None);

    public static EntityDecision Deny(DenyCode code, string? detail = null) => new(false, code, detail);
}
