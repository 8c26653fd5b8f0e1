using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using ObvaRen.Data.Authorization.Acl;

namespace ObvaRen.Data.Authorization.Gateway.Control
{
    /// <summary>
    /// Compiled, per-CLR-type accessor set for an entity that carries the
    /// portal-projected AclState. Built once per type (lazily, on first use,
    /// and cached) so per-entity work is a compiled getter/setter pair — no
    /// reflection on the request path.
    ///
    /// Name resolution is CLR-faithful: for a name a derived type declares
    /// with `new`, the derived (most-derived declaring type) member wins —
    /// plain Type.GetProperty(name) is ambiguous in that case,
    /// and reading the base member can silently go stale.
    /// </summary>
    internal sealed class AclEntityShape
    {
        private static readonly ConcurrentDictionary<Type, AclEntityShape> Shapes =
            new ConcurrentDictionary<Type, AclEntityShape>();

        /// <summary>The properties read/written by name.</summary>
        public sealed class AclProperty
        {
            public string Name;
            /// <summary>Compiled getter returning the boxed property value.</summary>
            public Func<object, object> Get;
            /// <summary>Compiled setter; null input sets null (converted per type).</summary>
            public Action<object, string[]> Set;
        }

        /// <summary>
        /// Build depends only on the type. If concurrent first calls run it more than once,
        /// GetOrAdd keeps a single result and the extra copies are harmless.
        /// </summary>
        public static AclEntityShape For(Type type) =>
            Shapes.GetOrAdd(type, Build);

        /// <summary>
        /// Public read/write AclState properties of a supported collection type,
        /// one compiled accessor pair each.
        /// </summary>
        public IReadOnlyList<AclProperty> Properties { get; private set; }

        /// <summary>Any non-discarded AclState field is declared.</summary>
        public bool HasAnyAclProperty { get; private set; }

        /// <summary>
        /// Problems remediable in the entity's own code, determined from the
        /// entity shape alone: (a) a decision field absent from the concrete
        /// type, (b) a non-discarded field declared but not public read/write
        /// or not of a supported collection type. Discarded fields never
        /// produce a problem.
        /// </summary>
        public IReadOnlyList<string> Problems { get; private set; }

        /// <summary>False when the shape cannot be a valid AclState carrier.</summary>
        public bool IsComplete
        {
            // A type declaring no fields, or only discarded ones, is incomplete even with an empty
            // Problems list.
            get { return HasAnyAclProperty && Problems.Count == 0; }
        }

        /// <summary>Existing business-meaning reads (not in AllFields).</summary>
        public bool HasUserIdProperty { get; private set; }
        public Func<object, string> UserId { get; private set; }
        public Func<object, string> PersonId { get; private set; }
        public Func<object, IEnumerable<string>> Recipients { get; private set; }

        private static AclEntityShape Build(Type type)
        {
            AclEntityShape shape = new AclEntityShape();
            List<AclProperty> props = new List<AclProperty>();
            List<string> problems = new List<string>();

            // Field names are matched case-sensitively.
            HashSet<string> decisionFields =
                new HashSet<string>(AclFields.DecisionFields, StringComparer.Ordinal);

            foreach (string name in AclFields.AllFields)
            {
                // Discarded fields still get accessors when usable. They only don't count toward
                // HasAnyAclProperty or Problems.
                bool discardedByValue = AclFields.IsDiscardedField(name);

                PropertyInfo prop = Find(type, name);
                if (prop == null)
                {
                    if (decisionFields.Contains(name))
                    {
                        // Missing decision field — hard failure.
                        problems.Add("missing property " + name);
                    }
                    // Absent non-decision fields, discarded or not, are skipped without a problem.
                    continue;
                }
                if (!discardedByValue)
                {
                    // This is set before the accessibility and type checks, so a declared but
                    // unusable field still counts as present. IsComplete then stays false through
                    // Problems.
                    shape.HasAnyAclProperty = true;
                }

                Func<string[], object> convert = Converter(prop.PropertyType);
                // Find returns only public properties, but one may still have a non-public or
                // missing getter or setter. Both accessors must be public.
                bool publicRw = prop.GetMethod != null && prop.GetMethod.IsPublic
                    && prop.SetMethod != null && prop.SetMethod.IsPublic;
                if (!publicRw || convert == null)
                {
                    if (!discardedByValue)
                    {
                        // Non-public accessor or unsupported CLR type on a
                        // non-discarded field is a problem; discarded fields skip silently.
                        problems.Add("property " + name +
                            " must be public read/write of type string[] / List<string> / IEnumerable<string>");
                    }
                    continue;
                }

                AclProperty ap = new AclProperty();
                ap.Name = name;
                ap.Get = Getter(type, prop);
                ap.Set = Setter(type, prop, convert);
                props.Add(ap);
            }

            shape.Properties = props;
            shape.Problems = problems;

            PropertyInfo uid = Find(type, "UserId");
            if (uid != null && uid.PropertyType == typeof(string)
                && uid.GetMethod != null && uid.GetMethod.IsPublic)
            {
                shape.HasUserIdProperty = true;
                Func<object, object> get = Getter(type, uid);
                // UserId stays null unless this branch runs. Callers check HasUserIdProperty
                // first.
                shape.UserId = delegate (object o) { return (string)get(o); };
            }

            PropertyInfo pid = Find(type, "PersonId");
            if (pid != null && pid.PropertyType == typeof(string)
                && pid.GetMethod != null && pid.GetMethod.IsPublic)
            {
                Func<object, object> get = Getter(type, pid);
                // PersonId has no flag. A null delegate means no public string getter was found.
                shape.PersonId = delegate (object o) { return (string)get(o); };
            }

            PropertyInfo recipients = Find(type, "Recipients");
            if (recipients != null && recipients.PropertyType != typeof(string)
                && typeof(IEnumerable<string>).IsAssignableFrom(recipients.PropertyType)
                && recipients.GetMethod != null && recipients.GetMethod.IsPublic)
            {
                Func<object, object> get = Getter(type, recipients);
                // Recipients is null unless the property's type implements IEnumerable<string>.
                shape.Recipients = delegate (object o) { return (IEnumerable<string>)get(o); };
            }

            return shape;
        }

