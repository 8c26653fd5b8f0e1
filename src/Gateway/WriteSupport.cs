using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using ObvaRen.Data.Authorization.Acl;
using ObvaRen.Data.Authorization.Analysis;
using ObvaRen.Data.Authorization.Compat;

namespace ObvaRen.Data.Authorization.Gateway;

/// <summary>Supporting helpers shared by the write methods.</summary>
internal static class WriteSupport
{
    // ----------------------------- arguments -----------------------------

    /// <summary>The resource key string used in error reporting.</summary>
    public static string ResourceName(OperationContext ctx) => ctx.Resource.Key.ToString();

    /// <summary>
    /// The field policy a write's caller-field checks run against — the resource's policy normally,
    /// or a waived policy for an action whose checks are waived.
    /// </summary>
    public static IFieldAuthorizer FieldsFor(OperationContext ctx, DataAction action) =>
        ctx.FieldPolicyWaived(action) ? new WaivedFieldAuthorizer(ctx.Resource.Schema) : ctx.Resource.Fields;

    /// <summary>
    /// Whether the resource carries row-level ACL fields. Decided by the registration, or else by
    /// the resource's schema, not by one entity's present fields.
    /// </summary>
    public static bool UsesRowAcl(OperationContext ctx) =>
        ctx.Registered?.HasRowAcl
        ?? ctx.Resource.Schema.TryResolve(FieldPath.Parse(AclFields.RolesAllowedToRead), out _);

    /// <summary>
    /// The planner resource for a write whose actions all have their field policy waived: the real
    /// resource with a waived field authorizer. Returns the real resource otherwise.
    /// </summary>
    public static ResolvedResource PlannerResource(OperationContext ctx, params DataAction[] actions)
    {
        var real = ctx.Resource;

        // A mixed set of actions keeps the real field policy. One non-waived action is enough to
        // keep checks on for the whole plan.
        if (actions.Length == 0 || !actions.All(a => ctx.FieldPolicyWaived(a)))
        {
            return real;
        }

        return new ResolvedResource(
            real.Key, real.Schema,
            new WaivedFieldAuthorizer(real.Schema),
            real.AuthorizeEntity,
            real.AclPredicate);
    }

    /// <summary>The soft-delete field in effect for this operation, or <c>null</c>.</summary>
    public static string? SoftDeleteField(OperationContext ctx) =>
        string.IsNullOrWhiteSpace(ctx.Registered?.SoftDeleteField) ? null : ctx.Registered!.SoftDeleteField;

    /// <summary>The soft-delete predicate for an operation, or <c>null</c> when soft delete is off.</summary>
    public static BsonDocument? SoftDeletePredicate(OperationContext ctx, SoftDeleteMode mode) =>
        SoftDeleteField(ctx) is { } field
            ? mode == SoftDeleteMode.Exclude
                ? Acl.SoftDeleteFilter.ExcludeDeleted(field)
                : mode == SoftDeleteMode.Only
                    ? Acl.SoftDeleteFilter.OnlyDeleted(field)
                    : null
            : null;

    // ------------------------------- ACL ---------------------------------

    /// <summary>The row-ACL predicate for an action, or <c>null</c> when the ACL is waived.</summary>
    public static BsonDocument? AclFor(OperationContext ctx, DataAction action)
    {
        // A waived ACL returns null, not an empty document. Compose relies on that difference.
        if (ctx.RowAclWaived(action))
        {
            return null;
        }

        var predicate = ctx.Resource.AclPredicate(action);

        // A null or empty predicate would add no constraint and let the write reach every row, so
        // it is treated as a denial rather than skipped.
        if (predicate is null || predicate.ElementCount == 0)
        {
            throw new DataAccessDeniedException(
                DenyCode.RowAclDenied,
                $"Empty row ACL predicate for {action}.",
                ResourceName(ctx));
        }

        return predicate;
    }

