using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using ObvaRen.Data.Authorization.Acl;
using ObvaRen.Data.Authorization.Analysis;
using ObvaRen.Data.Authorization.Compat;

namespace ObvaRen.Data.Authorization.Gateway;

/// <summary>
/// The minimum this execution path needs from an operation's shape: projection, sort, skip, limit,
/// soft-delete mode and named fields.
/// </summary>
internal sealed class ReadShape
{
    /// <summary>Field projection — <c>1</c>/<c>true</c> include, <c>0</c>/<c>false</c> exclude.</summary>
    public BsonDocument? Projection;

    /// <summary>
    /// The ordering, or <c>null</c>. An empty sort is read as <c>null</c>.
    /// </summary>
    public BsonDocument? Sort;

    public int? Skip;
    public int? Limit;

    /// <summary>Soft-delete mode.</summary>
    public SoftDeleteMode SoftDelete;

    /// <summary>
    /// The fields to include, or <c>null</c> when <see cref="Projection"/> is authoritative. The two are never
    /// converted into one another.
    /// </summary>
    public string[]? FieldNames;

    /// <summary>
    /// Reads the shape a typed operation carries. An unknown soft-delete mode, negative paging, empty field
    /// names or both a projection and a name list are refused. A shape with no projection <i>and</i> no name
    /// list is whole-entity.
    /// </summary>
    public static ReadShape From(FindShape? s)
    {
        var result = new ReadShape();
        if (s is null)
        {
            // A null shape gives defaults: no projection, sort or paging, and the Exclude
            // soft-delete mode, which is the enum's zero value only if it is declared first.
            return result;
        }

        // The mode is checked because an enum can hold any integer value; an undefined mode must
        // not reach the soft-delete logic.
        if (!Enum.IsDefined(typeof(SoftDeleteMode), s.SoftDelete))
        {
            throw new ArgumentOutOfRangeException(nameof(s.SoftDelete), s.SoftDelete, "Unknown soft-delete mode.");
        }
        if (s.Skip.HasValue && s.Skip.Value < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(s.Skip), s.Skip, "Skip must not be negative.");
        }

        if (s.Limit.HasValue && s.Limit.Value < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(s.Limit), s.Limit, "Limit must not be negative.");
        }

        // An empty projection document counts as no projection, so it never conflicts with a name
        // list and is never copied.
        var hasProjection = s.Projection is not null && s.Projection.ElementCount > 0;
        var fieldNames = s.FieldNames is null ? null : s.FieldNames.ToArray();
        if (fieldNames is not null && fieldNames.Any(n => string.IsNullOrWhiteSpace(n)))
        {
            throw new ArgumentException("FieldNames must not contain empty names.", nameof(s.FieldNames));
        }

        // Two competing shapes for the same result. Refused rather than one silently winning — the caller must
        // choose which one they mean.
        if (hasProjection && fieldNames is not null && fieldNames.Length > 0)
        {
            throw new ArgumentException("Specify either Projection or FieldNames, not both.", nameof(s));
        }

        // The projection and sort are deep-cloned so later changes to the caller's documents
        // cannot alter a shape that has already been validated.
        result.Projection = hasProjection ? (BsonDocument)s.Projection!.DeepClone() : null;
        result.Sort = s.Sort is not null && s.Sort.ElementCount > 0 ? (BsonDocument)s.Sort.DeepClone() : null;
        result.Skip = s.Skip;
        result.Limit = s.Limit;
        result.SoftDelete = s.SoftDelete;
        // Names are trimmed only after the whitespace check, so " name " becomes "name" while a
        // blank entry has already thrown. An empty list becomes null and the read is treated as
        // whole-entity.
        result.FieldNames = fieldNames is { Length: > 0 }
            ? fieldNames.Select(n => n.Trim()).ToArray()
            : null;
        return result;
    }
}

