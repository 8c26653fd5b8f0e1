using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using ObvaRen.Data.Authorization.Analysis;
using ObvaRen.Data.Authorization.Gateway.Control;
using ObvaRen.Data.Authorization.Compat;

namespace ObvaRen.Data.Authorization.Gateway;

/// <summary>
/// Optional modifiers for a read: projection, sort, skip, limit and the soft-delete scope.
/// </summary>
public sealed class FindShape
{
    /// <summary>A projection, as Bson or as <c>RenderProjection&lt;T&gt;</c> output.</summary>
    public BsonDocument? Projection { get; set; }

    /// <summary>A sort, as Bson or as <c>RenderSort&lt;T&gt;</c> output.</summary>
    public BsonDocument? Sort { get; set; }

    /// <summary>Number of rows to skip.</summary>
    public int? Skip { get; set; }

    /// <summary>Maximum number of rows to return.</summary>
    public int? Limit { get; set; }

    /// <summary>How a caller-supplied soft-delete clause on the filter is treated.</summary>
    public SoftDeleteMode SoftDelete { get; set; }

    /// <summary>An explicit read-back field list, used instead of deriving one from the analysed fields.</summary>
    public IList<string>? FieldNames { get; set; }

    /// <summary>
    /// A <see cref="FindShape"/> from definition arguments; the projection and sort are rendered to Bson
    /// without a serializer.
    /// </summary>
    public static FindShape Create<T>(
        ProjectionDefinition<T>? projection = null,
        SortDefinition<T>? sort = null,
        int? skip = null,
        int? limit = null,
        SoftDeleteMode softDelete = SoftDeleteMode.Exclude,
        IEnumerable<string>? fieldNames = null)
        => new()
        {
            Projection = projection == null ? null : CAnalysisCompat.RenderProjection(projection, null, null),
            Sort = sort == null ? null : CAnalysisCompat.RenderSort(sort, null, null),
            Skip = skip,
            Limit = limit,
            SoftDelete = softDelete,
            FieldNames = fieldNames == null ? null : fieldNames.ToList()
        };

    /// <summary>A bare shape that only sets the soft-delete mode.</summary>
    public static FindShape With(SoftDeleteMode softDelete) => new() { SoftDelete = softDelete };
}

/// <summary>Find every match as <typeparamref name="T"/> rows.</summary>
public sealed class FindOperation<T> : DataAccessOperation<IReadOnlyList<T>>
{
    private readonly ResourceRef _resource;
    private readonly BsonDocument _filter;
    private readonly ReadShape _shape;

    public override string Kind => "FindOperation";

    /// <summary>Typed find over <paramref name="resource"/> with optional query <paramref name="filter"/> and <paramref name="shape"/>.</summary>
    public FindOperation(FilterDefinition<T>? filter = null, FindShape? shape = null, ResourceRef? resource = null)
        : this(ReadExec.RenderFilter(filter), shape, resource, 0)
    {
    }

    /// <summary>Typed find with an empty filter.</summary>
    public FindOperation(FindShape? shape, ResourceRef? resource = null)
        : this(new BsonDocument(), shape, resource, 0)
    {
    }

    /// <summary>
    /// The unused int only gives this constructor a signature apart from the public overloads, so
    /// every public constructor funnels into it with an already rendered Bson filter.
    /// </summary>
    private FindOperation(BsonDocument filter, FindShape? shape, ResourceRef? resource, int _)
    {
        _filter = filter;
        // The caller's shape is turned into a ReadShape once, at construction; the operation never
        // reads the FindShape again.
        _shape = ReadShape.From(shape);
        _resource = ReadExec.DefaultResource<T>(resource);
    }

    public override ResourceRef Resource => _resource;

    public override DataAction Action => DataAction.Read;

    /// <summary>
    /// No forced limit and no forced stabilising: the sort is stabilised only when the shape's own
    /// skip or limit asks for it.
    /// </summary>
    internal override async Task<IReadOnlyList<T>> ExecuteAsync(OperationContext context, CancellationToken cancellationToken)
        => await ReadFind.RunAsync<T, T>(context, _filter, _shape, null, false, cancellationToken).ConfigureAwait(false);
}

/// <summary>Find at most one <typeparamref name="T"/>.</summary>
public sealed class FindOneOperation<T> : DataAccessOperation<T>
{
    private readonly ResourceRef _resource;
    private readonly BsonDocument _filter;
    private readonly ReadShape _shape;

    public override string Kind => "FindOneOperation";

