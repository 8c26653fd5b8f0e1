using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace ObvaRen.Data.Authorization.Acl;

/// <summary>The caller-supplied permission settings: six name lists. Values are name TOKENS
/// resolved through <see cref="AclTokenInterpreter"/>.</summary>
public sealed class AclPermissionSettings
{
    /// <summary>
    /// Null arrays are allowed throughout and are treated as empty by the stamper.
    /// </summary>
    public string? EntityName { get; set; }
    public string[] RolesAllowedToRead { get; set; }
    public string[] IdsAllowedToRead { get; set; }
    public string[] RolesAllowedToUpdate { get; set; }
    public string[] IdsAllowedToUpdate { get; set; }
    public string[] RolesAllowedToDelete { get; set; }
    public string[] IdsAllowedToDelete { get; set; }
}

/// <summary>Everything the trusted stamper derives from — entity facts come from the
/// token context, never from the client document.</summary>
public sealed class AclStampRequest
{
    public AclPermissionSettings? Settings { get; set; }
    public IAclTokenContext? Context { get; set; }
    public string? EntityName { get; set; }

    /// <summary>Role names and ids granted beyond the settings tokens.</summary>
    public IEnumerable<string>? ExtraRolesAllowedToRead { get; set; }
    public IEnumerable<string>? ExtraRolesAllowedToUpdate { get; set; }
    public IEnumerable<string>? ExtraRolesAllowedToDelete { get; set; }
    public IEnumerable<string>? ExtraIdsAllowedToRead { get; set; }
    public IEnumerable<string>? ExtraIdsAllowedToUpdate { get; set; }
    public IEnumerable<string>? ExtraIdsAllowedToDelete { get; set; }

    /// <summary>Additional person ids resolved to user ids and granted Read; Update too only when
    /// <see cref="AdditionalPersonsCanUpdate"/> is set.</summary>
    public IEnumerable<string>? AdditionalPersonIds { get; set; }
    public bool AdditionalPersonsCanUpdate { get; set; }

    /// <summary>When set, the entity's own user identities are granted Update too. Default false.</summary>
    public bool PersonUsersCanUpdate { get; set; }
}

/// <summary>The trusted ACL result: the six decision-field values. Diagnostics carry soft
/// notes (e.g. a person-resolution failure fails closed WITH a diagnostic).</summary>
public sealed class AclStamp
{
    /// <summary>
    /// Every list is cleaned here, so each array this stamp exposes is non-null, free of blanks and
    /// free of duplicates.
    /// </summary>
    public AclStamp(IEnumerable<string>? rolesRead, IEnumerable<string>? idsRead,
                    IEnumerable<string>? rolesUpdate, IEnumerable<string>? idsUpdate,
                    IEnumerable<string>? rolesDelete, IEnumerable<string>? idsDelete,
                    IEnumerable<string>? diagnostics = null)
    {
        RolesAllowedToRead = Clean(rolesRead);
        IdsAllowedToRead = Clean(idsRead);
        RolesAllowedToUpdate = Clean(rolesUpdate);
        IdsAllowedToUpdate = Clean(idsUpdate);
        RolesAllowedToDelete = Clean(rolesDelete);
        IdsAllowedToDelete = Clean(idsDelete);
        Diagnostics = (diagnostics ?? []).ToArray();
    }

    /// <summary>Distinct, non-blank values (order preserved).</summary>
    private static string[] Clean(IEnumerable<string>? values)
        => (values ?? []).Where(v => !string.IsNullOrWhiteSpace(v))
                         .Distinct(StringComparer.Ordinal).ToArray();

    public string[] RolesAllowedToRead { get; }
    public string[] IdsAllowedToRead { get; }
    public string[] RolesAllowedToUpdate { get; }
    public string[] IdsAllowedToUpdate { get; }
    public string[] RolesAllowedToDelete { get; }
    public string[] IdsAllowedToDelete { get; }

    /// <summary>
    /// Diagnostics are copied into an array, so later changes to the list passed in do not affect
    /// this stamp.
    /// </summary>
    public IReadOnlyList<string> Diagnostics { get; }

    /// <summary>The six values for <paramref name="fieldName"/> (null for non-ACL fields).</summary>
    public string[]? ValuesFor(string fieldName) => fieldName switch
    {
        "RolesAllowedToRead" => RolesAllowedToRead,
        "IdsAllowedToRead" => IdsAllowedToRead,
        "RolesAllowedToUpdate" => RolesAllowedToUpdate,
        "IdsAllowedToUpdate" => IdsAllowedToUpdate,
        "RolesAllowedToDelete" => RolesAllowedToDelete,
        "IdsAllowedToDelete" => IdsAllowedToDelete,
        _ => null
    };

    /// <summary>The decision fields as a BSON document of string arrays.</summary>
    public BsonDocument ToBsonDocument()
    {
        // An empty list is written as an empty array, never left out. That empty array means deny,
        // not absent.
        var document = new BsonDocument();
        foreach (var field in AclFields.DecisionFields)
            document[field] = new BsonArray(ValuesFor(field));
        return document;
    }

    /// <summary>Writes the decision fields into <paramref name="document"/> and empties any
    /// discarded fields it carries.</summary>
    public void ApplyTo(BsonDocument document)
    {
        if (document == null) throw new ArgumentNullException(nameof(document));
        // Every decision field is overwritten, which replaces any value the client supplied.
        foreach (var field in AclFields.DecisionFields)
            document[field] = new BsonArray(ValuesFor(field));
        foreach (var field in AclFields.DiscardedFields)
        {
            // A discarded field is emptied only when it is present. An absent one is not added, so
            // the document does not grow new keys.
            if (document.Contains(field))
                document[field] = new BsonArray();
        }
    }

    /// <summary>A copy keeping this stamp's roles and taking the ids from <paramref name="parent"/>.</summary>
    public AclStamp WithIdsFrom(AclStamp parent)
    {
        // Roles come from this stamp and ids come from the parent. The diagnostics are kept from
        // this stamp.
        if (parent == null) throw new ArgumentNullException(nameof(parent));
        return new AclStamp(RolesAllowedToRead, parent.IdsAllowedToRead,
                            RolesAllowedToUpdate, parent.IdsAllowedToUpdate,
                            RolesAllowedToDelete, parent.IdsAllowedToDelete,
                            Diagnostics);
    }
}
