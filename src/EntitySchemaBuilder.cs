using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Options;
using MongoDB.Bson.Serialization.Serializers;

namespace ObvaRen.Data.Authorization;

/// <summary>
/// Builds (and caches, per entity type) the canonical schema of a REGISTERED class-mapped
/// entity from its REAL MongoDB serializer registry: the same <see cref="BsonClassMap"/>s and
/// member serializers the driver uses to persist it, so element names, representations,
/// nested documents, collections, dictionaries, known (discriminated) subclasses and extra-
/// element buckets are all resolved exactly the way the database stores the document.
/// Nothing is guessed from the CLR type.
/// </summary>
/// <remarks>
/// <para>
/// Nothing here probes collections or touches protection; it stays side-effect free apart
/// from its lock-free per-type cache.
/// </para>
/// <para>
/// A node is protected when its parent is protected or the registry marks its path as
/// protected. Anything that cannot be classified — a serializer that is neither a class map
/// nor a known wrapper, a dynamic type — becomes an opaque leaf; an extra-elements bucket or
/// a non-canonical element name is recorded as a warning and skipped. A root whose
/// serializer is not a class map at all (e.g. a raw <see cref="BsonDocument"/>) is
/// NotSupported: there is no schema to derive and the caller must deny.
/// </para>
/// </remarks>
public sealed class EntitySchemaBuilder
{
    // Recursion safety: a back edge (type already being expanded on the current path) and an
    // over-deep chain both collapse to a single opaque leaf. Cycle detection already
    // bounds the walk to a few levels per entity; the depth cap is a defensive backstop.
    private const int MaxDepth = 16;

    /// <summary>
    /// Consulted on every node build to decide protection; a null constructor argument falls back
    /// to the shared default registry.
    /// </summary>
    private readonly ProtectedMetadataRegistry _registry;
    /// <summary>
    /// Keyed on type plus trimmed entity key, so the same CLR type built under two keys yields two
    /// independent schemas.
    /// </summary>
    private readonly ConcurrentDictionary<Tuple<Type, string>, Lazy<ClassMapEntitySchema>> _cache =
        new ConcurrentDictionary<Tuple<Type, string>, Lazy<ClassMapEntitySchema>>();

    public EntitySchemaBuilder(ProtectedMetadataRegistry? registry = null)
    {
        _registry = registry ?? ProtectedMetadataRegistry.Default;
    }

    /// <summary>Shared instance over <see cref="ProtectedMetadataRegistry.Default"/>.</summary>
    public static EntitySchemaBuilder Default { get; } = new EntitySchemaBuilder(null);

    public ProtectedMetadataRegistry Registry => _registry;

    /// <summary>
    /// Canonical schema of entity <typeparamref name="T"/>. <paramref name="entityKey"/>
    /// defaults to the type's name (the key the protection allowlists are configured under).
    /// </summary>
    public ClassMapEntitySchema Build<T>(string? entityKey = null)
    {
        return Build(typeof(T), entityKey);
    }

    /// <summary>Non-generic variant of <see cref="Build{T}"/>.</summary>
    public ClassMapEntitySchema Build(Type type, string? entityKey = null)
    {
        if (type == null)
        {
            throw new ArgumentNullException(nameof(type));
        }

        // A null, empty or whitespace key falls back to the type's simple name, so "Order", "
        // Order " and null on type Order share one cache entry.
        var key = string.IsNullOrWhiteSpace(entityKey) ? type.Name : entityKey!.Trim();
        // Value built under Lazy (NOT the ConcurrentDictionary delegate): GetOrAdd may
        // invoke its factory more than once under races, but only the stored Lazy is ever
        // evaluated, so every caller shares one (immutable) instance afterwards.
        var cached = _cache.GetOrAdd(
            Tuple.Create(type, key),
            static (k, b) => new Lazy<ClassMapEntitySchema>(() => b.BuildCore(k.Item1, k.Item2)),
            this);
        // If BuildCore throws, the Lazy caches that exception and every later call for the same
        // key rethrows it until ClearCache runs.
        return cached.Value;
    }

    /// <summary>Drops the memoised schemas (test/diagnostic aid; serializer config is assumed fixed at startup).</summary>
    public void ClearCache()
    {
        _cache.Clear();
    }

    // ---------------------------------------------------------------- build