/// <summary>
/// The field authorizer used for a read whose field policy is waived. It grants every requested path for a
/// <see cref="DataAction.Read"/> and denies every other action. For a read it enumerates every leaf under the
/// root as granted.
/// </summary>
internal sealed class ReadWaivedFields : IFieldAuthorizer
{
    private readonly IEntitySchema _schema;

    public ReadWaivedFields(IEntitySchema schema)
        => _schema = schema ?? throw new ArgumentNullException(nameof(schema));

    public FieldDecisions Authorize(DataAction action, IEnumerable<FieldPath> paths)
    {
        // Duplicates are removed before the decision sets are built; ToDictionary would throw on a
        // repeated path when the action is denied.
        var distinct = (paths ?? Enumerable.Empty<FieldPath>()).Distinct().ToList();
        // Only a read has its field policy waived.
        return action == DataAction.Read
            ? new FieldDecisions(distinct, new Dictionary<FieldPath, DenyCode>())
            : new FieldDecisions(new List<FieldPath>(), distinct.ToDictionary(p => p, _ => DenyCode.CapabilityRequired));
    }

    public IReadOnlyCollection<FieldPath> GrantedLeafPaths(DataAction action)
        => action == DataAction.Read
            ? _schema.LeavesUnder(FieldPath.Root).Select(n => n.Path).ToList()
            : Array.Empty<FieldPath>();
}

/// <summary>
/// The resolver used when the context supplies none. It never resolves anything.
/// </summary>
internal sealed class ReadNoResolver : IResourceResolver
{
    public static readonly ReadNoResolver Instance = new();
    public bool TryResolve(string? collectionName, out ResolvedResource? resource) { resource = null; return false; }
}

/// <summary>
/// The per-execution read run. <see cref="Begin"/> checks the resolved resource, applies row/field waivers
/// to the resource's authorizer closures, and the run then composes the caller's filter with the row-ACL
/// clause and the soft-delete filter:
/// <code>
/// &lt;caller filter&gt; AND &lt;ACL filter (Read)&gt; AND &lt;soft-delete filter&gt;
/// </code>
/// </summary>
internal sealed class ReadRun
{
    private readonly ResolvedResource _original;

    private ReadRun(OperationContext ctx, ResolvedResource original, ResolvedResource effective,
        bool aclWaived, bool fieldsWaived, bool noRowAcl)
    {
        Ctx = ctx;
        _original = original;
        Resource = effective;
        AclWaived = aclWaived;
        FieldPolicyWaived = fieldsWaived;
        NoRowAcl = noRowAcl;
    }

    public OperationContext Ctx { get; }
    public ResolvedResource Resource { get; }
    public bool AclWaived { get; }
    public bool FieldPolicyWaived { get; }

    /// <summary>
    /// The row ACL was not waived and the registration carries no row-ACL rule. The read clause then matches
    /// nothing.
    /// </summary>
    public bool NoRowAcl { get; }

    public IEntitySchema Schema => Resource.Schema;
    public IFieldAuthorizer Fields => Resource.Fields;
    public string ResourceName => Resource.Key.ToString();

    /// <summary>
    /// The document field a registration has nominated as its soft-delete marker, or
    /// <see langword="null"/> when there is none.
    /// </summary>
    public string? SoftDeleteField
    {
        get
        {
            var configured = Ctx.Registered?.SoftDeleteField;
            return !string.IsNullOrWhiteSpace(configured) ? configured : null;
        }
    }

    /// <summary>
    /// Where a nested or joined type resolves; <see cref="ReadNoResolver"/> when the context has none.
    /// </summary>
    public IResourceResolver Resolver => Ctx.Resources ?? ReadNoResolver.Instance;

