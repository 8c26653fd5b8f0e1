/*
 * Holds one touched field's normalized path, its kind, an optional BSON type name and a
 * protected-metadata flag, all set once in the constructor.
 */
namespace ObvaRen.Data.Authorization;

/// <summary>A field touched by an operation, with its classification.</summary>
public sealed class FieldNode
{
    public FieldNode(FieldPath path, FieldKind kind, string? bsonType = null, bool isProtectedMetadata = false)
    {
        Path = path;
        Kind = kind;
        BsonType = bsonType;
        IsProtectedMetadata = isProtectedMetadata;
    }

    public FieldPath Path { get; }
    public FieldKind Kind { get; }
    public string? BsonType { get; }
    public bool IsProtectedMetadata { get; }
}
