/*
 * Turns driver definitions (filters, updates, sorts, projections, array filters and pipelines)
 * into BSON without binding to one driver version's Render signature at compile time. Each public
 * helper first handles null input, then goes through the private Render<T>, which supplies a
 * default registry and serializer. RendererFor inspects the definition's runtime type, picks one
 * of three Render shapes and stores the resulting Renderer in a static cache shared by all
 * callers. Renderer then builds the argument list for that shape and invokes the method by
 * reflection, so the lookup happens once per definition type.
 */
using System.Collections.Concurrent;
using System.Reflection;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;

namespace ObvaRen.Data.Authorization.Compat;

/// <summary>
/// MongoDB.Driver version compatibility shim for plan analysis.
///
/// The driver's <c>Render</c> overload shapes differ across versions: a
/// <c>(IBsonSerializer&lt;T&gt;, IBsonSerializerRegistry)</c> pair, a <c>RenderArgs&lt;T&gt;</c>
/// bundle, or a pair followed by a LINQ provider. Call sites bind to the loaded driver's shape
/// through reflection.
/// </summary>
public static class CAnalysisCompat
{
    /// <summary>Renders a find/delete filter; null is the unfiltered / NoOp empty document.</summary>
    public static BsonDocument RenderFilter<T>(
        FilterDefinition<T>? filter,
        IBsonSerializer<T>? serializer = null,
        IBsonSerializerRegistry? registry = null)
    {
        // A null filter renders as an empty document, which matches every document, so callers see
        // it as unfiltered.
        if (filter is null)
        {
            return new BsonDocument();
        }

        return (BsonDocument)Render(filter, serializer, registry);
    }

    /// <summary>Renders an update; an update pipeline renders as a BsonArray of stages.</summary>
    public static BsonValue RenderUpdate<T>(
        UpdateDefinition<T> update,
        IBsonSerializer<T>? serializer = null,
        IBsonSerializerRegistry? registry = null)
    {
        // A null update throws instead of rendering empty. The result is typed as BsonValue
        // because a pipeline update renders as an array rather than a document.
        return (BsonValue)Render(update ?? throw new ArgumentNullException(nameof(update)), serializer, registry);
    }

    /// <summary>Renders a sort; null yields an empty document (no ordering).</summary>
    public static BsonDocument RenderSort<T>(
        SortDefinition<T>? sort,
        IBsonSerializer<T>? serializer = null,
        IBsonSerializerRegistry? registry = null)
    {
        if (sort is null)
        {
            return new BsonDocument();
        }

        return (BsonDocument)Render(sort, serializer, registry);
    }

    /// <summary>Renders a projection; null means no projection.</summary>
    public static BsonDocument? RenderProjection<T>(
        ProjectionDefinition<T>? projection,
        IBsonSerializer<T>? serializer = null,
        IBsonSerializerRegistry? registry = null)
    {
        return projection is null ? null : (BsonDocument)Render(projection, serializer, registry);
    }

    /// <summary>Renders a transforming projection; returns its rendered document.</summary>
    public static BsonDocument? RenderProjection<TSource, TProjection>(
        ProjectionDefinition<TSource, TProjection>? projection,
        IBsonSerializer<TSource>? serializer = null,
        IBsonSerializerRegistry? registry = null)
    {
        if (projection is null)
        {
            return null;
        }

        var rendered = Render(projection, serializer, registry);
        // The rendered projection is a wrapper object; its Document property is read by name so no
        // driver result type is referenced here.
        return (BsonDocument)rendered.GetType().GetProperty("Document")!.GetValue(rendered)!;
    }

    /// <summary>Renders the positional-update array filters ($[&lt;id&gt;] filters).</summary>
    public static List<BsonDocument> RenderArrayFilters(
        IEnumerable<ArrayFilterDefinition>? arrayFilters,
        IBsonSerializer? itemSerializer = null,
        IBsonSerializerRegistry? registry = null)
    {
        var result = new List<BsonDocument>();
        if (arrayFilters is null)
        {
            return result;
        }

        // Array filters carry no document type, so the global registry and a plain BsonDocument
        // serializer are used when none is given.
        registry ??= BsonSerializer.SerializerRegistry;
        itemSerializer ??= BsonDocumentSerializer.Instance;
        foreach (var filter in arrayFilters)
        {
            // Each filter is looked up by its own runtime type, so different filter classes in one
            // list can bind to different Render shapes.
            result.Add((BsonDocument)RendererFor(filter.GetType()).Render(filter, itemSerializer, registry));
        }

        return result;
    }

    /// <summary>
    /// Renders a pipeline to its stage documents (aggregate analysis).
    /// </summary>
    public static List<BsonDocument> RenderPipeline<TIn, TOut>(
        PipelineDefinition<TIn, TOut>? pipeline,
        IBsonSerializer<TIn>? serializer = null,
        IBsonSerializerRegistry? registry = null)
    {
        if (pipeline is null)
        {
            return new List<BsonDocument>();
        }

        var rendered = Render(pipeline, serializer, registry);
        // The rendered pipeline exposes its stages through a Documents property, read by name and
        // copied into a new list.
        return ((IEnumerable<BsonDocument>)rendered.GetType().GetProperty("Documents")!.GetValue(rendered)!)
            .ToList();
    }