    /// <summary>Starts a read run for the context's resolved resource.</summary>
    public static ReadRun Begin(OperationContext ctx, CancellationToken ct)
    {
        if (ctx is null)
        {
            throw new ArgumentNullException(nameof(ctx));
        }

        // Cancellation is checked before any authorization work starts; the rest of Begin runs
        // synchronously.
        ct.ThrowIfCancellationRequested();
        if (ctx.Resource is null)
        {
            throw new DataAccessDeniedException(DenyCode.UnknownResource, "No resolved resource.");
        }

        // Entity-level read permission is required before any waiver is looked at, so a waiver
        // never grants access to an entity the caller cannot read.
        ctx.Resource.RequireEntity(DataAction.Read);

        var aclWaived = ctx.RowAclWaived(DataAction.Read);
        var fieldsWaived = ctx.FieldPolicyWaived(DataAction.Read);
        // Row ACL not waived, and the registration carries no row-ACL rule: the read clause matches nothing.
        var noRowAcl = !aclWaived && ctx.Registered is { HasRowAcl: false };

        // Apply the row-ACL / field-policy waivers up front, against the resolved resource's own closures, so
        // a filter, projection or sort the caller supplies is decided against grants already waived.
        var original = ctx.Resource;
        var effective = original;
        if (aclWaived || fieldsWaived || noRowAcl)
        {
            var schema = original.Schema;
            var fields = original.Fields;

            if (fieldsWaived)
            {
                fields = new ReadWaivedFields(schema);
            }

            // Entity authorization still goes to the original resource. Only the read predicate is
            // replaced, so write actions keep the original row rules.
            effective = new ResolvedResource(original.Key, schema, fields,
                action => original.AuthorizeEntity(action),
                action => action == DataAction.Read && aclWaived ? PassAll()
                    : action == DataAction.Read && noRowAcl ? AclFilter.MatchNothing()
                    : original.AclPredicate(action));
        }

        return new ReadRun(ctx, original, effective, aclWaived, fieldsWaived, noRowAcl);
    }

    /// <summary>
    /// <c>{ _id: { $exists: true } }</c> — matches every row in a collection. Substituted for the read
    /// predicate when the row ACL is waived.
    /// </summary>
    internal static BsonDocument PassAll() => new("_id", new BsonDocument("$exists", true));

    /// <summary>
    /// The row-ACL clause to AND onto every query: <c>null</c> when waived, a match-nothing clause when the
    /// resource has no row ACL, otherwise the resource's read predicate.
    /// </summary>
    public BsonDocument AclPredicate()
    {
        if (AclWaived)
        {
            // A null clause here means waived. FilterComposer.And receives it with the other parts
            // and is expected to skip it; PassAll is used only inside the effective resource's
            // closure.
            return null!;
        }

        if (NoRowAcl)
        {
            return AclFilter.MatchNothing();
        }

        // This reads the original resource's predicate, not the effective one, so the
        // empty-predicate check applies to the real rule.
        var claim = _original.AclPredicate(DataAction.Read);
        if (claim is null || claim.ElementCount == 0)
        {
            // An empty rule predicate matches every row in the collection — fail closed rather than say so.
            throw new DataAccessDeniedException(DenyCode.RowAclDenied,
                "An empty row ACL predicate would match every row.", ResourceName);
        }

        return claim;
    }

    /// <summary>
    /// <list type="bullet">
    /// <item><description><see cref="SoftDeleteMode.Exclude"/> — hide deleted rows when a delete field is
    /// configured, otherwise no filter.</description></item>
    /// <item><description><see cref="SoftDeleteMode.Include"/> — no filter.</description></item>
    /// <item><description>Otherwise — only deleted rows, filtered on the configured delete field, which the
    /// caller must be allowed to read; with no configured field, nothing matches.</description></item>
    /// </list>
    /// </summary>
    public BsonDocument? SoftDeletePredicate(SoftDeleteMode mode)
    {
        if (!Enum.IsDefined(typeof(SoftDeleteMode), mode))
        {
            throw new DataAccessDeniedException(DenyCode.InvalidPlan, "Unknown soft-delete mode.", ResourceName);
        }

        var field = SoftDeleteField;
        if (mode == SoftDeleteMode.Exclude)
        {
            return field is not null ? SoftDeleteFilter.ExcludeDeleted(field) : null;
        }

        if (mode == SoftDeleteMode.Include)
        {
            return null;
        }

        // Asking for deleted rows only: fail closed when no marker is registered.
        if (field is null)
        {
            // Returning no filter here would return live rows as well as deleted ones, so the
            // result matches nothing instead.
            return AclFilter.MatchNothing();
        }

        // Filtering on the delete marker exposes it, so the caller must be able to read that field
        // exactly before deleted rows are selected.
        new FieldTouchSet().Add(field, DataAction.Read, TouchScope.Exact, "softDelete")
            .Require(Fields, Schema, ResourceName);
        return SoftDeleteFilter.OnlyDeleted(field);
    }

