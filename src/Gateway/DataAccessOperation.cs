using MongoDB.Driver;
using ObvaRen.Data.Authorization.Analysis;

namespace ObvaRen.Data.Authorization.Gateway;

/// <summary>
/// One gated data operation. The executor resolves its resource and authorizes its action, then
/// runs it against the bound context.
/// </summary>
public abstract class DataAccessOperation<TResult>
{
    /// <summary>The operation kind recorded in the audit trail; the type name without arity.</summary>
    public virtual string Kind
    {
        get
        {
            var name = GetType().Name;
            var tick = name.IndexOf('`');
            return tick < 0 ? name : name.Substring(0, tick);
        }
    }

    /// <summary>The resource the operation works on.</summary>
    public abstract ResourceRef Resource { get; }

    /// <summary>The entity action the operation needs.</summary>
    public abstract DataAction Action { get; }

    /// <summary>The declared purpose, recorded in the audit trail.</summary>
    public string? Purpose { get; set; }

    internal abstract Task<TResult> ExecuteAsync(OperationContext context, CancellationToken cancellationToken);
}

/// <summary>The bound frame one operation runs in.</summary>
internal sealed class OperationContext
{
    private readonly IMongoDatabase _database;

    public OperationContext(ActorContext actor, ResolvedResource resource, RegisteredResource registered,
        IMongoDatabase database, IResourceResolver? resources, IClientSessionHandle? session,
        GatewayExecutionInfo execution)
    {
        Actor = actor;
        Resource = resource;
        Registered = registered;
        _database = database;
        Resources = resources;
        Session = session;
        Execution = execution;
    }

    public ActorContext Actor { get; }
    public ResolvedResource Resource { get; }
    public RegisteredResource Registered { get; }
    public IResourceResolver? Resources { get; }
    public IClientSessionHandle? Session { get; }
    public GatewayExecutionInfo Execution { get; }

    /// <summary>The registered collection in the tenant's database.</summary>
    public IMongoCollection<T> Collection<T>() => _database.GetCollection<T>(Registered.CollectionName);

    public bool FieldPolicyWaived(DataAction action) => Execution.FieldPolicyWaivedFor?.Contains(action) == true;

    public bool RowAclWaived(DataAction action) => Execution.RowAclWaivedFor?.Contains(action) == true;
}

/// <summary>What the executor decided for one call: capability, purpose and waivers.</summary>
internal sealed class GatewayExecutionInfo
{
    public string? CapabilityName { get; set; }
    public string? Purpose { get; set; }
    public ISet<DataAction> RowAclWaivedFor { get; set; } = new HashSet<DataAction>();
    public ISet<DataAction> FieldPolicyWaivedFor { get; set; } = new HashSet<DataAction>();
    public string CorrelationId { get; set; } = string.Empty;
}