    /// <summary>Typed find-one over <paramref name="resource"/> with optional query <paramref name="filter"/> and <paramref name="shape"/>.</summary>
    public FindOneOperation(FilterDefinition<T>? filter = null, FindShape? shape = null, ResourceRef? resource = null)
        : this(ReadExec.RenderFilter(filter), shape, resource, 0)
    {
    }

    /// <summary>Typed find-one with an empty filter.</summary>
    public FindOneOperation(FindShape? shape, ResourceRef? resource = null)
        : this(new BsonDocument(), shape, resource, 0)
    {
    }

    /// <summary>
    /// Find one document by its string <c>_id</c>.
    /// </summary>
    public static FindOneOperation<T> ById(string id, FindShape? shape = null, ResourceRef? resource = null)
    {
        if (id == null)
        {
            throw new ArgumentNullException(nameof(id));
        }

        // The filter compares _id as a BSON string, so a document whose _id is stored as another
        // BSON type, such as an ObjectId, does not match.
        return new FindOneOperation<T>(
            new BsonDocumentFilterDefinition<T>(new BsonDocument("_id", id)),
            shape,
            resource);
    }

    /// <summary>
    /// The unused int only separates this signature from the public overloads that take a
    /// FilterDefinition.
    /// </summary>
    private FindOneOperation(BsonDocument filter, FindShape? shape, ResourceRef? resource, int _)
    {
        _filter = filter;
        _shape = ReadShape.From(shape);
        _resource = ReadExec.DefaultResource<T>(resource);
    }

    public override ResourceRef Resource => _resource;

    public override DataAction Action => DataAction.Read;

    internal override async Task<T> ExecuteAsync(OperationContext context, CancellationToken cancellationToken)
    {
        // One row is capped at the driver; a caller sort takes the stabilised sort path.
        var rows = await ReadFind
            .RunAsync<T, T>(context, _filter, _shape, 1, _shape.Sort != null, cancellationToken)
            .ConfigureAwait(false);
        // When nothing matches, the result is default(T): null for reference types, and the zero
        // value for value types, which a real row could also hold.
        return rows.Count == 0 ? default! : rows[0];
    }
}

/// <summary>
/// Find every match projected to <typeparamref name="TProjection"/>, drained to a list.
/// </summary>
public sealed class FindProjectedOperation<T, TProjection> : DataAccessOperation<IReadOnlyList<TProjection>>
{
    private readonly ResourceRef _resource;
    private readonly BsonDocument _filter;
    private readonly ReadShape _shape;

    public override string Kind => "FindProjectedOperation";

    /// <summary>Find all matching rows projected into <typeparamref name="TProjection"/>.</summary>
    public FindProjectedOperation(FilterDefinition<T> filter, FindShape? shape = null, ResourceRef? resource = null)
        : this(ReadExec.RenderFilter(filter), shape, resource, 0)
    {
    }

    /// <summary>
    /// The unused int only separates this signature from the public overload.
    /// </summary>
    private FindProjectedOperation(BsonDocument filter, FindShape? shape, ResourceRef? resource, int _)
    {
        _filter = filter;
        _shape = ReadShape.From(shape);
        _resource = ReadExec.DefaultResource<T>(resource);
    }

    public override ResourceRef Resource => _resource;

    public override DataAction Action => DataAction.Read;

    /// <summary>
    /// The projection shape decides the fields read back, and each row is deserialized as
    /// TProjection.
    /// </summary>
    internal override async Task<IReadOnlyList<TProjection>> ExecuteAsync(OperationContext context, CancellationToken cancellationToken)
        => await ReadFind.RunAsync<T, TProjection>(context, _filter, _shape, null, false, cancellationToken).ConfigureAwait(false);
}

/// <summary>
/// BSON counterpart of <see cref="FindOperation{T}"/> over a runtime collection name.
/// </summary>
public sealed class FindBsonOperation : DataAccessOperation<IReadOnlyList<BsonDocument>>
{
    private readonly ResourceRef _resource;
    private readonly BsonDocument _filter;
    private readonly ReadShape _shape;

    public override string Kind => "FindBsonOperation";

    /// <summary>Find all rows in a runtime collection name with optional BSON filter and shape.</summary>
    public FindBsonOperation(string collectionName, BsonDocument? filter = null, FindShape? shape = null, string? tenantOverride = null, bool isPlural = false)
        : this(ResourceRef.ForCollection(ReadExec.RequireName(collectionName), tenantOverride, isPlural), filter, shape)
    {
    }