    private ClassMapEntitySchema BuildCore(Type type, string entityKey)
    {
        // Resolved through the global serializer registry, so the schema reflects whatever
        // serializers are registered when the first build for this key runs.
        var serializer = BsonSerializer.LookupSerializer(type);

        // Only a class-mapped root can be walked: a raw BsonDocument or opaque-wrapped root
        // offers NO lookup contract we can mirror, so deriving a permissive schema from it
        // would be guessing (deny-by-default instead).
        if (!IsClassMapSerializer(serializer, out _))
        {
            throw new NotSupportedException(
                $"Type '{type.FullName}' is not serialized through a BsonClassMap " +
                $"(serializer '{serializer.GetType().Name}'); no schema can be derived, deny by default.");
        }

        var ctx = new BuildContext(_registry);
        // The root starts with an empty prefix, an empty cycle stack, depth 0 and no inherited
        // protection; only at this empty prefix can a member count as the id.
        AddClass(ctx, BsonClassMap.LookupClassMap(type), string.Empty, new List<Type>(), 0, parentProtected: false);

        // Nodes come out in dictionary order, which here matches insertion order: root members
        // first, then nested ones in walk order.
        return new ClassMapEntitySchema(type, entityKey, ctx.Nodes.Values, ctx.Warnings);
    }

    /// <summary>
    /// Walks one class map's member maps (declared members plus, transitively, every known
    /// subclass's own members under the same prefix — Mongo descendant reads the document as
    /// one collection). <paramref name="stack"/> holds the class types currently being
    /// expanded on this path (cycle guard).
    /// </summary>
    private void AddClass(
        BuildContext ctx,
        BsonClassMap map,
        string prefix,
        List<Type> stack,
        int depth,
        bool parentProtected)
    {
        // Pushed before the walk and popped in finally, so a nested type is treated as recursive
        // only while it is an ancestor on the current path, not when a sibling branch reuses it.
        stack.Add(map.ClassType);
        try
        {
            // The root map always comes first, so its members win any path clash with a subclass
            // member of the same element name.
            var maps = new List<BsonClassMap> { map };
            var seen = new HashSet<Type> { map.ClassType };
            CollectKnown(map, maps, seen);

            // A child's _t is read-only client protocol (engine-derived, never caller-written),
            // and its presence tells the reader the concrete type to deserialize into.
            if (maps.Count > 1 || map.DiscriminatorIsRequired || map.HasRootClass)
            {
                // The discriminator is always protected, whatever the registry says or whether the
                // parent is protected.
                ctx.Add(prefix + "_t", FieldKind.Scalar, "string", protectedMetadata: true);
            }

            // AllMemberMaps already carries the base class's members for a derived map.
            foreach (var map2 in maps)
            {
                foreach (var member in map2.AllMemberMaps)
                {
                    // Compared by reference because the bucket also appears in AllMemberMaps;
                    // leaving it in would turn catch-all element names into a declared field.
                    if (map2.ExtraElementsMemberMap != null && ReferenceEquals(map2.ExtraElementsMemberMap, member))
                    {
                        // Unknown client fields DESERIALIZE into this bucket: the element
                        // names it catches are unknown to the schema ("unmapped fields deny").
                        ctx.Warnings.Add(
                            $"Member '{map2.ClassType.Name}.{member.MemberName}' is the extra-elements bucket; " +
                            $"extra fields are unknown fields (denied).");
                        continue;
                    }

                    var elementName = member.ElementName;

                    // Canonicalisation guard: FieldPath.Parse would throw on a dotted,
                    // '$'-led or whitespace-edged element name and abort the whole discovery —
                    // treat such members like extra elements instead (fields that cannot appear
                    // in a canonical request ⇒ unknown fields ⇒ denied).
                    if (string.IsNullOrEmpty(elementName)
                        || elementName.IndexOf('.') >= 0
                        || elementName[0] == '$'
                        || elementName != elementName.Trim())
                    {
                        ctx.Warnings.Add(
                            $"Skipped member '{map2.ClassType.Name}.{member.MemberName}': element name '{elementName}' cannot " +
                            $"be represented as a canonical field path (treated as unknown field).");
                        continue;
                    }

                    // Only the root document's id member is forced protected; an id member of a
                    // nested class map is an ordinary field.
                    var isId = prefix.Length == 0 && ReferenceEquals(map2.IdMemberMap, member);
                    IBsonSerializer memberSerializer;
                    try
                    {
                        // Serializer resolution can throw for an unregistered or invalid member
                        // type; catching it here keeps one bad member from failing the whole
                        // schema.
                        memberSerializer = member.GetSerializer();
                    }
                    catch (Exception ex)
                    {
                        ctx.Warnings.Add(
                            $"Member '{map2.ClassType.Name}.{member.MemberName}': serializer lookup failed ({ex.GetType().Name}); treated as opaque leaf.");
                        ctx.Add(prefix + elementName, FieldKind.Opaque, bsonType: null, protectedMetadata: isId || parentProtected);
                        continue;
                    }

                    // Depth grows by one per member level, so MaxDepth 16 allows at most 16 nested
                    // member levels before a class collapses to opaque.
                    AddMember(ctx, prefix + elementName, memberSerializer, stack, depth + 1, isId || parentProtected, origin: map2.ClassType.Name + "." + member.MemberName);
                }
            }
        }
        finally
        {
            stack.RemoveAt(stack.Count - 1);
        }
    }