        /// <summary>
        /// Most-derived declaring-type wins on a name collision (a derived
        /// `new` redeclaration) — plain Type.GetProperty is ambiguous there.
        /// </summary>
        private static PropertyInfo Find(Type type, string name)
        {
            // Indexers are excluded because they cannot be read without arguments.
            List<PropertyInfo> candidates = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(delegate (PropertyInfo p) { return p.Name == name && p.GetIndexParameters().Length == 0; })
                .ToList();
            if (candidates.Count <= 1)
            {
                return candidates.FirstOrDefault();
            }
            // Deeper declaring type wins. For example, with Base : object and Derived : Base,
            // Depth gives Base 2 and Derived 3, so Derived's `new` redeclaration is returned.
            return candidates.OrderByDescending(delegate (PropertyInfo p) { return Depth(p.DeclaringType); }).First();
        }

        private static int Depth(Type t)
        {
            int depth = 0;
            while (t != null)
            {
                depth++;
                t = t.BaseType;
            }
            return depth;
        }

        /// <summary>
        /// Per-type setter conversion from string[] (the portal's value shape):
        /// string[] as a copy; List&lt;string&gt; as a new list; any other generic
        /// single-string-argument type assignable from string[] as an array copy.
        /// Unsupported types return null and are reported as a problem.
        /// </summary>
        private static Func<string[], object> Converter(Type t)
        {
            if (t == typeof(string[]))
            {
                // Copies, so the entity never shares the caller's array.
                return delegate (string[] a) { return a != null ? a.ToArray() : null; };
            }
            if (t == typeof(List<string>))
            {
                return delegate (string[] a) { return a != null ? new List<string>(a) : (object)null; };
            }
            // Covers interfaces that string[] implements, such as IEnumerable<string> and
            // IList<string>. The property then receives an array. A concrete type like
            // HashSet<string> fails IsAssignableFrom and is reported.
            if (t.IsGenericType && t.GetGenericArguments().Length == 1
                && t.GetGenericArguments()[0] == typeof(string)
                && t.IsAssignableFrom(typeof(string[])))
            {
                return delegate (string[] a) { return a != null ? a.ToArray() : null; };
            }
            return null;
        }

        private static Func<object, object> Getter(Type type, PropertyInfo prop)
        {
            ParameterExpression o = Expression.Parameter(typeof(object), "o");
            return Expression.Lambda<Func<object, object>>(
                Expression.Convert(Expression.Property(Expression.Convert(o, type), prop), typeof(object)),
                o).Compile();
        }

        private static Action<object, string[]> Setter(Type type, PropertyInfo prop, Func<string[], object> convert)
        {
            ParameterExpression o = Expression.Parameter(typeof(object), "o");
            ParameterExpression v = Expression.Parameter(typeof(object), "v");
            // The converter's output already matches the property type for every type Converter
            // accepts, so this cast succeeds.
            BinaryExpression assign = Expression.Assign(
                Expression.Property(Expression.Convert(o, type), prop),
                Expression.Convert(v, prop.PropertyType));
            Action<object, object> set = Expression.Lambda<Action<object, object>>(assign, o, v).Compile();
            // Conversion runs on every call, so each set stores a fresh collection.
            return delegate (object entity, string[] values) { set(entity, convert(values)); };
        }
    }
}