    /// <summary>Find all rows on an explicit <see cref="ResourceRef"/> for a runtime collection.</summary>
    public FindBsonOperation(ResourceRef resource, BsonDocument? filter = null, FindShape? shape = null)
    {
        // The filter is deep-cloned, so a caller changing its BsonDocument afterwards does not
        // change what this operation runs.
        _resource = ReadExec.BsonResource(resource);
        _filter = filter?.DeepClone().AsBsonDocument ?? new BsonDocument();
        _shape = ReadShape.From(shape);
    }

    public override ResourceRef Resource => _resource;

    public override DataAction Action => DataAction.Read;

    /// <summary>
    /// Rows come back as raw BsonDocument, both for the find and for the projection, with no typed
    /// serializer involved.
    /// </summary>
    internal override async Task<IReadOnlyList<BsonDocument>> ExecuteAsync(OperationContext context, CancellationToken cancellationToken)
        => await ReadFind.RunAsync<BsonDocument, BsonDocument>(context, _filter, _shape, null, false, cancellationToken).ConfigureAwait(false);
}

/// <summary>BSON counterpart of <see cref="FindOneOperation{T}"/> over a runtime collection name; null when no document matches.</summary>
public sealed class FindOneBsonOperation : DataAccessOperation<BsonDocument?>
{
    private readonly ResourceRef _resource;
    private readonly BsonDocument _filter;
    private readonly ReadShape _shape;

    public override string Kind => "FindOneBsonOperation";

    /// <summary>First matching runtime BSON document for <paramref name="collectionName"/>, or null.</summary>
    public FindOneBsonOperation(string collectionName, BsonDocument? filter = null, FindShape? shape = null, string? tenantOverride = null, bool isPlural = false)
        : this(ResourceRef.ForCollection(ReadExec.RequireName(collectionName), tenantOverride, isPlural), filter, shape)
    {
    }

    /// <summary>Find-one on an explicit <see cref="ResourceRef"/>; null when nothing matches.</summary>
    public FindOneBsonOperation(ResourceRef resource, BsonDocument? filter = null, FindShape? shape = null)
    {
        // Deep-cloned for the same reason as the find-many BSON form: later caller edits to the
        // filter do not reach this operation.
        _resource = ReadExec.BsonResource(resource);
        _filter = filter?.DeepClone().AsBsonDocument ?? new BsonDocument();
        _shape = ReadShape.From(shape);
    }

    public override ResourceRef Resource => _resource;

    public override DataAction Action => DataAction.Read;

    internal override async Task<BsonDocument?> ExecuteAsync(OperationContext context, CancellationToken cancellationToken)
    {
        // The limit is forced to 1, and a caller sort is stabilised, so the single row picked is
        // deterministic for equal sort keys.
        var rows = await ReadFind
            .RunAsync<BsonDocument, BsonDocument>(context, _filter, _shape, 1, _shape.Sort != null, cancellationToken)
            .ConfigureAwait(false);
        // Unlike the typed find-one, a miss is an explicit null rather than default.
        return rows.Count == 0 ? null : rows[0];
    }
}

/// <summary>
/// A page of a typed find together with the total count of rows matching the same authorized filter.
/// The count runs under the Simple collation; with skipTotal it is left at zero.
/// </summary>
public sealed class PagedFindOperation<T, TProjection> : DataAccessOperation<ControlPage<TProjection>>
{
    private readonly ResourceRef _resource;
    private readonly BsonDocument _filter;
    private readonly ReadShape _shape;
    private readonly bool _skipTotal;

    public override string Kind => "PagedFindOperation";

    /// <summary>Paged typed find: <paramref name="pageNo"/> * <paramref name="pageSize"/> skip and page-size limit.</summary>
    public PagedFindOperation(int pageNo, int pageSize, FilterDefinition<T> filter, FindShape? shape = null, ResourceRef? resource = null, bool skipTotal = false)
        : this(pageNo, pageSize, ReadExec.RenderFilter(filter), shape, resource, skipTotal, 0)
    {
    }

    /// <summary>
    /// The unused int only separates this signature from the public overload.
    /// </summary>
    private PagedFindOperation(int pageNo, int pageSize, BsonDocument filter, FindShape? shape, ResourceRef? resource, bool skipTotal, int _)
    {
        // The page math is checked and applied first, so bad paging arguments throw before
        // anything else is stored.
        _shape = ReadPaging.Shape(shape, pageNo, pageSize);
        _filter = filter;
        _resource = ReadExec.DefaultResource<T>(resource);
        _skipTotal = skipTotal;
    }

    public override ResourceRef Resource => _resource;

