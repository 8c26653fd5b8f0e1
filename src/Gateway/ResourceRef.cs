using MongoDB.Bson;

namespace ObvaRen.Data.Authorization.Gateway;

/// <summary>
/// What an operation names as its resource: an entity type, optionally a collection name, and
/// optionally a tenant other than the actor's. The registry resolves it (see
/// <see cref="ManifestResourceRegistry.TryResolve"/>); an untyped reference resolves by collection.
/// </summary>
public sealed class ResourceRef
{
    public ResourceRef(Type entityType, string? collectionName, string? tenantOverride = null, bool isPlural = false)
    {
        EntityType = entityType ?? throw new ArgumentNullException(nameof(entityType));
        CollectionName = collectionName;
        TenantOverride = tenantOverride;
        IsPlural = isPlural;
    }

    public Type EntityType { get; }
    public string? CollectionName { get; }
    public string? TenantOverride { get; }

    /// <summary>Whether the operation reads or writes many rows.</summary>
    public bool IsPlural { get; }

    public static ResourceRef For<T>(string? collectionName = null, string? tenantOverride = null, bool isPlural = false)
        => new(typeof(T), collectionName, tenantOverride, isPlural);

    /// <summary>An untyped (<see cref="BsonDocument"/>) resource named by its collection.</summary>
    public static ResourceRef ForCollection(string collectionName, string? tenantOverride = null, bool isPlural = false)
        => new(typeof(BsonDocument), collectionName, tenantOverride, isPlural);
}