    /// <summary>Combines filters with ACL and other trusted predicates.</summary>
    public static BsonDocument Compose(
        OperationContext ctx,
        BsonDocument? caller,
        DataAction aclAction,
        params BsonDocument?[] parts)
    {
        var acl = AclFor(ctx, aclAction);

        // An empty caller filter is treated the same as a missing one.
        var callerEmpty = caller is null || caller.ElementCount == 0;

        // With the ACL waived and no caller filter, the write would reach every row in the
        // collection, so it is refused before anything else is merged.
        if (acl is null && callerEmpty)
        {
            throw AnalysisDeny.Invalid(
                "A write with the row ACL waived requires an explicit caller filter.");
        }

        var components = new List<BsonDocument?> { caller, acl };

        if (parts is not null)
        {
            components.AddRange(parts);
        }

        // Parts are deep-cloned so the returned filter never aliases the caller's document or the
        // ACL predicate. Null and empty parts are dropped, because an empty document would match
        // everything.
        var merged = components
            .Where(p => p is not null && p.ElementCount > 0)
            .Select(p => (BsonDocument)p!.DeepClone())
            .ToList();

        if (merged.Count == 0)
        {
            throw AnalysisDeny.Invalid("Refusing to execute a write with an empty filter.");
        }

        // A single part is returned bare so the common case stays a plain filter; two or more are
        // ANDed, so every part (caller, ACL, soft-delete) must hold for a row to match.
        return merged.Count == 1 ? merged[0] : new BsonDocument { { "$and", new BsonArray(merged) } };
    }

    // -------------------------- supply-time guards -----------------------

    /// <summary>
    /// Reads the caller filter's semantic footprint and authorizes its readability — a caller must
    /// not be able to probe a field its model cannot read through update/delete selectors.
    /// </summary>
    public static FilterAnalysis RequireFilterReadable(OperationContext ctx, BsonDocument? callerFilter)
    {
        var analysis = FilterAnalyzer.Analyze(callerFilter);

        // Filter fields are checked for read access even on update or delete, because a selector's
        // match count would reveal values the caller may not read.
        if (!ctx.FieldPolicyWaived(DataAction.Read))
        {
            analysis.RequireReadable(ctx.Resource.Fields, ctx.Resource.Schema, ResourceName(ctx));
        }

        return analysis;
    }

    /// <summary>Authorizes a write's raw touch set against the entity.</summary>
    public static void RequireTouches(OperationContext ctx, FieldTouchSet raw)
    {
        var denials = new List<FieldDenial>();

        // Only these three actions are evaluated; touches under any other action are ignored here.
        // Each action uses its own policy, so a waived Create does not waive Read.
        foreach (var action in new[] { DataAction.Read, DataAction.Create, DataAction.Update })
        {
            var part = raw.Where(t => t.Action == action);

            if (part.Count == 0)
            {
                continue;
            }

            denials.AddRange(part.Evaluate(FieldsFor(ctx, action), ctx.Resource.Schema).Denials);
        }

        // Denials from all actions are gathered and thrown together, so the caller sees every
        // refused field at once.
        new FieldCheckResult(denials).ThrowIfDenied(ResourceName(ctx));
    }

    // ----------------------- supplied-value walking ----------------------

    /// <summary>
    /// Walks a supplied entity/filter document for the field paths it touches. Null and undefined
    /// values are treated as not supplied.
    /// </summary>
    /// <param name="skipDefaults">Treat a value equal to its type's default as unsupplied.</param>
    public static FieldTouchSet SuppliedLeafTouches(BsonDocument doc, IEntitySchema schema, DataAction action, bool skipDefaults)
    {
        var touches = new FieldTouchSet();

        WalkSupplied(doc, prefix: string.Empty, schema, action, skipDefaults, touches, depth: 0);

        return touches;
    }