    private static object Render<T>(
        object definition,
        IBsonSerializer<T>? serializer,
        IBsonSerializerRegistry? registry)
    {
        // When omitted, the registry is the global one and the serializer is the one that registry
        // returns for T.
        registry ??= BsonSerializer.SerializerRegistry;
        serializer ??= registry.GetSerializer<T>();
        return RendererFor(definition.GetType()).Render(definition, serializer, registry);
    }

    /// <summary>
    /// Keyed by the runtime definition type, so each type's Render shape is resolved once and then
    /// reused across threads.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, Renderer> Renderers = new();

    private static Renderer RendererFor(Type definitionType)
    {
        return Renderers.GetOrAdd(definitionType, t =>
        {
            // Shapes are tried in a fixed order (RenderArgs, then two parameters, then three), and
            // the first match wins.
            var methods = t.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.Name == "Render").ToList();

            // RenderArgs variant: Render(RenderArgs<T>).
            foreach (var method in methods)
            {
                var parameters = method.GetParameters();
                // The RenderArgs parameter is recognised only by being generic and having a type
                // name starting with RenderArgs.
                if (parameters.Length != 1
                    || !parameters[0].ParameterType.IsGenericType
                    || !parameters[0].ParameterType.Name.StartsWith("RenderArgs", StringComparison.Ordinal))
                {
                    continue;
                }

                // Narrowest constructor taking a serializer and registry, with only optional parameters after them.
                var ctor = parameters[0].ParameterType.GetConstructors()
                    .Where(c =>
                    {
                        var ps = c.GetParameters();
                        // The second constructor parameter must be a registry and every later one
                        // must have a default. Ordering by length picks the shortest: given
                        // (serializer, registry) and (serializer, registry, a = default), the
                        // two-parameter constructor wins.
                        return ps.Length >= 2
                            && typeof(IBsonSerializerRegistry).IsAssignableFrom(ps[1].ParameterType)
                            && ps.Skip(2).All(p => p.HasDefaultValue);
                    })
                    .OrderBy(c => c.GetParameters().Length)
                    .FirstOrDefault();

                // If no constructor qualifies, the loop moves on, and the method can still match
                // one of the later shapes.
                if (ctor is not null)
                {
                    return new Renderer(method, ctor, passLinqProvider: false);
                }
            }

            // Serializer + registry variant: Render(IBsonSerializer<T>, IBsonSerializerRegistry).
            foreach (var method in methods)
            {
                var parameters = method.GetParameters();
                // Only the parameter count and the registry in second position are checked; the
                // first parameter's type is not examined.
                if (parameters.Length == 2
                    && typeof(IBsonSerializerRegistry).IsAssignableFrom(parameters[1].ParameterType))
                {
                    return new Renderer(method, ctor: null, passLinqProvider: false);
                }
            }

            // Serializer + registry + LINQ provider variant.
            foreach (var method in methods)
            {
                var parameters = method.GetParameters();
                if (parameters.Length == 3
                    && typeof(IBsonSerializerRegistry).IsAssignableFrom(parameters[1].ParameterType))
                {
                    return new Renderer(method, ctor: null, passLinqProvider: true);
                }
            }

            // Because the factory throws, GetOrAdd stores nothing, so every later call for this
            // type repeats the search and throws again.
            throw new NotSupportedException(
                "No compatible Render overload found on " + t.FullName + " (unsupported MongoDB.Driver version).");
        });
    }

    private sealed class Renderer
    {
        private readonly MethodInfo _method;
        private readonly ConstructorInfo? _renderArgsCtor;
        private readonly bool _passLinqProvider;

        public Renderer(MethodInfo method, ConstructorInfo? ctor, bool passLinqProvider)
        {
            _method = method;
            _renderArgsCtor = ctor;
            _passLinqProvider = passLinqProvider;
        }

        public object Render(object definition, object serializer, object? registry)
        {
            object?[] args;
            if (_renderArgsCtor is not null)
            {
                // Serializer and registry fill positions 0 and 1; every later position takes its
                // declared default, or null if it has none.
                var parameters = _renderArgsCtor.GetParameters();
                var argsInstance = new object?[parameters.Length];
                argsInstance[0] = serializer;
                argsInstance[1] = registry;
                for (var i = 2; i < parameters.Length; i++)
                {
                    argsInstance[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue : null;
                }

                args = new[] { _renderArgsCtor.Invoke(argsInstance) };
            }
            else if (_passLinqProvider)
            {
                // The third parameter is an enum. If it defines V2, that value is passed;
                // otherwise the value with numeric zero is passed.
                var linqParam = _method.GetParameters()[2].ParameterType;
                // Use the V2 provider when the enum defines it, otherwise its zero value.
                var linqValue = Enum.IsDefined(linqParam, "V2") ? Enum.Parse(linqParam, "V2") : Enum.ToObject(linqParam, 0);
                args = new[] { serializer, registry, linqValue };
            }
            else
            {
                args = new[] { serializer, registry };
            }

            try
            {
                // The method is invoked on the definition object itself, with the arguments
                // prepared for this shape.
                return _method.Invoke(definition, args)!;
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                // Surface the driver's original exception, unwrapped.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                // This line is never reached at runtime, because the captured exception is
                // rethrown with its original stack trace; the throw only satisfies the compiler's
                // requirement that the catch block end.
                throw;
            }
        }
    }
}
