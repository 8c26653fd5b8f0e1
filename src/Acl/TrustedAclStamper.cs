using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace ObvaRen.Data.Authorization.Acl;

/// <summary>
/// The server-owned, TRUSTED ACL computation: the six decision-field values are derived from
/// the permission settings tokens, policy extras and the entity identities of the token
/// context. Client-supplied ACL values that differ from the trusted result are rejected.
/// </summary>
public sealed class TrustedAclStamper
{
    /// <summary>
    /// This interpreter resolves settings tokens into role names and ids.
    /// </summary>
    private readonly AclTokenInterpreter _interpreter;

    public TrustedAclStamper(AclTokenInterpreter? interpreter = null)
        => _interpreter = interpreter ?? AclTokenInterpreter.Default;

    /// <summary>Derive the trusted six-value stamp for one write.</summary>
    public AclStamp Stamp(AclStampRequest request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        // A missing context is a caller error and throws ArgumentException. Missing settings are a
        // policy denial instead and throw DataAccessDeniedException.
        var ctx = request.Context ?? throw new ArgumentException("A token context is required.", nameof(request));
        var settings = request.Settings ?? throw new DataAccessDeniedException(
            DenyCode.NoApplicablePolicy,
            "Row level security default permission settings are missing for entity '" + (request.EntityName ?? "?") + "'.",
            request.EntityName, null);

        var diagnostics = new List<string>();

        // ---- roles: settings tokens + policy extras ----
        var rolesRead = Roles(settings.RolesAllowedToRead, request.ExtraRolesAllowedToRead, ctx);
        // Lists may hold duplicates and blanks at this point. The AclStamp constructor removes
        // them at the end.
        var rolesUpdate = Roles(settings.RolesAllowedToUpdate, request.ExtraRolesAllowedToUpdate, ctx);
        var rolesDelete = Roles(settings.RolesAllowedToDelete, request.ExtraRolesAllowedToDelete, ctx);

        // ---- ids: settings tokens + policy extras ----
        var idsRead = Ids(settings.IdsAllowedToRead, request.ExtraIdsAllowedToRead, ctx);
        var idsUpdate = Ids(settings.IdsAllowedToUpdate, request.ExtraIdsAllowedToUpdate, ctx);
        var idsDelete = Ids(settings.IdsAllowedToDelete, request.ExtraIdsAllowedToDelete, ctx);

        // ---- entity's own user identities: granted Read (and Update when requested),
        // together with the entity's CreatedBy ----
        var entityUsers = EntityUsers(settings, ctx, diagnostics);
        // CreatedBy is added to the read ids only when at least one entity user resolved. If none
        // resolved, the creator is not added from this step.
        if (entityUsers.Count > 0)
        {
            idsRead.AddRange(entityUsers);
            if (request.PersonUsersCanUpdate) idsUpdate.AddRange(entityUsers);
            // ctx.CreatedBy may be null or blank. The AclStamp cleanup drops it in that case.
            idsRead.Add(ctx.CreatedBy);
        }

        // ---- additional person identities resolved to user ids ----
        var additional = (request.AdditionalPersonIds ?? [])
            .Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.Ordinal).ToList();
        // Resolution is skipped when there are no ids, so an empty request never calls the
        // adapter.
        if (additional.Count > 0)
        {
            var resolved = Resolve(ctx, additional, diagnostics);
            if (resolved.Count > 0)
            {
                idsRead.AddRange(resolved);
                if (request.AdditionalPersonsCanUpdate) idsUpdate.AddRange(resolved);
                idsRead.Add(ctx.CreatedBy);
            }
        }