    /// <summary>
    /// Transitively collects every known (discriminated) subclass map, deterministically
    /// ordered by type full name so the derived key order (root first) is stable across
    /// processes.
    /// </summary>
    private static void CollectKnown(BsonClassMap map, List<BsonClassMap> maps, HashSet<Type> seen)
    {
        // Ordinal ordering by full name makes the subclass list, and so which duplicate path wins,
        // independent of registration order.
        foreach (var knownType in map.KnownTypes.OrderBy(t => t.FullName, StringComparer.Ordinal))
        {
            // Prevents infinite recursion when the known-type graph loops back and stops a
            // subclass reached by two routes from being walked twice.
            if (!seen.Add(knownType))
            {
                continue; // root itself or an already-collected subclass
            }

            var knownMap = BsonClassMap.LookupClassMap(knownType);
            maps.Add(knownMap);
            CollectKnown(knownMap, maps, seen);
        }
    }

    /// <summary>Classifies one member serializer and records its node / descends.</summary>
    private void AddMember(BuildContext ctx, string path, IBsonSerializer serializer, List<Type> stack, int depth, bool isProtected, string origin)
    {
        // Classify walks wrapper serializers on its own guard counter, separate from the member
        // depth.
        var shape = Classify(serializer, guard: 0);

        switch (shape.Kind)
        {
            case FieldKind.Object:
                // A null ClassMap cannot occur for an Object shape from Classify, but it is
                // treated like recursion rather than dereferenced.
                if (shape.ClassMap == null || stack.Contains(shape.ClassMap.ClassType) || depth > MaxDepth)
                {
                    // Recursive/too-deep nested entity ⇒ single opaque leaf.
                    ctx.Warnings.Add(
                        $"Member '{origin}' is recursive or too deep; collapsed to a single opaque leaf.");
                    ctx.Add(path, FieldKind.Opaque, bsonType: "object", protectedMetadata: isProtected);
                    return;
                }

                ctx.Add(path, FieldKind.Object, "object", isProtected);
                // Protection propagates downward: a registry hit on this object's path protects
                // every descendant, even ones the registry does not list.
                AddClass(ctx, shape.ClassMap, path + ".", stack, depth, isProtected || ctx.Registry.IsProtected(FieldPath.Parse(path)));
                return;

            case FieldKind.Array:
                if (shape.ClassMap != null)
                {
                    if (stack.Contains(shape.ClassMap.ClassType) || depth > MaxDepth)
                    {
                        ctx.Warnings.Add(
                            $"Member '{origin}' is a recursive array; collapsed to a single opaque leaf.");
                        ctx.Add(path, FieldKind.Opaque, "array", isProtected);
                        return;
                    }

                    ctx.Add(path, FieldKind.Array, "array", isProtected);
                    // Element members are recorded under "path." with no index segment, so a
                    // member of an array item shares one path for all items.
                    AddClass(ctx, shape.ClassMap, path + ".", stack, depth, isProtected || ctx.Registry.IsProtected(FieldPath.Parse(path)));
                    return;
                }

                // An array is itself a leaf for the classifications below (scalar array /
                // object array whose item is itself an array / opaque).
                ctx.Add(path, shape.ItemIsOpaque ? FieldKind.Opaque : FieldKind.Array, "array", isProtected);
                return;

            default:
                ctx.Add(path, shape.Kind, shape.BsonType, isProtected);
                return;
        }
    }

    // ------------------------------------------------------------- classify

