using System.Collections.Generic;

namespace ObvaRen.Data.Authorization.Acl;

/// <summary>Kinds of permission setting tokens.</summary>
public enum AclTokenKind
{
    /// <summary>
    /// The numbers are set explicitly. EntityUsers selects by Person and Recipients.
    /// </summary>
    LiteralRole = 0,
    OwnerRole = 1,
    RegexRole = 2,
    Owner = 3,
    Person = 4,
    Recipients = 5,
    UnrecognisedId = 6,
    Blank = 7
}

/// <summary>
/// The token-resolution context the TRUSTED ACL computation consumes — adapter-supplied,
/// NEVER the client document: actor identity, the entity's own CreatedBy and
/// owner/person/recipient identities, and person-to-user resolution.
/// </summary>
public interface IAclTokenContext
{
    /// <summary>The actor's user id.</summary>
    string ActorUserId { get; }

    /// <summary>The actor's role names.</summary>
    IReadOnlyCollection<string> ActorRoles { get; }

    /// <summary>The entity's own CreatedBy, added to the read ids whenever entity or additional
    /// person users are granted.</summary>
    string CreatedBy { get; }

    /// <summary>Whether the entity declares a userid property.
    /// False ⇒ the identity type follows the settings tokens.</summary>
    bool EntityHasUserIdProperty { get; }

    /// <summary>The entity's own user id.</summary>
    string? EntityUserId { get; }

    /// <summary>The entity's person id (resolved to user ids).</summary>
    string? EntityPersonId { get; }

    /// <summary>The entity's recipient person ids.</summary>
    IReadOnlyCollection<string> EntityRecipients { get; }

    /// <summary>Resolve person identities to user ids. An adapter-side fault may throw — the
    /// stamper then fails closed, grants nothing extra and records a diagnostic.</summary>
    IReadOnlyCollection<string> ResolveUserIds(IReadOnlyCollection<string> personIds);
}
