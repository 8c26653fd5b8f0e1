using MongoDB.Driver;

namespace ObvaRen.Data.Authorization.Gateway;

/// <summary>
/// The tenant's database on one MongoDB client, named from the tenant id by the host.
/// </summary>
internal sealed class MongoDatabaseResolver : IDatabaseResolver
{
    private readonly IMongoClient _client;
    private readonly Func<string, string> _databaseName;

    public MongoDatabaseResolver(IMongoClient client, Func<string, string> databaseName)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _databaseName = databaseName ?? throw new ArgumentNullException(nameof(databaseName));
    }

    public IMongoDatabase GetDatabase(string tenantId) => _client.GetDatabase(_databaseName(tenantId));
}
