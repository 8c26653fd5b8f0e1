using MongoDB.Bson;

namespace ObvaRen.Data.Authorization.Analysis
{
    /// <summary>
    /// Typed denials for unsupported or invalid constructs (e.g. a $expr/$function that cannot be
    /// statically analyzed against the frozen schema). Callers catch them and deny.
    /// </summary>
    internal static class AnalysisDeny
    {
        public static DataAccessDeniedException Unsupported(string detail, params string[] fields)
        {
            return new DataAccessDeniedException(
                DenyCode.UnsupportedOperation, detail, null, fields);
        }

        public static DataAccessDeniedException Invalid(string detail, params string[] fields)
        {
            return new DataAccessDeniedException(
                DenyCode.InvalidPlan, detail, null, fields);
        }

        /// <summary>
        /// Parses a driver-rendered field name and converts a FieldPath syntax error into
        /// the typed denial every analyzer throws, so a raw ArgumentException does not
        /// escape the fail-closed handling upstream.
        /// </summary>
        public static FieldPath ParsePath(string raw, string context)
        {
            try
            {
                // Wraps only ArgumentException; any other failure from parsing propagates
                // unchanged.
                return FieldPath.Parse(raw);
            }
            catch (ArgumentException ex)
            {
                throw new DataAccessDeniedException(
                    DenyCode.UnsupportedOperation, context + ": " + ex.Message, null, new[] { raw ?? string.Empty });
            }
        }

        public static string Join(string prefix, string name)
        {
            // An empty prefix means a top-level field, e.g. Join("", "a") is "a" and Join("a",
            // "b") is "a.b".
            return string.IsNullOrEmpty(prefix) ? name : prefix + "." + name;
        }
    }

    /// <summary>Composes canonical filters with AND semantics.</summary>
    public static class FilterComposer
    {
        /// <summary>
        /// Returns <c>{ $and: [left, right] }</c> with empty/null operands skipped — <c>$and</c>
        /// keeps both conditions where a plain document merge would override duplicate keys.
        /// Operands are defensively cloned.
        /// </summary>
        public static BsonDocument And(BsonDocument? left, BsonDocument? right)
        {
            // An empty document is treated as "no condition", so it never appears inside $and.
            var left1 = left is null || left.ElementCount == 0 ? null : (BsonDocument)left.DeepClone();
            var right1 = right is null || right.ElementCount == 0 ? null : (BsonDocument)right.DeepClone();
            if (left1 is null && right1 is null)
            {
                return new BsonDocument();
            }

            if (left1 is null)
            {
                return right1!;
            }

            if (right1 is null)
            {
                return left1;
            }

            // Example: And({a:1},{a:2}) gives {$and:[{a:1},{a:2}]}, keeping both, where merging
            // would leave only a:2.
            return new BsonDocument("$and", new BsonArray { left1, right1 });
        }

        public static BsonDocument And(params BsonDocument?[] parts)
        {
            BsonDocument? acc = null;
            foreach (var part in parts)
            {
                // Each step clones through the two-operand And, so nesting grows to the left:
                // three parts give {$and:[{$and:[p1,p2]},p3]}.
                acc = acc is null ? part is null ? null : And(part, null) : And(acc, part);
            }

            return acc ?? new BsonDocument();
        }
    }

    /// <summary>
    /// The field paths an expression can read, keyed for touch projection. A root reference sets
    /// <see cref="ReferencesWholeDocument"/>, which projects as a whole-resource touch.
    /// </summary>
    public sealed class ExpressionReferences
    {
        private readonly System.Collections.Generic.List<FieldPath> _fields = new();
        private readonly System.Collections.Generic.HashSet<string> _seen = new(System.StringComparer.Ordinal);

        public System.Collections.Generic.IReadOnlyList<FieldPath> Fields => _fields;
        public bool ReferencesWholeDocument { get; internal set; }

        internal void AddField(FieldPath p)
        {
            // The root path is never stored in the field list; it only sets the whole-document
            // flag.
            if (p.IsRoot)
            {
                ReferencesWholeDocument = true;
                return;
            }

            // Deduplicates by path text, keeping first-seen order.
            if (_seen.Add(p.Value))
            {
                _fields.Add(p);
            }
        }

        public void AddTo(FieldTouchSet set, DataAction action, string source)
        {
            foreach (var f in _fields)
            {
                set.Add(f, action, TouchScope.Subtree, source);
            }

            if (ReferencesWholeDocument)
            {
                // Emitted after the individual fields, so the whole-resource touch is added in
                // addition to them, not in place of them.
                set.Add(FieldPath.Root, action, TouchScope.Subtree, source);
            }
        }
    }
}
