/*
 * Walks a BSON aggregation expression recursively and collects the document field paths it reads
 * into an ExpressionReferences accumulator, raising the whole-document flag where a read cannot be
 * narrowed to named fields. Walk starts a Walker with an empty variable scope. Visit dispatches on
 * the value's type, VisitDocument separates operator objects from field-map objects, and
 * VisitOperator sends the variable-binding operators to handlers that add Binding entries to
 * copies of the scope. Each Binding object is shared between a scope copy and the handler that
 * created it, so a Used flag set while walking a body is visible to that handler afterwards.
 * Nesting deeper than MaxDepth throws through AnalysisDeny.Invalid.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson;

namespace ObvaRen.Data.Authorization.Analysis
{
    /// <summary>
    /// Walks an <b>arbitrary</b> BSON expression tree and records every document
    /// field it references ($field / $$var.field), resolving the iteration
    /// variables bound by <c>$let</c>, <c>$map</c>, <c>$filter</c> and
    /// <c>$reduce</c>. References to the whole document (<c>$$ROOT</c>,
    /// <c>$$CURRENT</c>, computed <c>$getField</c> names) set
    /// <see cref="ExpressionReferences.ReferencesWholeDocument"/>.
    /// </summary>
    public static class BsonFieldReferenceWalker
    {
        /// <summary>
        /// Each expression object adds two levels, one into VisitDocument and one into its argument
        /// or values, so about 60 nested objects fit under this limit.
        /// </summary>
        private const int MaxDepth = 120;

        /// <summary>Walks an expression into a fresh set of references.</summary>
        public static ExpressionReferences Walk(BsonValue expression)
        {
            var refs = new ExpressionReferences();
            Walk(expression, refs);
            return refs;
        }

        /// <summary>Walks an expression tree into the supplied accumulator.</summary>
        public static void Walk(BsonValue expression, ExpressionReferences into)
        {
            if (into == null) throw new ArgumentNullException(nameof(into));
            // The accumulator check comes first, so a null accumulator throws even when the
            // expression is null; a null expression records nothing.
            if (expression == null) return;
            // The scope starts empty, so any $$name other than ROOT or CURRENT is unknown at the
            // top level and records nothing.
            new Walker(into).Visit(expression, new Dictionary<string, Binding>(), 0);
        }

        /// <summary>Records a field key as a field reference.</summary>
        public static void AddKey(ExpressionReferences into, string key)
            => into.AddField(AnalysisDeny.ParsePath(key, "field reference"));

        /// <summary>An in-scope iteration variable: the document path it is bound
        /// to and whether it has been referenced.</summary>
        private sealed class Binding
        {
            /// <summary>
            /// An empty Path means the variable is bound to the document root, for example through
            /// $let vars {d: "$$ROOT"}; AddPath turns a reference to it into the whole-document
            /// flag.
            /// </summary>
            public string Path;          // null = unresolvable (projection/opaque)
            public bool Used;            // set when the variable is referenced
        }

        private sealed class Walker
        {
            private readonly ExpressionReferences _refs;

            public Walker(ExpressionReferences refs) => _refs = refs;

            /// <summary>
            /// Turns an empty path into the whole-document flag, so a bare "$" string or a
            /// reference to a root-bound variable marks every field as read.
            /// </summary>
            private void AddPath(string path)
            {
                if (string.IsNullOrEmpty(path)) { _refs.ReferencesWholeDocument = true; return; }
                _refs.AddField(AnalysisDeny.ParsePath(path, "expression field reference"));
            }

            /// Resolves an expression that denotes a document path (field
            /// reference or a referencing variable) to its dotted path. Returns
            /// false when the value is computed / opaque.
            private bool TryPathOf(BsonValue e, Dictionary<string, Binding> vars,
                out string path, out bool derived)
            {
                // Unlike HandleVariable, this resolves a path without recording it; callers choose
                // whether and when to add it. The variable is still marked Used.
                path = null; derived = false;
                if (e == null || !e.IsString) return false;
                var s = e.AsString;
                if (s.StartsWith("$$", StringComparison.Ordinal))
                {
                    var body = s.Substring(2);
                    var dot = body.IndexOf('.');
                    var name = dot < 0 ? body : body.Substring(0, dot);
                    var sub = dot < 0 ? null : body.Substring(dot + 1);
                    if (name == "ROOT" || name == "CURRENT")
                    {
                        // $$ROOT alone gives an empty path, meaning the whole document;
                        // $$CURRENT.a gives "a".
                        path = sub ?? string.Empty;
                        return true;
                    }
                    Binding b;
                    if (vars.TryGetValue(name, out b))
                    {
                        b.Used = true;
                        // derived is set only when a bound variable has no resolvable path.
                        if (b.Path == null) { derived = true; return false; } // computed element
                        // With "item" bound to "orders", "$$item.price" resolves to
                        // "orders.price"; with a root-bound variable, "$$d.a" resolves to "a".
                        path = sub == null ? b.Path
                            : (b.Path.Length == 0 ? sub : b.Path + "." + sub);
                        return true;
                    }
                    // The caller then visits the value, and HandleVariable also ignores the
                    // unknown name.
                    return false; // unknown $$var
                }
                // A bare "$" has length 1 and falls through to false.
                if (s.StartsWith("$", StringComparison.Ordinal) && s.Length > 1)
                {
                    path = s.Substring(1);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Records the path a $$variable reference reads. Unknown names, such as system
            /// variables other than ROOT and CURRENT, record nothing.
            /// </summary>
            private void HandleVariable(string body, Dictionary<string, Binding> vars)
            {
                var dot = body.IndexOf('.');
                var name = dot < 0 ? body : body.Substring(0, dot);
                var sub = dot < 0 ? null : body.Substring(dot + 1);

                if (name == "ROOT" || name == "CURRENT")
                {
                    // $$ROOT alone = whole document; $$ROOT.a = a; $$CURRENT = $$ROOT.
                    if (sub == null) { _refs.ReferencesWholeDocument = true; return; }
                    AddPath(sub);
                    return;
                }

                Binding b;
                if (vars.TryGetValue(name, out b))
                {
                    b.Used = true;
                    // The variable is bound to a computed value; the expression that produced it
                    // was walked when the variable was bound.
                    if (b.Path == null) return; // computed element
                    var full = sub == null ? b.Path
                        : (b.Path.Length == 0 ? sub : b.Path + "." + sub);
                    AddPath(full);
                }
            }

            public void Visit(BsonValue v, Dictionary<string, Binding> vars, int depth)
            {
                if (depth > MaxDepth)
                    throw AnalysisDeny.Invalid("Expression nesting is too deep.");

                // Only strings, arrays and documents can carry references; every other type falls
                // to default.
                switch (v.BsonType)
                {
                    case BsonType.String:
                    {
                        var s = v.AsString;
                        if (s.StartsWith("$$", StringComparison.Ordinal))
                            HandleVariable(s.Substring(2), vars);
                        else if (s.StartsWith("$", StringComparison.Ordinal))
                            AddPath(s.Substring(1));
                        // else: plain string literal — nothing to do.
                        break;
                    }
                    case BsonType.Array:
                        foreach (var item in v.AsBsonArray)
                            Visit(item, vars, depth + 1);
                        break;
                    case BsonType.Document:
                        VisitDocument(v.AsBsonDocument, vars, depth + 1);
                        break;
                    default:
                        // Numbers, booleans, dates, ObjectId, regex, null:
                        // no references.
                        break;
                }
            }

            private void VisitDocument(BsonDocument doc, Dictionary<string, Binding> vars, int depth)
            {
                // An empty object {} references nothing and is not treated as an operator.
                if (doc.ElementCount == 0) return;

                var first = doc.GetElement(0).Name;
                // Only the first key decides whether the object is an operator call.
                if (first.Length > 0 && first[0] == '$')
                {
                    // For example, {$add: [1, 2], $x: 1} throws, because an operator object must
                    // hold exactly one key.
                    if (doc.ElementCount != 1)
                        throw AnalysisDeny.Invalid(
                            "An expression object must contain exactly one operator ('" + first + "').");

                    VisitOperator(first, doc[0], vars, depth);
                    return;
                }

                // A field-map object such as {a: "$x", b: 1} has each value walked. A later key
                // starting with '$' throws.
                foreach (var e in doc)
                {
                    if (e.Name.Length > 0 && e.Name[0] == '$')
                        throw AnalysisDeny.Invalid("Mixed operator and field names in an expression object.");
                    Visit(e.Value, vars, depth + 1);
                }
            }

            /// <summary>
            /// Copies the scope so that bindings added for an inner body are not seen by sibling
            /// expressions. The Binding instance itself is shared, so Used set inside the body
            /// reaches the caller.
            /// </summary>
            private static Dictionary<string, Binding> Extend(
                Dictionary<string, Binding> vars, string name, Binding b)
            {
                var next = new Dictionary<string, Binding>(vars);
                next[name] = b;
                return next;
            }

            private void VisitOperator(string op, BsonValue arg,
                Dictionary<string, Binding> vars, int depth)
            {
                // Values under $literal are constants, so no strings inside them are read as
                // references.
                if (op == "$literal") return; // contents are not expressions

                if (op == "$function" || op == "$accumulator" || op == "$where")
                    throw AnalysisDeny.Unsupported(
                        "Server-side JavaScript (" + op + ") is not permitted.");

                if (op == "$let")
                {
                    VisitLet(arg, vars, depth);
                    return;
                }
                if (op == "$map")
                {
                    VisitMap(arg, vars, depth);
                    return;
                }
                if (op == "$filter")
                {
                    VisitFilter(arg, vars, depth);
                    return;
                }
                if (op == "$reduce")
                {
                    VisitReduce(arg, vars, depth);
                    return;
                }
                if (op == "$getField")
                {
                    VisitGetField(arg, vars, depth);
                    return;
                }
                // These operators get their own handling because their sortBy keys are field
                // names, not expressions.
                if (op == "$bottomN" || op == "$top" || op == "$bottom" || op == "$topN")
                {
                    VisitTopBottom(arg, vars, depth);
                    return;
                }

                // Everything else: the argument may be any expression.
                Visit(arg, vars, depth + 1);
            }

            /// <summary>
            /// Variable values are resolved against the outer scope (vars), not next, so one
            /// variable cannot refer to a sibling in the same vars block. A path-bound variable
            /// adds its path only when the in body references it.
            /// </summary>
            private void VisitLet(BsonValue arg, Dictionary<string, Binding> vars, int depth)
            {
                if (!arg.IsBsonDocument)
                    throw AnalysisDeny.Invalid("$let requires a document.");
                var doc = arg.AsBsonDocument;
                var next = new Dictionary<string, Binding>(vars);

                BsonValue bindings;
                if (doc.TryGetValue("vars", out bindings) && bindings.IsBsonDocument)
                {
                    foreach (var b in bindings.AsBsonDocument)
                    {
                        string p; bool d;
                        if (TryPathOf(b.Value, vars, out p, out d))
                            next[b.Name] = new Binding { Path = p };
                        else
                        {
                            // A value that is not a plain path is walked for its own references,
                            // and the variable is bound with no path.
                            Visit(b.Value, vars, depth + 1); // conservative, may touch $$ROOT
                            next[b.Name] = new Binding { Path = null };
                        }
                    }
                }

                BsonValue body;
                // Without "in", only the vars values are walked.
                if (doc.TryGetValue("in", out body))
                    Visit(body, next, depth + 1);
            }

            /// <summary>
            /// For {input: "$items", as: "it", in: "$$it.qty"} this records "items.qty". When the
            /// body never uses the element variable, "items" itself is recorded at the end.
            /// </summary>
            private void VisitMap(BsonValue arg, Dictionary<string, Binding> vars, int depth)
            {
                if (!arg.IsBsonDocument)
                    throw AnalysisDeny.Invalid("$map requires a document.");
                var doc = arg.AsBsonDocument;

                string name;
                BsonValue asValue;
                // Without a string "as", the element variable is named "this".
                name = doc.TryGetValue("as", out asValue) && asValue.IsString ? asValue.AsString : "this";

                BsonValue inputExpr, bodyExpr;
                // A missing input becomes null, which TryPathOf rejects and Visit ignores, so the
                // element gets no path.
                inputExpr = doc.TryGetValue("input", out inputExpr) ? inputExpr : BsonNull.Value;

                string inputPath = null;
                string p; bool derived;
                Binding elem;
                if (TryPathOf(inputExpr, vars, out p, out derived))
                {
                    inputPath = p;
                    elem = new Binding { Path = p };
                }
                else
                {
                    Visit(inputExpr, vars, depth + 1); // conservative, may touch $$ROOT
                    elem = new Binding { Path = null };
                }

                if (doc.TryGetValue("in", out bodyExpr))
                    Visit(bodyExpr, Extend(vars, name, elem), depth + 1);

                // An input path whose element was never referenced is still read.
                if (inputPath != null && !elem.Used)
                    AddPath(inputPath);
            }

            /// <summary>
            /// Unlike $map, the input is visited before the element is bound, so its path is
            /// recorded whether or not cond uses the element.
            /// </summary>
            private void VisitFilter(BsonValue arg, Dictionary<string, Binding> vars, int depth)
            {
                if (!arg.IsBsonDocument)
                    throw AnalysisDeny.Invalid("$filter requires a document.");
                var doc = arg.AsBsonDocument;

                string name;
                BsonValue asValue;
                name = doc.TryGetValue("as", out asValue) && asValue.IsString ? asValue.AsString : "this";

                BsonValue inputExpr;
                inputExpr = doc.TryGetValue("input", out inputExpr) ? inputExpr : BsonNull.Value;

                // The input is always read.
                Visit(inputExpr, vars, depth + 1);

                string p; bool derived;
                var elem = TryPathOf(inputExpr, vars, out p, out derived)
                    ? new Binding { Path = p }
                    : new Binding { Path = null };

                BsonValue cond, limit;
                if (doc.TryGetValue("cond", out cond))
                    Visit(cond, Extend(vars, name, elem), depth + 1);
                // limit is walked in the outer scope, without the element variable.
                if (doc.TryGetValue("limit", out limit))
                    Visit(limit, vars, depth + 1);
            }

            /// <summary>
            /// initialValue and input are walked in the outer scope. In the body, "this" is bound
            /// to the input element and "value" to the accumulator.
            /// </summary>
            private void VisitReduce(BsonValue arg, Dictionary<string, Binding> vars, int depth)
            {
                if (!arg.IsBsonDocument)
                    throw AnalysisDeny.Invalid("$reduce requires a document.");
                var doc = arg.AsBsonDocument;

                BsonValue init;
                if (doc.TryGetValue("initialValue", out init))
                    Visit(init, vars, depth + 1);

                BsonValue inputExpr;
                inputExpr = doc.TryGetValue("input", out inputExpr) ? inputExpr : BsonNull.Value;

                string inputPath = null;
                string p; bool derived;
                Binding elem;
                if (TryPathOf(inputExpr, vars, out p, out derived))
                {
                    inputPath = p;
                    elem = new Binding { Path = p };
                }
                else
                {
                    Visit(inputExpr, vars, depth + 1);
                    elem = new Binding { Path = null };
                }

                // "value" has no path, so $$value.x in the body records nothing.
                var scope = Extend(Extend(vars, "this", elem),
                                   "value", new Binding { Path = null });
                BsonValue body;
                if (doc.TryGetValue("in", out body))
                    Visit(body, scope, depth + 1);

                if (inputPath != null && !elem.Used)
                    AddPath(inputPath);
            }

            private void VisitGetField(BsonValue arg, Dictionary<string, Binding> vars, int depth)
            {
                // Positional: plain string = field path; anything else is an expression.
                if (arg.IsString)
                {
                    // The argument string goes to ParsePath as a field path, not as an expression.
                    AddPath(arg.AsString);
                    return;
                }
                if (!arg.IsBsonDocument)
                {
                    Visit(arg, vars, depth + 1);
                    return;
                }
                var doc = arg.AsBsonDocument;

                // Named form: {input, field}. With an explicit input both parts are
                // walked as expressions; otherwise the field is read from the
                // current document.
                bool hasInput;
                BsonValue input;
                // With an explicit input, the field is read from that input, so both are walked as
                // ordinary expressions and the whole-document flag is not set here.
                hasInput = doc.TryGetValue("input", out input);
                BsonValue field;
                doc.TryGetValue("field", out field);

                if (hasInput)
                {
                    Visit(input, vars, depth + 1);
                    if (field != null) Visit(field, vars, depth + 1);
                    return;
                }

                string name = null;
                if (field != null)
                {
                    // A string starting with '$' is an expression, not a constant name, so it
                    // falls through to the computed case.
                    if (field.IsString && !field.AsString.StartsWith("$", StringComparison.Ordinal))
                        name = field.AsString; // plain field name
                    else if (field.IsBsonDocument
                        && field.AsBsonDocument.ElementCount == 1
                        && field.AsBsonDocument.Contains("$literal")
                        && field.AsBsonDocument["$literal"].IsString)
                        name = field.AsBsonDocument["$literal"].AsString;
                }
                // For example, {field: "price"} or {field: {$literal: "price"}} records "price".
                if (name != null) { AddPath(name); return; }

                // Computed field name: the value could be any field's value, so
                // the whole document is read; then walk the field expression itself.
                _refs.ReferencesWholeDocument = true;
                // For example, {field: "$name"} sets the whole-document flag and also records
                // "name".
                if (field != null) Visit(field, vars, depth + 1);
            }

            /// <summary>
            /// $top/$bottom/$topN/$bottomN: the sortBy keys name document fields
            /// and are recorded as field references; the other arguments are
            /// walked as expressions.
            /// </summary>
            private void VisitTopBottom(BsonValue arg, Dictionary<string, Binding> vars, int depth)
            {
                // A non-document argument is walked as a plain expression.
                if (!arg.IsBsonDocument)
                {
                    Visit(arg, vars, depth + 1);
                    return;
                }
                foreach (var e in arg.AsBsonDocument)
                {
                    // sortBy {score: -1} records "score"; the direction values are not walked.
                    if (e.Name == "sortBy" && e.Value.IsBsonDocument)
                    {
                        foreach (var f in e.Value.AsBsonDocument)
                            AddPath(f.Name);
                        continue;
                    }
                    // n / output may hold expressions carrying $$ROOT/$$CURRENT
                    // and must be walked.
                    Visit(e.Value, vars, depth + 1);
                }
            }
        }
    }
}