    /// <summary>
    /// Decides the caller's own filter against the grants this operation carries, through the filter analyser.
    /// A null or empty filter is not analysed. It throws, never denies by swallowing a path.
    /// </summary>
    public void AnalyzeFilter(BsonDocument callerFilter)
    {
        if (callerFilter is null || callerFilter.ElementCount == 0)
        {
            return;
        }

        FilterAnalyzer.Analyze(callerFilter).RequireReadable(Fields, Schema, ResourceName);
    }

    /// <summary>
    /// The caller's filter with the row clause and the soft-delete filter ANDed on, type-checked against the
    /// schema first.
    /// </summary>
    public BsonDocument Compose(BsonDocument callerFilter, SoftDeleteMode mode)
    {
        // The caller's filter is analysed before the ACL and soft-delete clauses are added, so
        // only paths the caller wrote are checked against field grants.
        AnalyzeFilter(callerFilter);
        return FilterComposer.And(callerFilter, AclPredicate(), SoftDeletePredicate(mode));
    }

    /// <summary>
    /// The sort to run with — empty when not supplied. At most 32 keys; every path it sorts on is checked by
    /// the analyser; every direction must be 1/-1. A <c>_id</c> tie-break is appended when stabilised, so
    /// paged rows cannot overlap or skip across pages.
    /// </summary>
    public BsonDocument PlanSort(BsonDocument? sort, bool stabilize)
    {
        var plan = new BsonDocument();
        if (sort is not null && sort.ElementCount > 0)
        {
            if (sort.ElementCount > 32)
            {
                throw new DataAccessDeniedException(DenyCode.InvalidPlan, "Too many sort keys.", ResourceName);
            }

            // Field grants are checked before the directions are validated, so a sort on an
            // unreadable field is denied even when its direction is also invalid.
            FilterAnalyzer.AnalyzeSort(sort).Require(Fields, Schema, ResourceName);

            foreach (var element in sort)
            {
                if (!element.Value.IsNumeric)
                {
                    throw new DataAccessDeniedException(DenyCode.InvalidPlan, "Sort directions must be 1 or -1.",
                        ResourceName, new[] { element.Name });
                }

                // Any numeric type is accepted and normalised, so 1.0 or a long -1 becomes the
                // integer 1 or -1.
                var direction = element.Value.ToDouble();
                if (direction != 1 && direction != -1)
                {
                    throw new DataAccessDeniedException(DenyCode.InvalidPlan, "Sort directions must be 1 or -1.",
                        ResourceName, new[] { element.Name });
                }

                plan[element.Name] = direction > 0 ? 1 : -1;
            }
        }

        // An _id already in the sort keeps its own direction and position; otherwise it is added
        // last in ascending order.
        if (stabilize && !plan.Contains("_id"))
        {
            plan["_id"] = 1;
        }

        return plan;
    }

    /// <summary>
    /// Plans the authorized projection: the caller's own projection when supplied, otherwise the named
    /// fields, otherwise the whole entity.
    /// </summary>
    public ProjectionPlan PlanProjection(BsonDocument? requested, string[]? fieldNames)
    {
        if (requested is not null && requested.ElementCount > 0)
        {
            return ProjectionBuilder.Build(requested, Schema, Fields, ResourceName);
        }

        if (fieldNames is { Length: > 0 })
        {
            return ProjectionBuilder.Build(FieldNamesProjection(fieldNames), Schema, Fields, ResourceName);
        }

        return ProjectionBuilder.ForWholeEntity(Schema, Fields);
    }

