using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ObvaRen.Data.Authorization;

/// <summary>
/// One persisted authorization row.
/// Tri-state booleans: true = grant, false = explicit stored false (does not grant),
/// null = not applicable.
/// </summary>
public sealed class PolicyRule
{
    public string? TenantId { get; set; }
    public string? PolicyScope { get; set; }
    public string? RoleId { get; set; }
    public string? RoleKey { get; set; }
    public string? EntityKey { get; set; }
    public string? CollectionName { get; set; }
    public PolicyLayer Scope { get; set; }
    public string? FieldPath { get; set; }
    public string? FieldClassId { get; set; }
    public bool? CanRead { get; set; }
    public bool? CanCreate { get; set; }
    public bool? CanUpdate { get; set; }
    public bool? CanDelete { get; set; }
    public bool Enabled { get; set; }
    public int PolicyVersion { get; set; }

    // Attribution metadata.
    public string? ChangedBy { get; set; }
    public DateTime ChangedAtUtc { get; set; }
    public string? ChangeReason { get; set; }
    public string? ImportBatchId { get; set; }

    public bool? CanRestore { get; set; }

    /// <summary>
    /// Stable uniqueness key:
    /// TenantId|PolicyScope|PolicyVersion|Role|EntityKey|Scope|FieldPathOrClassId.
    /// </summary>
    public string UniqueKey()
    {
        const string sep = "|";
        // Neither RoleId nor CollectionName is in the key; both are in ContentHash, so a changed
        // role id surfaces as a conflict under the same key.
        var fields = new[]
        {
            TenantId ?? "",
            PolicyScope ?? "",
            PolicyVersion.ToString(CultureInfo.InvariantCulture),
            RoleKey ?? "",
            EntityKey ?? "",
            string.IsNullOrEmpty(FieldClassId) ? Scope.ToString() : $"{Scope}:Class",
            string.IsNullOrEmpty(FieldClassId) ? (FieldPath ?? "") : FieldClassId!
        };
        // Parts are not escaped, so a '|' inside a value can make two different rows share a key.
        return string.Join(sep, fields);
    }

    /// <summary>
    /// Content hash over every logical row of the policy tuple.
    /// Excludes actor/timestamp/reason/import_batch_id — those carry attribution metadata
    /// only and must not produce a "changed" conflict.
    /// </summary>
    public string ContentHash()
    {
        // Three states are kept apart: a stored false ("F") hashes differently from null ("-").
        static string Tri(bool? v) => v.HasValue ? (v.Value ? "T" : "F") : "-";
        // The unit separator U+001F joins the parts, which keeps them apart unless a value itself
        // contains that character.
        var raw = string.Join(
            "\u001F",
            UniqueKey(),
            RoleId ?? "",
            CollectionName ?? "",
            Tri(CanRead), Tri(CanCreate), Tri(CanUpdate), Tri(CanDelete), Tri(CanRestore),
            Enabled ? "E" : "D");
        using var sha = SHA256.Create();
        // This gives 64 lowercase hex characters from the 32-byte SHA-256 digest.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }
}
