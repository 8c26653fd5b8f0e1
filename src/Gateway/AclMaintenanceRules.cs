using System;
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Driver;

namespace ObvaRen.Data.Authorization.Gateway;

/// <summary>One requested ACL edit (closed vocabulary — never a client-defined update document).</summary>
public sealed class AclEdit
{
    /// <summary>
    /// Values are copied into a read-only list, so later changes to the caller's sequence do not
    /// alter the edit.
    /// </summary>
    public AclEdit(AclField field, AclEditKind kind, IEnumerable<string> values)
    {
        if (values == null)
        {
            throw new ArgumentNullException(nameof(values));
        }

        Field = field;
        Kind = kind;
        Values = new List<string>(values).AsReadOnly();
    }

    public AclField Field { get; }
    public AclEditKind Kind { get; }
    public IReadOnlyList<string> Values { get; }

    /// <summary>The document field name (all maintainable fields are top-level arrays).</summary>
    public string FieldName => AclMaintenanceRules.ElementName(Field);

    /// <summary>
    /// Add and Remove reject a null array, while Replace treats null as an empty list.
    /// </summary>
    public static AclEdit Add(AclField field, params string[] values) => new AclEdit(field, AclEditKind.Add, values ?? throw new ArgumentNullException(nameof(values)));

    public static AclEdit Remove(AclField field, params string[] values) => new AclEdit(field, AclEditKind.Remove, values ?? throw new ArgumentNullException(nameof(values)));

    /// <summary>
    /// A null Replace means replacing the list with an empty one.
    /// </summary>
    public static AclEdit Replace(AclField field, params string[] values) => new AclEdit(field, AclEditKind.Replace, values ?? Array.Empty<string>());
}

/// <summary>
/// A closed-vocabulary ACL maintenance request: a caller-owned document filter plus the
/// edits to apply to the matched documents.
/// </summary>
public sealed class AclMaintenanceRequest
{
    private readonly BsonDocument _filter;

    public AclMaintenanceRequest(ResourceRef resource, BsonDocument? filter, IEnumerable<AclEdit> edits, string reason)
    {
        Resource = resource ?? throw new ArgumentNullException(nameof(resource));
        // A null filter becomes an empty document; the deep copy keeps the caller's later changes
        // from reaching the stored filter.
        _filter = filter == null ? new BsonDocument() : (BsonDocument)filter.DeepClone();
        Edits = new List<AclEdit>(edits ?? throw new ArgumentNullException(nameof(edits))).AsReadOnly();
        Reason = reason;
    }

    /// <summary>Whether applying the request also stamps the last-update date (on by default).</summary>
    public bool StampLastUpdate { get; set; } = true;

    /// <summary>Builds from the same strongly-typed <see cref="FilterDefinition{T}"/> a query admitted.</summary>
    public static AclMaintenanceRequest For<T>(ResourceRef resource, FilterDefinition<T>? filter, IEnumerable<AclEdit> edits, string reason) =>
        new AclMaintenanceRequest(resource, filter == null ? null : WriteSupport.RenderFilter(filter), edits, reason);

    public ResourceRef Resource { get; }
    /// <summary>Caller-owned authorization filter (defensive deep copy on every read).</summary>
    public BsonDocument Filter => (BsonDocument)_filter.DeepClone();
    public IReadOnlyList<AclEdit> Edits { get; }
    /// <summary>Audit reason.</summary>
    public string? Reason { get; }
}

/// <summary>The adapter's observable outcome of an applied maintenance request.</summary>
public sealed class AclMaintenanceOutcome
{
    public AclMaintenanceOutcome(long matched, long modified, long skipped)
    {
        Matched = matched;
        Modified = modified;
        Skipped = skipped;
    }

    public long Matched { get; }
    public long Modified { get; }
    public long Skipped { get; }
}

/// <summary>The closed maintenance vocabulary, shared by the gateway and adapters.</summary>
public static class AclMaintenanceRules
{
    /// <summary>
    /// Limits used by the gateway and adapters, not checked by the request types here.
    /// </summary>
    public const int MaxReasonLength = 200;
    public const int MaxEdits = 8;
    public const int MaxValuesPerEdit = 100;
    public const int MaxValueLength = 256;

    /// <summary>
    /// Unmapped enum values throw instead of producing a field name, keeping the editable set
    /// closed to these six arrays.
    /// </summary>
    public static string ElementName(AclField field) => field switch
    {
        AclField.RolesAllowedToRead => "RolesAllowedToRead",
        AclField.IdsAllowedToRead => "IdsAllowedToRead",
        AclField.RolesAllowedToUpdate => "RolesAllowedToUpdate",
        AclField.IdsAllowedToUpdate => "IdsAllowedToUpdate",
        AclField.RolesAllowedToDelete => "RolesAllowedToDelete",
        AclField.IdsAllowedToDelete => "IdsAllowedToDelete",
        _ => throw new ArgumentOutOfRangeException(nameof(field), field, "Not a maintainable ACL field (RolesAllowedToWrite/IdsAllowedToWrite are discarded)."),
    };
}