    private static void WalkSupplied(BsonDocument doc, string prefix, IEntitySchema schema, DataAction action, bool skipDefaults, FieldTouchSet touches, int depth)
    {
        // Depth is capped at 32 levels to stop deeply nested input from recursing without bound.
        // For example, the root is depth 0 and a 34-level value is rejected.
        if (depth > 32)
        {
            throw AnalysisDeny.Invalid("Written value is nested too deeply.", prefix);
        }

        foreach (var element in doc)
        {
            // The id and discarded metadata are skipped only at the top level. A nested element
            // with the same name is still walked and authorized.
            if (prefix.Length == 0 && element.Name == "_id")
            {
                continue;
            }

            // The discarded metadata fields are dropped on write and never authorized.
            if (prefix.Length == 0 && AclFields.IsDiscardedField(element.Name))
            {
                continue;
            }

            // A '$' name could be read by the server as an operator, so it is rejected rather than
            // authorized as data.
            if (element.Name.StartsWith("$", StringComparison.Ordinal))
            {
                throw AnalysisDeny.Unsupported(
                    $"Field names starting with '$' are not permitted ('{element.Name}').",
                    AnalysisDeny.Join(prefix, element.Name));
            }

            var value = element.Value;

            if (value is null || value.IsBsonNull || value.BsonType == BsonType.Undefined)
            {
                continue;
            }

            var path = AnalysisDeny.Join(prefix, element.Name);
            var typedPath = AnalysisDeny.ParsePath(path, "write");

            var resolved = schema.TryResolve(typedPath, out var node);

            // Protected metadata is never authorized as caller data.
            if (resolved && node!.IsProtectedMetadata)
            {
                continue;
            }

            // A value equal to its type's default is treated like an omitted property.
            if (skipDefaults && ReplaceDiffPlanner.IsDefaultValue(value))
            {
                continue;
            }

            // A path the schema does not know is still recorded, so the field policy decides on it
            // rather than letting it through silently.
            if (!resolved)
            {
                touches.Add(typedPath, action, TouchScope.Exact, "supplied");
                continue;
            }

            // Dictionary and opaque nodes have free-form contents, so the whole node is the
            // smallest unit that can be authorized.
            if (node!.Kind == FieldKind.Dictionary || node.Kind == FieldKind.Opaque)
            {
                touches.Add(node.Path, action, TouchScope.Exact, "supplied");
                continue;
            }

            var hasDescendants = schema.LeavesUnder(node.Path).Any(l => !l.Path.Equals(node.Path));

            // A container with declared descendants: walk one level deeper.
            if (hasDescendants && value.IsBsonDocument)
            {
                WalkSupplied(value.AsBsonDocument, path, schema, action, skipDefaults, touches, depth + 1);
                continue;
            }

            // An array whose elements are all documents (or null): walk each document element
            // under the container's path.
            if (hasDescendants && value.IsBsonArray
                && value.AsBsonArray.All(x => x.IsBsonDocument || x.IsBsonNull))
            {
                foreach (var item in value.AsBsonArray)
                {
                    if (item.IsBsonDocument)
                    {
                        WalkSupplied(item.AsBsonDocument, path, schema, action, skipDefaults, touches, depth + 1);
                    }
                }

                continue;
            }

            // Anything else touches the node itself.
            touches.Add(node.Path, action, TouchScope.Exact, "supplied");
        }
    }

    // ---------------------------- serialization --------------------------

    public static IBsonSerializer<T> SerializerFor<T>() => BsonSerializer.LookupSerializer<T>();

    public static BsonDocument RenderFilter<T>(FilterDefinition<T> filter) =>
        CAnalysisCompat.RenderFilter(filter, SerializerFor<T>());

    public static BsonValue RenderUpdate<T>(UpdateDefinition<T> update) =>
        CAnalysisCompat.RenderUpdate(update, SerializerFor<T>());

    public static BsonDocument ToBson<T>(T entity)
    {
        if (entity is null)
        {
            throw new ArgumentNullException(nameof(entity));
        }

        // A BsonDocument is cloned so later metadata stamping does not change the caller's
        // instance.
        if (entity is BsonDocument document)
        {
            return (BsonDocument)document.DeepClone();
        }

        return entity.ToBsonDocument(typeof(T));
    }

    /// <summary>Decides whether an entity's id is a blank identity to be generated.</summary>
    public static bool IsBlankId(BsonValue? id)
    {
        if (id is null || id.IsBsonNull || id.BsonType == BsonType.Undefined)
        {
            return true;
        }

        // Four blank-id shapes: a whitespace-only string, the empty ObjectId, and a standard or
        // legacy UUID binary whose bytes are all zero. Any other type or value counts as a real id
        // and is kept.
        if (id.IsString ? string.IsNullOrWhiteSpace(id.AsString) : id.IsObjectId ? id.AsObjectId == ObjectId.Empty : id.BsonType is BsonType.Binary && (id.AsBsonBinaryData.SubType is BsonBinarySubType.UuidStandard or BsonBinarySubType.UuidLegacy) && id.AsBsonBinaryData.Bytes.All(b => b == 0))
        {
            return true;
        }

        return false;
    }

