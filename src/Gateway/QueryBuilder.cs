using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using MongoDB.Bson;
using MongoDB.Driver;

namespace ObvaRen.Data.Authorization.Gateway;

/// <summary>
/// Builds a read the gateway will carry out. Every step returns a new builder: filter, sort, paging,
/// projection or named fields, soft-delete mode and the resource. The terminal methods turn it into the
/// matching typed operation.
/// </summary>
public sealed class QueryBuilder<T>
{
    private readonly ResourceRef _resource;
    private readonly FilterDefinition<T> _filter;
    private readonly SortDefinition<T> _sort;
    private readonly ProjectionDefinition<T> _projection;
    private readonly string[] _fieldNames;
    private readonly int? _skip;
    private readonly int? _limit;
    private readonly SoftDeleteMode _softDelete;

    public QueryBuilder(ResourceRef? resource = null)
        : this(ReadExec.DefaultResource<T>(resource), filter: null, sort: null, projection: null,
               fieldNames: null, skip: null, limit: null, softDelete: SoftDeleteMode.Exclude)
    {
    }

    /// <summary>
    /// Every step calls this constructor with one field changed, so a builder is never mutated and
    /// an earlier builder can be reused as a base for several queries.
    /// </summary>
    private QueryBuilder(ResourceRef resource, FilterDefinition<T>? filter, SortDefinition<T>? sort,
        ProjectionDefinition<T>? projection, string[]? fieldNames, int? skip, int? limit,
        SoftDeleteMode softDelete)
    {
        _resource = resource;
        _filter = filter;
        _sort = sort;
        _projection = projection;
        _fieldNames = fieldNames;
        _skip = skip;
        _limit = limit;
        _softDelete = softDelete;
    }

    /// <summary>The resource this query will read.</summary>
    public ResourceRef Resource => _resource;

    /// <summary>ANDs <paramref name="filter"/> onto whatever the query already constrains.</summary>
    public QueryBuilder<T> Where(FilterDefinition<T> filter)
    {
        if (filter is null)
        {
            throw new System.ArgumentNullException(nameof(filter));
        }
        // The first filter is kept as it stands; each later one is nested under an And, so calling
        // Where twice narrows the query rather than replacing it.
        var combined = _filter is null
            ? filter
            : Builders<T>.Filter.And(_filter, filter);
        return new QueryBuilder<T>(_resource, combined, _sort, _projection, _fieldNames, _skip, _limit, _softDelete);
    }

    /// <summary>
    /// ANDs a filter expression onto whatever the query already constrains. The expression is wrapped as an
    /// <see cref="ExpressionFilterDefinition{T}"/> and handled like any other filter.
    /// </summary>
    public QueryBuilder<T> Where(Expression<System.Func<T, bool>> filter)
    {
        if (filter is null)
        {
            throw new System.ArgumentNullException(nameof(filter));
        }
        return Where(new ExpressionFilterDefinition<T>(filter));
    }

    /// <summary>Orders the query by <paramref name="sort"/>.</summary>
    public QueryBuilder<T> OrderBy(SortDefinition<T> sort)
    {
        if (sort is null)
        {
            throw new System.ArgumentNullException(nameof(sort));
        }
        return new QueryBuilder<T>(_resource, _filter, sort, _projection, _fieldNames, _skip, _limit, _softDelete);
    }

    /// <summary>
    /// Appends an ascending sort key to the ordering. Unlike <see cref="OrderBy"/>, which <i>replaces</i> the
    /// whole ordering, this keeps what was there and adds <paramref name="field"/> as the next tie-break.
    /// </summary>
    public QueryBuilder<T> ThenAscending(string field) => Append(Builders<T>.Sort.Ascending(NonEmpty(field)));

    /// <summary>Appends a descending sort key to the ordering. See <see cref="ThenAscending"/>.</summary>
    public QueryBuilder<T> ThenDescending(string field) => Append(Builders<T>.Sort.Descending(NonEmpty(field)));

    /// <summary>
    /// With no ordering yet, the key becomes the whole sort; otherwise it is combined after the
    /// existing keys, so earlier keys keep priority.
    /// </summary>
    private QueryBuilder<T> Append(SortDefinition<T> key) => new(_resource, _filter,
        _sort is null ? key : Builders<T>.Sort.Combine(_sort, key), _projection, _fieldNames, _skip, _limit, _softDelete);

    /// <summary>Paging offset.</summary>
    public QueryBuilder<T> Skip(int skip)
    {
        if (skip < 0)
        {
            // Zero is allowed here; the execution path treats a non-positive size from requests as
            // unset through ReadExec.Positive.
            throw new System.ArgumentOutOfRangeException(nameof(skip), skip, "Skip must not be negative.");
        }
        return new QueryBuilder<T>(_resource, _filter, _sort, _projection, _fieldNames, skip, _limit, _softDelete);
    }

    /// <summary>Result cap.</summary>
    public QueryBuilder<T> Limit(int limit)
    {
        if (limit < 0)
        {
            throw new System.ArgumentOutOfRangeException(nameof(limit), limit, "Limit must not be negative.");
        }
        return new QueryBuilder<T>(_resource, _filter, _sort, _projection, _fieldNames, _skip, limit, _softDelete);
    }