        // Diagnostics travel inside the stamp, so a failed resolution shows up without failing the
        // write.
        return new AclStamp(rolesRead, idsRead, rolesUpdate, idsUpdate, rolesDelete, idsDelete, diagnostics);
    }

    /// <summary>Compare the client-supplied document ACL values to the trusted result:
    /// every decision field present with a non-null, non-empty value that differs from the
    /// trusted values (compared as a distinct, case-sensitive ordinal set — same set in any order
    /// and multiplicity is equal; non-string entries or non-array values always differ) is a
    /// conflict. Absent, null and empty-array fields are not conflicts.</summary>
    public static IReadOnlyList<string> FindClientConflicts(BsonDocument clientDocument, AclStamp trusted)
    {
        if (clientDocument == null) throw new ArgumentNullException(nameof(clientDocument));
        if (trusted == null) throw new ArgumentNullException(nameof(trusted));
        var conflicts = new List<string>();
        foreach (var field in AclFields.DecisionFields)
        {
            // An absent field or a null value is not a conflict. The client may leave ACL fields
            // out and let the trusted result stand.
            if (!clientDocument.TryGetValue(field, out var value) || value.IsBsonNull) continue;
            if (value.IsBsonArray && value.AsBsonArray.Count == 0) continue; // effective-empty = absent
            var stamped = trusted.ValuesFor(field);
            // The values are compared as ordinal sets. For example, client ["a","a","b"] matches
            // stamped ["b","a"], but ["A"] does not match ["a"].
            if (stamped != null && value.IsBsonArray && value.AsBsonArray.All(e => e.IsString)
                && new HashSet<string>(value.AsBsonArray.Select(e => e.AsString), StringComparer.Ordinal).SetEquals(stamped))
                continue; // content-equal
            // A non-array value or an array with a non-string entry always ends up here as a
            // conflict.
            conflicts.Add(field);
        }
        return conflicts;
    }

    /// <summary>Client ACL conflict rejection based on <see cref="FindClientConflicts"/>: any
    /// conflicting field throws <see cref="DataAccessDeniedException"/> with
    /// <see cref="DenyCode.ProtectedMetadata"/>.</summary>
    public static void RejectClientSuppliedAcl(BsonDocument clientDocument, AclStamp trusted, string? resource = null)
    {
        // All conflicting fields are named in a single exception rather than stopping at the first
        // one.
        var conflicts = FindClientConflicts(clientDocument, trusted);
        if (conflicts.Count > 0)
            throw new DataAccessDeniedException(
                DenyCode.ProtectedMetadata,
                "Client-supplied document ACL values differ from the trusted result: "
                + string.Join(", ", conflicts) + ".",
                resource, conflicts);
    }

    /// <summary>The same conflict rejection for client ACL values already captured as a stamp.</summary>
    public static void RejectClientSuppliedAcl(AclStamp client, AclStamp trusted, string? resource = null)
    {
        if (client == null) throw new ArgumentNullException(nameof(client));
        // The client stamp was already cleaned, so its blank entries and duplicates do not count
        // toward a conflict.
        RejectClientSuppliedAcl(client.ToBsonDocument(), trusted, resource);
    }

    /// <summary>
    /// Settings tokens come first and extras follow. Extras are added as given, with no token
    /// interpretation.
    /// </summary>
    private List<string> Roles(string[] tokens, IEnumerable<string>? extras, IAclTokenContext ctx)
    {
        var list = new List<string>();
        foreach (var token in tokens ?? [])
            list.AddRange(_interpreter.InterpretRoles(token, ctx));
        if (extras != null) list.AddRange(extras);
        return list;
    }

    private List<string> Ids(string[] tokens, IEnumerable<string>? extras, IAclTokenContext ctx)
    {
        var list = new List<string>();
        foreach (var token in tokens ?? [])
            list.AddRange(_interpreter.InterpretIds(token, ctx));
        if (extras != null) list.AddRange(extras);
        return list;
    }

    /// <summary>The entity's own user identities: its user id when the entity declares a userid
    /// property; otherwise, selected by the read-id settings tokens, the entity person id or the
    /// entity recipients, resolved to user ids.</summary>
    private static List<string> EntityUsers(AclPermissionSettings settings, IAclTokenContext ctx, List<string> diagnostics)
    {
        // A userid property on the entity takes precedence, and the person and recipient tokens
        // are then ignored.
        if (ctx.EntityHasUserIdProperty)
            return string.IsNullOrEmpty(ctx.EntityUserId) ? new List<string>() : new List<string> { ctx.EntityUserId };

        var read = settings.IdsAllowedToRead ?? [];
        List<string> personIds;
        // Person takes precedence over Recipients. When both token kinds are present, only the
        // person id is used.
        if (read.Any(t => AclTokenInterpreter.Classify(t, true) == AclTokenKind.Person))
            personIds = string.IsNullOrEmpty(ctx.EntityPersonId) ? new List<string>() : new List<string> { ctx.EntityPersonId };
        else if (read.Any(t => AclTokenInterpreter.Classify(t, true) == AclTokenKind.Recipients))
            personIds = (ctx.EntityRecipients ?? Array.Empty<string>())
                .Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.Ordinal).ToList();
        else
            personIds = new List<string>();

        // An empty person list never reaches the resolver, so no adapter call is made and no
        // diagnostic is recorded.
        return personIds.Count != 0 ? Resolve(ctx, personIds, diagnostics) : new List<string>();
    }

    /// <summary>Resolve person identities to user ids; a resolution FAULT fails closed WITH a
    /// diagnostic (grant nothing extra).</summary>
    private static List<string> Resolve(IAclTokenContext ctx, List<string> personIds, List<string> diagnostics)
    {
        try
        {
            // A null result from the adapter is treated as empty. Blank ids and duplicate ids are
            // removed.
            var users = ctx.ResolveUserIds(personIds);
            return (users ?? Array.Empty<string>()).Where(u => !string.IsNullOrWhiteSpace(u))
                                                   .Distinct(StringComparer.Ordinal).ToList();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only the exception type name is recorded, not its message.
            diagnostics.Add("PersonResolutionFailed: " + ex.GetType().Name
                            + " - no person users were granted access.");
            return new List<string>();
        }
    }
}