    /// <summary>Reads the six stamp arrays out of an entity document.</summary>
    public static AclStamp ReadStamp(BsonDocument doc)
    {
        string[] strings(string field)
        {
            if (!doc.TryGetValue(field, out var value) || !value.IsBsonArray)
            {
                return Array.Empty<string>();
            }

            var result = new List<string>();

            // Stamp arrays are read as given: order and duplicates are kept, and a missing or
            // non-array field yields an empty list.
            foreach (var element in value.AsBsonArray)
            {
                // Non-string stamp ids are ignored.
                if (element.IsString)
                {
                    result.Add(element.AsString);
                }
            }

            return result.ToArray();
        }

        return new AclStamp(
            strings(AclFields.RolesAllowedToRead), strings(AclFields.IdsAllowedToRead),
            strings(AclFields.RolesAllowedToUpdate), strings(AclFields.IdsAllowedToUpdate),
            strings(AclFields.RolesAllowedToDelete), strings(AclFields.IdsAllowedToDelete));
    }

    // -------------------------- trusted metadata -------------------------

    /// <summary>True when the resource's schema declares a member for the element.</summary>
    private static bool SchemaHas(OperationContext ctx, string element) =>
        ctx.Resource.Schema.TryResolve(FieldPath.Parse(element), out _);

    /// <summary>
    /// Sets trusted insert metadata on an entity, overwriting caller input. A BsonDocument is
    /// written through its elements; a typed entity through its class-map members, converted to
    /// the member's declared type.
    /// </summary>
    public static void SetTrustedInsertMetadata(object entity, OperationContext ctx, DateTime now)
    {
        var values = TrustedInsertValues(ctx, now);

        if (entity is BsonDocument document)
        {
            foreach (var kv in values)
            {
                document[kv.Key] = ToBsonValue(kv.Value);
            }

            return;
        }

        var map = BsonClassMap.LookupClassMap(entity.GetType());

        foreach (var kv in values)
        {
            var member = map.AllMemberMaps.FirstOrDefault(m => string.Equals(m.ElementName, kv.Key, StringComparison.Ordinal));

            if (member is not null)
            {
                SetMember(entity, member, kv.Value, ctx);
            }
        }
    }

    /// <summary>
    /// The insert-trusted metadata values declared by the schema, in order: scope, creation, the
    /// optional initial update stamp, then the soft-delete flag (<c>false</c>) when soft delete is on.
    /// </summary>
    public static List<KeyValuePair<string, object?>> TrustedInsertValues(OperationContext ctx, DateTime now, bool includeLastUpdate = true)
    {
        var values = new List<KeyValuePair<string, object?>>();

        void add(string element, object? value)
        {
            if (SchemaHas(ctx, element))
            {
                values.Add(new KeyValuePair<string, object?>(element, value));
            }
        }

        // Values are taken from the context and clock, never from the entity, so whatever the
        // caller supplied for these elements is overwritten.
        add(WriteFields.TenantId, ctx.Resource.Key.TenantId);
        add(WriteFields.CreatedBy, ctx.Actor.UserId);
        add(WriteFields.CreateDate, now);

        if (includeLastUpdate)
        {
            add(WriteFields.LastUpdateDate, now);
            add(WriteFields.LastUpdatedBy, ctx.Actor.UserId);
        }

        // A new record always starts as not deleted when soft delete is on.
        if (SoftDeleteField(ctx) is { } softField)
        {
            add(softField, false);
        }

        return values;
    }