    /// <summary>
    /// Projects with a driver projection. Replaces any named fields set by <see cref="Select"/>.
    /// </summary>
    public QueryBuilder<T> Project(ProjectionDefinition<T> projection)
    {
        if (projection is null)
        {
            throw new System.ArgumentNullException(nameof(projection));
        }
        // Setting the named fields to null keeps the builder from ever carrying both shapes, which
        // ReadShape.From would refuse with an ArgumentException.
        return new QueryBuilder<T>(_resource, _filter, _sort, projection, null, _skip, _limit, _softDelete);
    }

    /// <summary>
    /// Projects to the named fields. Replaces any projection set by <see cref="Project"/>.
    /// </summary>
    public QueryBuilder<T> Select(params string[] fieldNames)
    {
        if (fieldNames is null)
        {
            throw new System.ArgumentNullException(nameof(fieldNames));
        }
        // The array is copied so a caller who passes an array and later changes it cannot alter
        // this builder. An empty array is accepted here and later read as whole-entity.
        return new QueryBuilder<T>(_resource, _filter, _sort, null, fieldNames.ToArray(), _skip, _limit, _softDelete);
    }

    /// <summary>Soft-delete mode. The default hides deleted rows.</summary>
    public QueryBuilder<T> WithSoftDelete(SoftDeleteMode mode)
        => new(_resource, _filter, _sort, _projection, _fieldNames, _skip, _limit, mode);

    /// <summary>
    /// Reads the query against <paramref name="resource"/> instead of the one it was built for.
    /// </summary>
    public QueryBuilder<T> InResource(ResourceRef resource)
    {
        if (resource is null)
        {
            throw new System.ArgumentNullException(nameof(resource));
        }
        return new QueryBuilder<T>(resource, _filter, _sort, _projection, _fieldNames, _skip, _limit, _softDelete);
    }

    /// <summary>
    /// The query's projection, sort and paging as a driver <see cref="FindShape"/>. This is what every typed
    /// terminal hands to its operation.
    ///
    /// <paramref name="paging"/> controls whether <see cref="Skip"/>/<see cref="Limit"/> ride along. They do
    /// not for <see cref="ToPaged{TProjection}"/> and <see cref="ToOrderedValues{TProjection}"/>, which take
    /// their own page arguments.
    /// </summary>
    private FindShape Shape(bool paging)
        => FindShape.Create<T>(_projection, _sort, paging ? null : _skip,
            paging ? null : _limit, _softDelete, _fieldNames);

    /// <summary>The query as a driver <c>Find</c>.</summary>
    public FindOperation<T> ToFind() => new(_filter, Shape(paging: false), _resource);

    /// <summary>The query as a driver <c>FindOne</c>.</summary>
    public FindOneOperation<T> ToFindOne() => new(_filter, Shape(paging: false), _resource);

    /// <summary>The query as a driver projection over its filter, sort and paging, reading as <typeparamref name="TProjection"/>.</summary>
    public FindProjectedOperation<T, TProjection> ToProjected<TProjection>()
        => new(_filter, Shape(paging: false), _resource);

    /// <summary>The query as a count, optionally capped at <paramref name="limit"/>.</summary>
    public CountOperation<T> ToCount(long? limit = null)
        => new(_filter, _softDelete, limit, _resource);

    /// <summary>The query as an existence check. See <see cref="ExistsOperation{T}"/>.</summary>
    public ExistsOperation<T> ToExists(long? expectedCount = null)
        => new(_filter, _softDelete, expectedCount, _resource);

    /// <summary>The query as a distinct over one field.</summary>
    public DistinctOperation<T, TField> ToDistinct<TField>(string field)
        => new(field, _filter, _softDelete, _resource);

    /// <summary>
    /// The query as paging. <paramref name="skipTotal"/> leaves the total count out.
    /// </summary>
    public PagedFindOperation<T, TProjection> ToPaged<TProjection>(int pageNo, int pageSize, bool skipTotal = false)
        => new(pageNo, pageSize, _filter, Shape(paging: true), _resource, skipTotal);

    /// <summary>
    /// The query returned in an exact named order: the matching page is returned arranged by
    /// <paramref name="orderedValues"/> of <paramref name="orderByField"/>.
    /// </summary>
    public OrderedValuesFindOperation<T, TProjection> ToOrderedValues<TProjection>(
        int pageNo, int pageSize, string orderByField, System.Collections.Generic.IEnumerable<string> orderedValues,
        bool? ascending = null)
        => new(pageNo, pageSize, _filter, Shape(paging: true), orderByField, orderedValues, ascending, _resource);

    private static string NonEmpty(string field)
    {
        // Whitespace-only names are refused as well as empty ones, before a sort key is built from
        // them.
        if (string.IsNullOrWhiteSpace(field))
        {
            throw new System.ArgumentException("A field name is required.", nameof(field));
        }
        return field;
    }
}