    private static bool IsClassMapSerializer(IBsonSerializer s, out Type? valueType)
    {
        var t = s.GetType();
        // Matches only the driver's own class-map serializer; a custom serializer for a mapped
        // class falls to the later checks.
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(BsonClassMapSerializer<>))
        {
            valueType = s.ValueType;
            return true;
        }

        valueType = null;
        return false;
    }

    private static Shape Classify(IBsonSerializer s, int guard)
    {
        // A serializer whose wrapper chain never bottoms out into something classifiable
        // (guard) ⇒ opaque leaf.
        if (s == null || guard > 12)
        {
            return Shape.Opaque();
        }

        var vt = s.ValueType;

        // Raw payloads and unbounded dynamic documents are never walked: deny.
        if (typeof(BsonValue).IsAssignableFrom(vt))
        {
            // Raw BSON values keep a BsonType hint only for arrays and documents; any other
            // BsonValue subtype has no declared type.
            return new Shape { Kind = FieldKind.Opaque, BsonType = typeof(BsonArray).IsAssignableFrom(vt) ? "array" : typeof(BsonDocument).IsAssignableFrom(vt) ? "object" : null };
        }

        if (vt == typeof(object) || typeof(ExpandoObject).IsAssignableFrom(vt))
        {
            return new Shape { Kind = FieldKind.Opaque, BsonType = vt == typeof(object) ? null : "object" };
        }

        // Dictionary FIRST (it is also an IBsonDocumentSerializer when object-represented and
        // a plain document serializer is never a dictionary). The key space itself is not a
        // declared sub-path; a nested complex VALUE type is not walked (lookup contract: the
        // dictionary field is the leaf it authorizes as).
        if (s is IBsonDictionarySerializer dict)
        {
            // A Document-represented dictionary is stored as an object, every other representation
            // as an array of key/value entries.
            return new Shape { Kind = FieldKind.Dictionary, BsonType = dict.DictionaryRepresentation == DictionaryRepresentation.Document ? "object" : "array" };
        }

        // Nested class-mapped document (derived/concrete serializer included).
        if (IsClassMapSerializer(s, out var nestedType))
        {
            return new Shape { Kind = FieldKind.Object, BsonType = "object", ClassMap = BsonClassMap.LookupClassMap(nestedType!) };
        }

        // Collection: an array serializer whose item is a nested class map makes the field an
        // object array of that entity; a scalar serializer item makes it a scalar array;
        // an unresolvable item is opaque.
        if (s is IBsonArraySerializer arr)
        {
            // Item info may be unavailable or carry a null serializer; either way the array
            // becomes an opaque-item array rather than guessing.
            if (!arr.TryGetItemSerializationInfo(out var item) || item?.Serializer == null)
            {
                return new Shape { Kind = FieldKind.Array, BsonType = "array", ItemIsOpaque = true };
            }

            var inner = Classify(item.Serializer, guard + 1);
            switch (inner.Kind)
            {
                case FieldKind.Object:
                    return new Shape { Kind = FieldKind.Array, BsonType = "array", ClassMap = inner.ClassMap };
                case FieldKind.Array:
                    // Array of arrays: the item decides; the field itself is an array.
                    return new Shape { Kind = FieldKind.Array, BsonType = "array", ClassMap = inner.ClassMap, ItemIsOpaque = inner.ItemIsOpaque };
                case FieldKind.Scalar:
                    return new Shape { Kind = FieldKind.Array, BsonType = "array" };
                default:
                    return new Shape { Kind = FieldKind.Array, BsonType = "array", ItemIsOpaque = true };
            }
        }

        // Transparent wrappers expose the real serializer via ChildSerializer.
        if (s is IChildSerializerConfigurable child && child.ChildSerializer != null && !ReferenceEquals(child.ChildSerializer, s))
        {
            // Guard counts wrapper hops; more than 12 nested wrappers or arrays yields an opaque
            // leaf, so a self-referencing chain ends.
            return Classify(child.ChildSerializer, guard + 1);
        }

        // Scalar or opaque by declared BSON type. A "shape-less" serializer (document /
        // embedded / array family not matched above) is never a scalar.
        if (s.GetType().Namespace == typeof(StringSerializer).Namespace)
        {
            if (s is IBsonDocumentSerializer)
            {
                return new Shape { Kind = FieldKind.Opaque, BsonType = "object" };
            }

            return new Shape { Kind = FieldKind.Scalar, BsonType = ScalarBsonType(s, vt) };
        }

        return Shape.Opaque();
    }

    /// <summary>
    /// The query-operator vocabulary for a scalar is derived from its declared stored BSON
    /// representation, falling back to the CLR type.
    /// </summary>
    private static string? ScalarBsonType(IBsonSerializer s, Type vt)
    {
        if (s is IRepresentationConfigurable rc)
        {
            // An explicit representation wins over the CLR type, e.g. an enum stored as String
            // reports "string" rather than "int".
            var explicitType = Alias(rc.Representation);
            if (explicitType != null)
            {
                return explicitType;
            }
        }

        // Nullable<T> maps the same as T, so int? reports "int".
        var core = Nullable.GetUnderlyingType(vt) ?? vt;
        if (core == typeof(string))
        {
            return "string";
        }

        if (core == typeof(int) || core == typeof(short) || core == typeof(sbyte) || core == typeof(byte) || core == typeof(ushort))
        {
            return "int";
        }

        // uint joins long because its full range does not fit a 32-bit int.
        if (core == typeof(long) || core == typeof(uint) || core == typeof(ulong))
        {
            return "long";
        }

        if (core == typeof(bool))
        {
            return "bool";
        }

        if (core == typeof(double) || core == typeof(float))
        {
            return "double";
        }

        if (core == typeof(decimal) || core == typeof(Decimal128))
        {
            return "decimal";
        }

        if (core == typeof(DateTime))
        {
            return "date";
        }

        if (core == typeof(ObjectId))
        {
            return "objectId";
        }

        // GUID/byte[] values are serialized as BinData.
        if (core == typeof(Guid) || core == typeof(byte[]))
        {
            return "binData";
        }

        if (core.IsEnum)
        {
            // Enums default to "int" only when no representation was configured above.
            return "int";
        }

        return null;
    }

    /// <summary>BsonType enum name → query-operator vocabulary.</summary>
    private static string? Alias(BsonType t)
    {
        switch (t)
        {
            case BsonType.Double: return "double";
            case BsonType.String: return "string";
            case BsonType.Document: return "object";
            case BsonType.Array: return "array";
            case BsonType.Binary: return "binData";
            case BsonType.ObjectId: return "objectId";
            case BsonType.Boolean: return "bool";
            case BsonType.DateTime: return "date";
            case BsonType.Int32: return "int";
            case BsonType.Int64: return "long";
            case BsonType.Decimal128: return "decimal";
            case BsonType.Timestamp: return "timestamp";
            case BsonType.Symbol: return "symbol";
            default: return null;
        }
    }

    // ---------------------------------------------------------- nested types

    /// <summary>Mutable accumulator for one build: dedupes by canonical path (first wins), collects warnings.</summary>
    private sealed class BuildContext
    {
        public BuildContext(ProtectedMetadataRegistry registry)
        {
            Registry = registry;
        }

        public ProtectedMetadataRegistry Registry { get; }
        public Dictionary<string, FieldNode> Nodes { get; } = new Dictionary<string, FieldNode>(StringComparer.Ordinal);
        public List<string> Warnings { get; } = new List<string>();

        public void Add(string path, FieldKind kind, string? bsonType, bool protectedMetadata)
        {
            var parsed = FieldPath.Parse(path);
            // Duplicate paths keep the first node, including its protection flag, so a later
            // protected duplicate cannot raise it.
            if (Nodes.ContainsKey(parsed.Value))
            {
                return; // first occurrence (root-first traversal) wins
            }

            // Protected when the caller says so (parent protection) or the registry marks the path.
            var above = protectedMetadata || Registry.IsProtected(parsed);
            Nodes[parsed.Value] = new FieldNode(parsed, kind, bsonType, above);
        }
    }

    /// <summary>One classification result (see <see cref="Classify"/>).</summary>
    private sealed class Shape
    {
        public FieldKind Kind { get; set; }
        public string? BsonType { get; set; }
        public BsonClassMap? ClassMap { get; set; } // Object ⇒ nested map; Array ⇒ item map (null when item scalar/unmapped)
        public bool ItemIsOpaque { get; set; }      // Array whose item resolved to an opaque leaf

        /// <summary>An opaque leaf with no declared type.</summary>
        public static Shape Opaque()
        {
            return new Shape { Kind = FieldKind.Opaque };
        }
    }
}