    public override DataAction Action => DataAction.Read;

    /// <summary>
    /// No ordering field is passed, so ReadPaged takes its plain find-plus-count path; skipTotal
    /// only suppresses the count.
    /// </summary>
    internal override Task<ControlPage<TProjection>> ExecuteAsync(OperationContext context, CancellationToken cancellationToken)
        => ReadPaged.RunAsync<T, TProjection>(context, _filter, _shape, null, null, null, _skipTotal, cancellationToken);
}

/// <summary>
/// Paging that ranks rows by the position of a field's value in a given list of values, with the total
/// computed over the filtered result set.
/// </summary>
public sealed class OrderedValuesFindOperation<T, TProjection> : DataAccessOperation<ControlPage<TProjection>>
{
    private readonly ResourceRef _resource;
    private readonly BsonDocument _filter;
    private readonly ReadShape _shape;
    private readonly string _orderByField;
    private readonly string[] _orderedValues;
    private readonly bool? _ascending;

    public override string Kind => "OrderedValuesFindOperation";

    /// <summary>
    /// Paged ordered-values typed find: <paramref name="orderedValues"/> lead the sort in list order for
    /// <paramref name="orderByField"/> (<paramref name="ascending"/> controls direction).
    /// </summary>
    public OrderedValuesFindOperation(int pageNo, int pageSize, FilterDefinition<T> filter, FindShape? shape, string orderByField, IEnumerable<string> orderedValues, bool? ascending = null, ResourceRef? resource = null)
        : this(pageNo, pageSize, ReadExec.RenderFilter(filter), shape, orderByField, orderedValues, ascending, resource, 0)
    {
    }

    /// <summary>
    /// The unused int only separates this signature from the public overload.
    /// </summary>
    private OrderedValuesFindOperation(int pageNo, int pageSize, BsonDocument filter, FindShape? shape, string orderByField, IEnumerable<string> orderedValues, bool? ascending, ResourceRef? resource, int _)
    {
        _shape = ReadPaging.Shape(shape, pageNo, pageSize);
        _filter = filter;
        _orderByField = orderByField;
        // An empty or null value list becomes null, which sends ReadPaged down its ordinary paging
        // path instead of the ranking pipeline.
        _orderedValues = ReadPaging.OrderedValues(orderedValues);
        _ascending = ascending;
        _resource = ReadExec.DefaultResource<T>(resource);
    }

    public override ResourceRef Resource => _resource;

    public override DataAction Action => DataAction.Read;

    /// <summary>
    /// The total is always counted here; there is no skipTotal option on ordered-values paging.
    /// </summary>
    internal override Task<ControlPage<TProjection>> ExecuteAsync(OperationContext context, CancellationToken cancellationToken)
        => ReadPaged.RunAsync<T, TProjection>(context, _filter, _shape, _orderByField, _orderedValues, _ascending, false, cancellationToken);
}

/// <summary>
/// BSON counterpart of <see cref="OrderedValuesFindOperation{T,TProjection}"/> over a runtime collection
/// name.
/// </summary>
public sealed class OrderedValuesFindOperation : DataAccessOperation<ControlPage<BsonDocument>>
{
    private readonly ResourceRef _resource;
    private readonly BsonDocument _filter;
    private readonly ReadShape _shape;
    private readonly string _orderByField;
    private readonly string[] _orderedValues;
    private readonly bool? _ascending;

    public override string Kind => "OrderedValuesFindOperation";

    /// <summary>
    /// BSON ordered-values paging: <paramref name="orderByField"/> ranks documents by the ordered string
    /// <paramref name="orderedValues"/>, with the count over the filtered set.
    /// </summary>
    public OrderedValuesFindOperation(string collectionName, int pageNo, int pageSize, BsonDocument filter, FindShape? shape, string orderByField, IEnumerable<string> orderedValues, bool? ascending = null, string? tenantOverride = null, bool isPlural = false)
        : this(ResourceRef.ForCollection(ReadExec.RequireName(collectionName), tenantOverride, isPlural), pageNo, pageSize, filter, shape, orderByField, orderedValues, ascending)
    {
    }

    /// <summary>Ordered-values paging on an explicit <see cref="ResourceRef"/> for a runtime collection.</summary>
    public OrderedValuesFindOperation(ResourceRef resource, int pageNo, int pageSize, BsonDocument filter, FindShape? shape, string orderByField, IEnumerable<string> orderedValues, bool? ascending = null)
    {
        _resource = ReadExec.BsonResource(resource);
        // Paging is checked before the filter is cloned; a null filter becomes the empty filter.
        _shape = ReadPaging.Shape(shape, pageNo, pageSize);
        _filter = filter?.DeepClone().AsBsonDocument ?? new BsonDocument();
        _orderByField = orderByField;
        _orderedValues = ReadPaging.OrderedValues(orderedValues);
        _ascending = ascending;
    }