    /// <summary>
    /// Resets the untrusted top-level protected metadata of an entity: removed from a document,
    /// reset through its setter on a typed entity.
    /// </summary>
    public static void ResetUntrustedProtected(object entity, OperationContext ctx, IEnumerable<string>? trustedNames)
    {
        // Exact-case element names.
        var trusted = new HashSet<string>(trustedNames ?? Enumerable.Empty<string>(), StringComparer.Ordinal) { "_id", "_t" };

        // ACL fields are always trusted here; they are handled by the stamping and discard steps
        // instead.
        foreach (var acl in AclFields.AllFields)
        {
            trusted.Add(acl);
        }

        var map = entity is BsonDocument ? null : BsonClassMap.LookupClassMap(entity.GetType());

        // Only top-level protected nodes are reset; nested protected members are left as they are.
        var protectedNodes = ctx.Resource.Schema.Nodes
            .Where(n => n.IsProtectedMetadata && !n.Path.IsRoot && n.Path.Segments.Length == 1)
            .ToList();

        foreach (var node in protectedNodes)
        {
            var name = node.Path.Value;

            if (trusted.Contains(name))
            {
                continue;
            }

            if (entity is BsonDocument document)
            {
                document.Remove(name);
                continue;
            }

            var member = map!.AllMemberMaps
                .FirstOrDefault(m => string.Equals(m.ElementName, name, StringComparison.Ordinal));

            // A value-type member is reset to its default, a reference-type member to null.
            var setter = member?.Setter;

            if (setter is not null)
            {
                // A member with no setter is silently left unchanged.
                setter(entity, member!.MemberType.IsValueType ? Activator.CreateInstance(member.MemberType) : null);
            }
        }
    }

    /// <summary>
    /// Empties the discarded ACL fields on an entity. On a document a field the schema declares is
    /// set to an empty array and any other is removed; on a typed entity a writable member is set to
    /// an empty string collection, and a member of any other type is skipped.
    /// </summary>
    public static void EmptyDiscardedAcl(object? entity, OperationContext ctx)
    {
        if (entity is null)
        {
            return;
        }

        if (entity is BsonDocument document)
        {
            foreach (var name in AclFields.DiscardedFields)
            {
                // A declared field is kept as an empty array so the stored shape matches the
                // schema; an undeclared one is removed so no stray field remains.
                if (SchemaHas(ctx, name))
                {
                    document[name] = new BsonArray();
                }
                else
                {
                    document.Remove(name);
                }
            }

            return;
        }

        var map = BsonClassMap.LookupClassMap(entity.GetType());

        foreach (var name in AclFields.DiscardedFields)
        {
            var member = map.AllMemberMaps.FirstOrDefault(m => string.Equals(m.ElementName, name, StringComparison.Ordinal));

            if (member?.Setter is null)
            {
                continue;
            }

            var empty = EmptyStringCollection(member.MemberType);

            if (empty is not null)
            {
                member.Setter(entity, empty);
            }
        }
    }

    /// <summary>
    /// An empty array value for each discarded ACL field the schema declares.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, BsonValue>> EmptyDiscardedAclValues(OperationContext ctx)
    {
        return AclFields.DiscardedFields
            .Where(n => SchemaHas(ctx, n))
            .Select(n => new KeyValuePair<string, BsonValue>(n, new BsonArray()))
            .ToList();
    }

    private static object? EmptyStringCollection(Type t)
    {
        // The order matters: an exact string[] or List<string> is matched first, then any type
        // that accepts one. An IEnumerable<string> member gets an empty string[].
        if (t == typeof(string[]))
        {
            return Array.Empty<string>();
        }

        // An empty string[] or List<string> where the member type accepts one; otherwise null.
        return t == typeof(System.Collections.Generic.List<string>)
            ? new System.Collections.Generic.List<string>()
            : t.IsAssignableFrom(typeof(string[]))
                ? Array.Empty<string>()
                : t.IsAssignableFrom(typeof(System.Collections.Generic.List<string>))
                    ? new System.Collections.Generic.List<string>()
                    : null;
    }

    /// <summary>
    /// Maps a .NET value to its BSON representation — a <see cref="DateTime"/> is stored UTC
    /// (an unspecified kind is taken as UTC); everything else goes through the driver's own
    /// conversion.
    /// </summary>
    public static BsonValue ToBsonValue(object? value)
    {
        if (value is null)
        {
            return BsonNull.Value;
        }

        if (value is DateTime d)
        {
            // An unspecified kind is relabelled as UTC without shifting the time, while a local
            // time is converted. For example, 10:00 Unspecified is stored as 10:00Z.
            return new BsonDateTime(d.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : d.ToUniversalTime());
        }

        return BsonValue.Create(value);
    }