    /// <summary>
    /// Turns a flat field-name list into an inclusion projection. A name is read as a CLR member name and
    /// mapped through the class map; if no such member exists, as a canonical dotted entity path that the
    /// schema resolves. Anything else is left out.
    /// </summary>
    private BsonDocument FieldNamesProjection(string[] names)
    {
        var map = TryClassMap(Schema.ClrType);
        // _id is always included, and a name that maps to _id is skipped so it is not added a
        // second time.
        var projection = new BsonDocument { { "_id", 1 } };
        foreach (var raw in names)
        {
            string? element = null;

            if (map is not null)
            {
                // Member names are matched case-sensitively, so "name" will not find a member
                // called "Name".
                var member = map.AllMemberMaps.FirstOrDefault(m => string.Equals(m.MemberName, raw, StringComparison.Ordinal));
                if (member is not null)
                {
                    element = member.ElementName;
                }
            }

            // Not a CLR member name — maybe it is already a canonical dotted entity path. A raw document
            // path (or unknown field) stays untrusted: it neither resolves nor passes.
            if (element is null && FieldPath.TryParse(raw, out var path)
                && !path.IsRoot && path.Value == raw && Schema.TryResolve(path, out _))
            {
                element = raw;
            }

            if (element is not null && element != "_id")
            {
                projection[element] = 1;
            }
        }

        return projection;
    }

    private static BsonClassMap? TryClassMap(Type? t)
    {
        if (t is null)
        {
            return null;
        }

        try
        {
            return BsonClassMap.LookupClassMap(t);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Resolves one explicit caller-supplied field name to the canonical <see cref="FieldPath"/> it denotes,
    /// <b>and requires the caller to be allowed to read it</b>. The name must be a canonical dotted path; the
    /// read is checked as a subtree read.
    /// </summary>
    public FieldPath RequireReadableField(string field, string what)
    {
        // The round-trip check path.Value == field refuses any input that parses to a different
        // canonical form, so the path that is checked is the same one the caller named.
        if (string.IsNullOrWhiteSpace(field) || !FieldPath.TryParse(field, out var path) || path.IsRoot || path.Value != field)
        {
            throw new DataAccessDeniedException(DenyCode.InvalidPlan, what + " requires a canonical field path.",
                ResourceName, new[] { field ?? string.Empty });
        }

        // Subtree scope requires read access to everything under the path, not just the node
        // itself.
        new FieldTouchSet().Add(path, DataAction.Read, TouchScope.Subtree, what)
            .Require(Fields, Schema, ResourceName);
        return path;
    }
}

/// <summary>
/// Helpers shared by the gateway's read operations.
/// </summary>
internal static class ReadExec
{
    /// <summary>
    /// The options every gateway find runs with — <b>simple binary collation</b>, stated here rather than
    /// left to a server default that could fold case or accents.
    /// </summary>
    public static FindOptions FindOpts() => new FindOptions { Collation = Collation.Simple };

    /// <summary>Requests carry nullable sizes; a value that is not positive means unset.</summary>
    public static int? Positive(int? v) => v is > 0 ? v : null;

    /// <summary>
    /// A driver filter as a BSON document, for reporting; an empty document for no filter.
    /// </summary>
    public static BsonDocument RenderFilter<T>(FilterDefinition<T>? filter)
    {
        if (filter is null)
        {
            return new BsonDocument();
        }

        return CAnalysisCompat.RenderFilter<T>(filter, null, null);
    }

    /// <summary>
    /// The resource a typed operation reads: the one supplied, otherwise the one derived from
    /// <typeparamref name="T"/> with the full type allowed. An untyped (<see cref="BsonDocument"/>) operation
    /// must supply one.
    /// </summary>
    public static ResourceRef DefaultResource<T>(ResourceRef? resource)
    {
        if (resource is not null)
        {
            return resource;
        }

        if (typeof(T) == typeof(BsonDocument))
        {
            throw new ArgumentException("An untyped (BsonDocument) operation needs an explicit resource with a collection name.", nameof(resource));
        }

        // For a BsonDocument type there is no class to derive a collection from, which is why an
        // explicit resource was required above.
        return ResourceRef.For<T>(null, null, true);
    }

    public static string RequireName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("A collection name is required.", nameof(name));
        }

        return name;
    }