    public override ResourceRef Resource => _resource;

    public override DataAction Action => DataAction.Read;

    internal override Task<ControlPage<BsonDocument>> ExecuteAsync(OperationContext context, CancellationToken cancellationToken)
        => ReadPaged.RunAsync<BsonDocument, BsonDocument>(context, _filter, _shape, _orderByField, _orderedValues, _ascending, false, cancellationToken);
}

/// <summary>
/// Counts the rows a find with the same filter would return, under the same row-ACL, soft-delete and
/// readable-filter rules, optionally capped at a limit.
/// </summary>
public sealed class CountOperation<T> : DataAccessOperation<long>
{
    private readonly ResourceRef _resource;
    private readonly BsonDocument _filter;
    private readonly SoftDeleteMode _softDelete;
    private readonly long? _limit;

    public override string Kind => "CountOperation";

    public CountOperation(FilterDefinition<T>? filter = null, SoftDeleteMode softDelete = SoftDeleteMode.Exclude, long? limit = null, ResourceRef? resource = null)
    {
        _filter = ReadExec.RenderFilter(filter);
        _softDelete = softDelete;
        _limit = limit;
        _resource = ReadExec.DefaultResource<T>(resource);
    }

    public override ResourceRef Resource => _resource;

    public override DataAction Action => DataAction.Read;

    internal override Task<long> ExecuteAsync(OperationContext context, CancellationToken cancellationToken)
    {
        var filter = ReadRun.Begin(context, cancellationToken).Compose(_filter, _softDelete);
        return ReadFind.CountAsync(context, filter, cancellationToken, _limit > 0 ? _limit : null);
    }
}

/// <summary>
/// Whether at least <c>expectedCount</c> rows (one by default) match, under the rules of a count.
/// </summary>
public sealed class ExistsOperation<T> : DataAccessOperation<bool>
{
    private readonly CountOperation<T> _count;
    private readonly long _expected;

    public override string Kind => "ExistsOperation";

    public ExistsOperation(FilterDefinition<T>? filter = null, SoftDeleteMode softDelete = SoftDeleteMode.Exclude, long? expectedCount = null, ResourceRef? resource = null)
    {
        _expected = expectedCount is > 0 ? expectedCount.Value : 1;
        _count = new CountOperation<T>(filter, softDelete, _expected, resource);
    }

    public override ResourceRef Resource => _count.Resource;

    public override DataAction Action => DataAction.Read;

    internal override async Task<bool> ExecuteAsync(OperationContext context, CancellationToken cancellationToken)
        => await _count.ExecuteAsync(context, cancellationToken).ConfigureAwait(false) >= _expected;
}

/// <summary>The distinct values of one readable field over the rows a find with the same filter would return.</summary>
public sealed class DistinctOperation<T, TField> : DataAccessOperation<IReadOnlyList<TField>>
{
    private readonly ResourceRef _resource;
    private readonly string _field;
    private readonly BsonDocument _filter;
    private readonly SoftDeleteMode _softDelete;

    public override string Kind => "DistinctOperation";

    public DistinctOperation(string field, FilterDefinition<T>? filter = null, SoftDeleteMode softDelete = SoftDeleteMode.Exclude, ResourceRef? resource = null)
    {
        _field = ReadExec.RequireName(field);
        _filter = ReadExec.RenderFilter(filter);
        _softDelete = softDelete;
        _resource = ReadExec.DefaultResource<T>(resource);
    }

    public override ResourceRef Resource => _resource;

    public override DataAction Action => DataAction.Read;

    internal override async Task<IReadOnlyList<TField>> ExecuteAsync(OperationContext context, CancellationToken cancellationToken)
    {
        var run = ReadRun.Begin(context, cancellationToken);
        run.RequireReadableField(_field, "distinct");
        var filter = run.Compose(_filter, _softDelete);
        var cursor = await context.Collection<BsonDocument>().DistinctAsync<TField>(
            _field, new BsonDocumentFilterDefinition<BsonDocument>(filter),
            new DistinctOptions { Collation = Collation.Simple }, cancellationToken).ConfigureAwait(false);
        return await cursor.ToListAsync(cancellationToken).ConfigureAwait(false);
    }
}