    private static void SetMember(object entity, BsonMemberMap member, object? value, OperationContext ctx)
    {
        var setter = member.Setter;

        // A trusted member that cannot be written is an error rather than a skip, because
        // otherwise caller-supplied metadata would survive.
        if (setter is null)
        {
            throw new DataAccessDeniedException(
                DenyCode.InvalidPlan,
                $"The trusted metadata member '{member.ElementName}' is not writable.",
                ResourceName(ctx));
        }

        // Coerce to the member's type; a value that cannot be converted is rejected.
        var target = Nullable.GetUnderlyingType(member.MemberType) ?? member.MemberType;

        object? coerced;
        if (value is null)
        {
            coerced = null;
        }
        else if (target.IsInstanceOfType(value))
        {
            coerced = value;
        }
        else if (target == typeof(DateTimeOffset) && value is DateTime dtUtc)
        {
            coerced = new DateTimeOffset(DateTime.SpecifyKind(dtUtc, DateTimeKind.Utc));
        }
        else
        {
            try
            {
                // Invariant culture keeps string-to-number and string-to-date conversion
                // independent of the server locale. A failed conversion becomes a denial rather
                // than a raw cast error.
                coerced = Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
            {
                throw new DataAccessDeniedException(
                    DenyCode.InvalidPlan,
                    $"The trusted metadata member '{member.ElementName}' has an unsupported type {member.MemberType.Name}.",
                    ResourceName(ctx));
            }
        }

        setter(entity, coerced);
    }

    /// <summary>
    /// Generates an entity's id when its identity is still empty — only for a typed entity whose
    /// serializer exposes an id provider with an id generator. A BsonDocument is left untouched.
    /// </summary>
    public static void EnsureId<T>(T entity)
    {
        if (entity is null || entity is BsonDocument)
        {
            return;
        }

        if (BsonSerializer.LookupSerializer(typeof(T)) is not IBsonIdProvider idProvider)
        {
            return;
        }

        if (!idProvider.GetDocumentId(entity, out var id, out _, out var generator))
        {
            return;
        }

        // Only an id the generator itself counts as empty is replaced. A caller-supplied id is
        // kept.
        if (generator is not null && generator.IsEmpty(id))
        {
            idProvider.SetDocumentId(entity, generator.GenerateId(null, entity));
        }
    }

    /// <summary>
    /// Appends <c>$set.LastUpdateDate</c> / <c>$set.LastUpdatedBy</c> to an update — only for
    /// declared members, overwriting caller input, and creating the <c>$set</c> branch when the
    /// caller's update had none.
    /// </summary>
    public static void AddLastUpdateStamp(BsonDocument update, OperationContext ctx, DateTime now)
    {
        var extra = new List<KeyValuePair<string, BsonValue>>();

        if (SchemaHas(ctx, WriteFields.LastUpdateDate))
        {
            extra.Add(new(WriteFields.LastUpdateDate, ToBsonValue(now)));
        }

        if (SchemaHas(ctx, WriteFields.LastUpdatedBy))
        {
            extra.Add(new(WriteFields.LastUpdatedBy, ctx.Actor.UserId));
        }

        if (extra.Count == 0)
        {
            return;
        }

        // A missing or non-document $set is replaced with a fresh document. The stamp values then
        // overwrite any caller value for these keys.
        if (!update.TryGetValue("$set", out var setBranch) || !setBranch.IsBsonDocument)
        {
            setBranch = new BsonDocument();
            update["$set"] = setBranch;
        }

        foreach (var kv in extra)
        {
            setBranch.AsBsonDocument[kv.Key] = kv.Value;
        }
    }

    // -------------------------------- terminals --------------------------

    public static async Task<BsonDocument?> FindOneAsync(OperationContext ctx, BsonDocument filter, CancellationToken ct)
    {
        var collection = ctx.Collection<BsonDocument>();
        var raw = (FilterDefinition<BsonDocument>)filter;

        var found = ctx.Session is not null
            ? await collection.Find(ctx.Session, raw).Limit(1).ToListAsync(ct).ConfigureAwait(false)
            : await collection.Find(raw).Limit(1).ToListAsync(ct).ConfigureAwait(false);

        return found.Count == 0 ? null : found[0];
    }

    public static async Task<List<BsonDocument>> FindManyAsync(OperationContext ctx, BsonDocument filter, CancellationToken ct)
    {
        var collection = ctx.Collection<BsonDocument>();
        var raw = (FilterDefinition<BsonDocument>)filter;

        return ctx.Session is not null
            ? await collection.Find(ctx.Session, raw).ToListAsync(ct).ConfigureAwait(false)
            : await collection.Find(raw).ToListAsync(ct).ConfigureAwait(false);
    }

    public static async Task<long> CountAtLeastOneAsync(OperationContext ctx, BsonDocument filter, CancellationToken ct)
    {
        var collection = ctx.Collection<BsonDocument>();
        var raw = (FilterDefinition<BsonDocument>)filter;
        // Counting stops at one, so this answers whether any row exists without scanning every
        // match.
        var options = new CountOptions { Limit = 1 };

        return ctx.Session is not null
            ? await collection.CountDocumentsAsync(ctx.Session, raw, options, ct).ConfigureAwait(false)
            : await collection.CountDocumentsAsync(raw, options, ct).ConfigureAwait(false);
    }

    public static Task<UpdateResult> UpdateAsync(OperationContext ctx, bool many, BsonDocument filter, BsonDocument update, IReadOnlyList<BsonDocument>? arrayFilters, bool upsert, CancellationToken ct)
    {
        var collection = ctx.Collection<BsonDocument>();
        var raw = (FilterDefinition<BsonDocument>)filter;
        var definition = (UpdateDefinition<BsonDocument>)update;

        var options = new UpdateOptions { IsUpsert = upsert };

        if (arrayFilters is { Count: > 0 })
        {
            // Clone every filter so the caller's documents are never shared with the driver.
            options.ArrayFilters = arrayFilters
                .Select(a => (ArrayFilterDefinition)new BsonDocumentArrayFilterDefinition<BsonDocument>(
                    (BsonDocument)a.DeepClone()))
                .ToList();
        }

        return many
            ? ctx.Session is not null
                ? collection.UpdateManyAsync(ctx.Session, raw, definition, options, ct)
                : collection.UpdateManyAsync(raw, definition, options, ct)
            : ctx.Session is not null
                ? collection.UpdateOneAsync(ctx.Session, raw, definition, options, ct)
                : collection.UpdateOneAsync(raw, definition, options, ct);
    }

    public static Task<DeleteResult> DeleteAsync(OperationContext ctx, bool many, BsonDocument filter, CancellationToken ct)
    {
        var collection = ctx.Collection<BsonDocument>();
        var raw = (FilterDefinition<BsonDocument>)filter;

        // The session overloads take the token by name because their third parameter is options.
        return many
            ? ctx.Session is not null ? collection.DeleteManyAsync(ctx.Session, raw, cancellationToken: ct) : collection.DeleteManyAsync(raw, ct)
            : ctx.Session is not null ? collection.DeleteOneAsync(ctx.Session, raw, cancellationToken: ct) : collection.DeleteOneAsync(raw, ct);
    }

    public static Task<BulkWriteResult<BsonDocument>> BulkWriteAsync(OperationContext ctx, IReadOnlyList<WriteModel<BsonDocument>> models, bool ordered, CancellationToken ct)
    {
        var collection = ctx.Collection<BsonDocument>();
        var options = new BulkWriteOptions { IsOrdered = ordered };

        return ctx.Session is not null
            ? collection.BulkWriteAsync(ctx.Session, models, options, ct)
            : collection.BulkWriteAsync(models, options, ct);
    }

    /// <summary>Whether an exception is a duplicate-key write error.</summary>
    public static bool IsDuplicateKey(Exception e) => UpsertPlanner.IsDuplicateKey(e);

    /// <summary>The individual write errors of a bulk-write exception.</summary>
    public static IReadOnlyList<BulkWriteError> WriteErrors(Exception e)
    {
        // The inner-exception chain is searched because the bulk exception may arrive wrapped. The
        // first one found wins.
        for (Exception? cur = e; cur is not null; cur = cur.InnerException)
        {
            if (cur is MongoBulkWriteException b && b.WriteErrors is not null)
            {
                return b.WriteErrors.ToList();
            }
        }

        return Array.Empty<BulkWriteError>();
    }

    /// <summary>Converts a driver update result to the gateway outcome.</summary>
    public static UpdateOutcome ToOutcome(UpdateResult r, long upserted = 0) =>
        r.IsAcknowledged ? new UpdateOutcome(r.MatchedCount, r.ModifiedCount, upserted) : new UpdateOutcome(0, 0, upserted);
}