    /// <summary>
    /// The resource an untyped (<see cref="BsonDocument"/>) operation should read against. It must be
    /// supplied and, for a <see cref="BsonDocument"/> entity type, name a collection.
    /// </summary>
    public static ResourceRef BsonResource(ResourceRef? resource)
    {
        if (resource is null)
        {
            throw new ArgumentNullException(nameof(resource));
        }

        if (resource.EntityType == typeof(BsonDocument) && string.IsNullOrWhiteSpace(resource.CollectionName))
        {
            throw new ArgumentException("An untyped resource needs a collection name.", nameof(resource));
        }

        return resource;
    }

    /// <summary>
    /// The dotted element path a simple member-access lambda denotes against <paramref name="root"/>'s
    /// class map, e.g. <c>x => x.Address.City</c>, with each member mapped to its element name. Any other
    /// shape (a method call, an indexer, an arithmetic expression) throws <see cref="ArgumentException"/>, as
    /// does a member without a class map or not serialized.
    /// </summary>
    public static string ElementPath(Type root, LambdaExpression lambda)
    {
        if (lambda is null)
        {
            throw new ArgumentNullException(nameof(lambda));
        }

        var members = new System.Collections.Generic.List<System.Reflection.MemberInfo>();
        Expression body = Strip(lambda.Body);

        while (body is MemberExpression m)
        {
            members.Add(m.Member);
            // The chain is walked from the outermost member inward, so members are collected in
            // reverse; x.Address.City gives City first, then Address.
            body = Strip(m.Expression!);
        }

        // A chain rooted in anything but the lambda parameter, such as a captured variable or a
        // method result, is refused, as is the bare parameter x => x.
        if (body is not ParameterExpression || members.Count == 0)
        {
            throw new ArgumentException("Only simple member chains such as x => x.Address.City are supported.", nameof(lambda));
        }

        members.Reverse();
        var type = root;
        var parts = new System.Collections.Generic.List<string>();

        foreach (var mi in members)
        {
            BsonClassMap map;
            try
            {
                map = BsonClassMap.LookupClassMap(type);
            }
            catch (Exception exception)
            {
                throw new ArgumentException($"'{type.Name}' has no class map; cannot resolve '{mi.Name}'.", nameof(lambda), exception);
            }

            var member = map.AllMemberMaps.FirstOrDefault(x => string.Equals(x.MemberName, mi.Name, StringComparison.Ordinal))
                ?? throw new ArgumentException($"Member '{mi.Name}' of '{type.Name}' is not serialized.", nameof(lambda));

            parts.Add(member.ElementName);
            // The next lookup uses the member's declared type, so a member declared as a base type
            // resolves against that base type's class map.
            type = member.MemberType;
        }

        return string.Join(".", parts);
    }

    private static Expression Strip(Expression e)
    {
        // Convert nodes come from boxing or casts, such as x => (object)x.Age, and are removed so
        // that the member chain underneath can be seen.
        while (e is UnaryExpression u && (u.NodeType == ExpressionType.Convert || u.NodeType == ExpressionType.ConvertChecked))
        {
            e = u.Operand;
        }

        return e;
    }

    /// <summary>BsonDocument passes through; anything else round-trips through the document's serializer.</summary>
    public static TOut Convert<TOut>(BsonDocument d)
    {
        if (typeof(TOut) == typeof(BsonDocument))
        {
            return (TOut)(object)d;
        }

        return BsonSerializer.Deserialize<TOut>(d);
    }
}
