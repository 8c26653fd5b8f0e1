/*
 * Turns a MongoDB update, either an operator document or (when allowed) a pipeline array, into
 * field touches: a path, an action (Read, Update or Create), a scope and the operator that caused
 * it. Analyze checks the top-level shape, then sends each operator/field pair through
 * ApplyOperator, which resolves the path with StripPositional and records writes, plus every field
 * inside written values through AddPresent. A fresh Ctx per call holds the schema, options, raw
 * touches, recorded operations and the filtered-positional identifiers that were seen.
 * ValidateArrayFilters must run after all operators, and the raw touches are then expanded against
 * the schema. DocumentCreateTouches reuses AddPresent for whole inserted documents.
 */
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObvaRen.Data.Authorization.Analysis;

/// <summary>
/// Maps a MongoDB update definition onto field touches.
/// </summary>
public static class UpdateAnalyzer
{
	/// <summary>
	/// Matches a filtered positional segment such as "$[elem]" whose identifier starts with a
	/// letter, and captures the identifier in group 1. StripPositional tests this before
	/// Positional, so only these segments record identifier usage.
	/// </summary>
	private static readonly Regex IdentifierSegment =
		new Regex("^\\$\\[([A-Za-z][A-Za-z0-9_]*)\\]$", RegexOptions.Compiled);

	/// <summary>
	/// Matches segments that address array elements: a numeric index, "$", "$[]" or "$[name]".
	/// StripPositional drops them so the touch lands on the array field. $rename rejects any
	/// segment that matches.
	/// </summary>
	private static readonly Regex Positional =
		new Regex("^(\\d+|\\$|\\$\\[[A-Za-z0-9_]*\\])$", RegexOptions.Compiled);

	/// <summary>
	/// Any top-level key outside this set is rejected in Analyze before any field is processed.
	/// </summary>
	private static readonly HashSet<string> Known = new(StringComparer.Ordinal)
	{
		"$set", "$setOnInsert", "$unset", "$inc", "$mul", "$min", "$max", "$rename",
		"$currentDate", "$bit", "$push", "$addToSet", "$pull", "$pullAll", "$pop"
	};

	/// <summary>
	/// $push may use all four modifiers, but ApplyPushLike allows only $each for $addToSet.
	/// </summary>
	private static readonly HashSet<string> PushModifiers = new(StringComparer.Ordinal)
	{
		"$each", "$position", "$slice", "$sort"
	};

	private static readonly HashSet<string> PipelineStages = new(StringComparer.Ordinal)
	{
		"$set", "$addFields", "$unset"
	};

	/// <summary>
	/// Holds the mutable state for one analysis. Each call builds its own instance, so the static
	/// class shares nothing between calls.
	/// </summary>
	private sealed class Ctx
	{
		public IEntitySchema Schema = null!;
		public UpdateAnalyzerOptions Options = null!;
		public FieldTouchSet Raw = null!;
		public readonly List<UpdateOperation> Operations = new();
		/// <summary>
		/// Maps each filtered-positional identifier to the distinct array paths it was used under,
		/// with positional segments removed. For example, "items.$[it].qty" adds "items" under
		/// "it".
		/// </summary>
		public readonly Dictionary<string, List<string>> IdentifierUsage =
			new(StringComparer.Ordinal);
	}

	/// <summary>Analyzes an update definition.</summary>
	/// <param name="update">An operator document or a pipeline array.</param>
	/// <param name="arrayFilters">The options' array filters.</param>
	/// <param name="schema">The entity schema.</param>
	/// <param name="options">Update options.</param>
	public static UpdateAnalysis Analyze(BsonValue update,
		IEnumerable<BsonDocument> arrayFilters, IEntitySchema schema,
		UpdateAnalyzerOptions? options = null)
	{
		if (update is null) throw new ArgumentNullException(nameof(update));
		if (schema is null) throw new ArgumentNullException(nameof(schema));
		options ??= new UpdateAnalyzerOptions();

		var ctx = new Ctx { Schema = schema, Options = options, Raw = new FieldTouchSet() };
		// A null arrayFilters is treated as empty. The sequence is materialized once because it is
		// both counted here and walked in ValidateArrayFilters.
		var filters = arrayFilters is null ? new List<BsonDocument>() : arrayFilters.ToList();

		// Pipeline updates must be enabled in the options and cannot carry arrayFilters. Their
		// result is flagged IsPipeline = true.
		if (update.IsBsonArray)
		{
			if (!options.AllowPipelineUpdates)
				throw AnalysisDeny.Unsupported(
					"Update pipelines are not permitted.", Array.Empty<string>());
			if (filters.Count > 0)
				throw AnalysisDeny.Invalid(
					"arrayFilters cannot be combined with an update pipeline.", Array.Empty<string>());
			AnalyzePipeline(update.AsBsonArray, ctx);
			return new UpdateAnalysis(true, ctx.Operations, ctx.Raw, ctx.Raw.Expand(schema));
		}

		if (!update.IsBsonDocument)
			throw AnalysisDeny.Invalid(
				"An update must be an operator document" +
				(options.AllowPipelineUpdates ? " or a pipeline." : "."), Array.Empty<string>());

		var doc = update.AsBsonDocument;
		if (doc.ElementCount == 0)
			throw AnalysisDeny.Invalid("Empty update document.", Array.Empty<string>());

		// Counts the keys that start with "$". Zero means a replacement document, and a count
		// below ElementCount means operators mixed with plain fields. For example,
		// {"$set":{...},"name":"x"} gives opCount 1 against ElementCount 2 and is rejected.
		var opCount = doc.Names.Count(n => n.StartsWith("$", StringComparison.Ordinal));
		if (opCount == 0)
			throw AnalysisDeny.Invalid(
				"A replacement document is not an update; replacements must go through " +
				"ReplaceDiffPlanner.", Array.Empty<string>());
		if (opCount != doc.ElementCount)
			throw AnalysisDeny.Invalid(
				"An update document must not mix operators and plain fields.", Array.Empty<string>());

		// The whole document is validated first, so an unknown operator or a non-document or empty
		// operand anywhere stops the analysis before ApplyOperator runs.
		foreach (var element in doc)
		{
			if (!Known.Contains(element.Name))
				throw AnalysisDeny.Unsupported(
					"Unknown or unsupported update operator '" + element.Name + "'.", Array.Empty<string>());
			if (!element.Value.IsBsonDocument || element.Value.AsBsonDocument.ElementCount == 0)
				throw AnalysisDeny.Invalid(
					"Operator " + element.Name + " requires a non-empty document of fields.", Array.Empty<string>());
		}

		foreach (var element in doc)
		foreach (var field in element.Value.AsBsonDocument)
			ApplyOperator(element.Name, field.Name, field.Value, ctx);

		// Must follow the operator loop, because StripPositional fills IdentifierUsage while those
		// paths are resolved.
		ValidateArrayFilters(filters, ctx);
		return new UpdateAnalysis(false, ctx.Operations, ctx.Raw, ctx.Raw.Expand(schema));
	}

	/// <summary>
	/// Resolves an update path to a schema FieldPath, recording any
	/// filtered-positional segment's identifier. A filtered-positional
	/// segment resolves to the containing array.
	/// </summary>
	private static string StripPositional(string rawPath, Ctx ctx, string op, out FieldPath path)
	{
		if (string.IsNullOrWhiteSpace(rawPath))
			throw AnalysisDeny.Invalid("Empty field name in " + op + ".", Array.Empty<string>());
		// Collects only the named segments. For "items.$[it].qty", "items" is added, "$[it]"
		// records identifier "it" under "items", and "qty" is added, giving "items.qty".
		var segments = new List<string>();
		foreach (var raw in rawPath.Split('.'))
		{
			if (raw.Length == 0)
				throw AnalysisDeny.Unsupported(
					"Empty path segment in '" + rawPath + "'.", new[] { rawPath });
			var id = IdentifierSegment.Match(raw);
			if (id.Success)
			{
				var identifier = id.Groups[1].Value;
				if (!ctx.IdentifierUsage.TryGetValue(identifier, out var where))
					ctx.IdentifierUsage[identifier] = where = new List<string>();
				var containing = string.Join(".", segments);
				// A filtered-positional segment in first position has no containing array to
				// attach to.
				if (segments.Count == 0)
					throw AnalysisDeny.Invalid(
						"Positional operator without an array path in '" + rawPath + "'.", new[] { rawPath });
				if (!where.Contains(containing)) where.Add(containing);
				continue;
			}
			// "$", "$[]" and numeric indexes are dropped, so "grades.0" resolves to "grades".
			if (Positional.IsMatch(raw)) continue;
			// Any other "$"-prefixed segment is rejected only after both positional patterns have
			// failed to match.
			if (raw[0] == '$')
				throw AnalysisDeny.Unsupported(
					"Field names starting with '$' are not permitted ('" + rawPath + "').", new[] { rawPath });
			segments.Add(raw);
		}
		if (segments.Count == 0)
			throw AnalysisDeny.Invalid("Only positional segments in '" + rawPath + "'.", new[] { rawPath });
		path = FieldPath.Parse(string.Join(".", segments));
		return string.Join(".", segments);
	}

	private static void Write(Ctx ctx, FieldPath path, DataAction action, TouchScope scope, string op) =>
		ctx.Raw.Add(path, action, scope, op);

	private static void ApplyOperator(string op, string rawPath, BsonValue value, Ctx ctx)
	{
		// The operand of $rename is a destination path, not a value, so it takes its own route and
		// records two operations.
		if (op == "$rename")
		{
			ApplyRename(rawPath, value, ctx);
			return;
		}
		StripPositional(rawPath, ctx, op, out var path);
		ctx.Operations.Add(new UpdateOperation(op, rawPath, path));

		var watch = ctx.Options.TreatConditionalOperatorsAsReads;
		var upsert = ctx.Options.IsUpsert;

		switch (op)
		{
			// $set replaces everything below the path, hence the Subtree scope. AddPresent also
			// records each field inside the new value as Exact. On upsert, the same path and
			// contents are Creates, because they may become part of the inserted document.
			case "$set":
				Write(ctx, path, DataAction.Update, TouchScope.Subtree, op);
				AddPresent(ctx, path.Value, value, DataAction.Update, op);
				if (upsert)
				{
					Write(ctx, path, DataAction.Create, TouchScope.Exact, op);
					AddPresent(ctx, path.Value, value, DataAction.Create, op);
				}
				break;

			// Contributes only Creates, since these values are written only when the upsert
			// inserts.
			case "$setOnInsert":
				if (!upsert)
					throw AnalysisDeny.Invalid("$setOnInsert is only valid for an upsert.", new[] { rawPath });
				Write(ctx, path, DataAction.Create, TouchScope.Exact, op);
				AddPresent(ctx, path.Value, value, DataAction.Create, op);
				break;

			// Removal affects the whole subtree. No Create is added even on upsert.
			case "$unset":
				Write(ctx, path, DataAction.Update, TouchScope.Subtree, op);
				break;

			// These operators change only the scalar at the path, so the scope is Exact, and on
			// upsert that field may be created.
			case "$inc":
			case "$mul":
			case "$bit":
			case "$currentDate":
				Write(ctx, path, DataAction.Update, TouchScope.Exact, op);
				if (upsert) Write(ctx, path, DataAction.Create, TouchScope.Exact, op);
				break;

			case "$min":
			case "$max":
				Write(ctx, path, DataAction.Update, TouchScope.Exact, op);
				// $min and $max compare against the current value, so that comparison can
				// optionally count as a read.
				if (watch) Write(ctx, path, DataAction.Read, TouchScope.Subtree, op);
				if (upsert) Write(ctx, path, DataAction.Create, TouchScope.Exact, op);
				break;

			case "$push":
			case "$addToSet":
				ApplyPushLike(op, path, value, ctx);
				break;

			case "$pull":
			{
				// A document operand is a condition, and FilterAnalyzer.CollectScoped records it
				// relative to the array path. Any other operand is compared against whole
				// elements, so the array subtree is read.
				Write(ctx, path, DataAction.Update, TouchScope.Subtree, op);
				if (value.IsBsonDocument)
					FilterAnalyzer.CollectScoped(value.AsBsonDocument, path.Value, ctx.Raw);
				else
					Write(ctx, path, DataAction.Read, TouchScope.Subtree, op);
				break;
			}

			case "$pullAll":
				if (!value.IsBsonArray)
					throw AnalysisDeny.Invalid("$pullAll requires an array.", new[] { rawPath });
				Write(ctx, path, DataAction.Update, TouchScope.Subtree, op);
				if (watch) Write(ctx, path, DataAction.Read, TouchScope.Subtree, op);
				break;

			case "$pop":
				Write(ctx, path, DataAction.Update, TouchScope.Subtree, op);
				break;

			default:
				throw AnalysisDeny.Unsupported(
					"Unsupported update operator '" + op + "'.", Array.Empty<string>());
		}

		// Placed after the switch because ApplyPushLike is shared with $push. Only $addToSet
		// inspects existing elements for duplicates.
		if (op == "$addToSet" && watch)
			Write(ctx, path, DataAction.Read, TouchScope.Subtree, op);
	}

	// Both paths are writes.
	private static void ApplyRename(string rawSrc, BsonValue dstValue, Ctx ctx)
	{
		if (!dstValue.IsString)
			throw AnalysisDeny.Invalid("$rename requires a string destination.", new[] { rawSrc });
		var rawDst = dstValue.AsString;
		// Both raw paths are checked before StripPositional, so $rename never records an
		// identifier and always works on plain named paths.
		foreach (var rawPath in new[] { rawSrc, rawDst })
		foreach (var segment in rawPath.Split('.'))
		{
			if (Positional.IsMatch(segment))
				throw AnalysisDeny.Unsupported(
					"$rename cannot use positional or array-index segments ('" + rawPath + "').",
					new[] { rawPath });
		}
		StripPositional(rawSrc, ctx, "$rename", out var src);
		StripPositional(rawDst, ctx, "$rename", out var dst);
		ctx.Operations.Add(new UpdateOperation("$rename", rawSrc, src));
		ctx.Operations.Add(new UpdateOperation("$rename", rawDst, dst));
		// The source is read, because its value moves, and updated, because it is removed. The
		// destination is overwritten as a whole subtree.
		Write(ctx, src, DataAction.Read, TouchScope.Subtree, "$rename");
		Write(ctx, src, DataAction.Update, TouchScope.Subtree, "$rename");
		Write(ctx, dst, DataAction.Update, TouchScope.Subtree, "$rename");
	}

	// A push modifies the array.
	private static void ApplyPushLike(string op, FieldPath path, BsonValue value, Ctx ctx)
	{
		var upsert = ctx.Options.IsUpsert;
		IEnumerable<BsonValue> after;
		var positionDependent = false;

		// The operand counts as a modifier document only when its first key starts with "$". For
		// example, {"$each":[...]} uses modifiers, while {"a":1} is pushed as one element. Any
		// later key that is not a known modifier is rejected by the loop.
		if (value.IsBsonDocument && value.AsBsonDocument.ElementCount > 0
			&& value.AsBsonDocument.GetElement(0).Name.StartsWith("$", StringComparison.Ordinal))
		{
			var mods = value.AsBsonDocument;
			foreach (var element in mods)
			{
				if (!PushModifiers.Contains(element.Name)
					|| (op == "$addToSet" && element.Name != "$each"))
					throw AnalysisDeny.Unsupported(
						"Unsupported modifier '" + element.Name + "' for " + op + ".", new[] { path.Value });
			}
			if (!mods.Contains("$each") || !mods["$each"].IsBsonArray)
				throw AnalysisDeny.Invalid(op + " modifiers require an $each array.", new[] { path.Value });
			after = mods["$each"].AsBsonArray;
			// $slice and $sort can drop or reorder existing elements, which widens the update from
			// Exact to Subtree.
			if (mods.Contains("$slice")) positionDependent = true;
			if (mods.Contains("$sort"))
			{
				positionDependent = true;
				var sort = mods["$sort"];
				if (sort.IsBsonDocument)
				{
					// Sorting by a document reads each sort key under the array. For example,
					// {"score":-1} on "items" reads "items.score". A numeric sort orders whole
					// elements and records no field reads.
					foreach (var key in sort.AsBsonDocument)
						ctx.Raw.Add(AnalysisDeny.Join(path.Value, key.Name), DataAction.Read,
							TouchScope.Subtree, op + ".$sort");
				}
				else if (!sort.IsNumeric)
					throw AnalysisDeny.Invalid("Invalid $sort modifier.", new[] { path.Value });
			}
		}
		else
		{
			after = new[] { value };
		}

		Write(ctx, path, DataAction.Update, positionDependent ? TouchScope.Subtree : TouchScope.Exact, op);
		if (upsert) Write(ctx, path, DataAction.Create, TouchScope.Exact, op);
		foreach (var item in after)
		{
			// The fields of each pushed element are recorded under the array path itself. For
			// example, pushing {"qty":2} to "items" records "items.qty" as Exact.
			AddPresent(ctx, path.Value, item, DataAction.Update, op, elementOfArray: true);
			if (upsert) AddPresent(ctx, path.Value, item, DataAction.Create, op, elementOfArray: true);
		}
	}

	// Every field present in a written value, at its absolute path.
	private static void AddPresent(
		Ctx ctx, string basePath, BsonValue value, DataAction action, string op,
		bool elementOfArray = false, int depth = 0)
	{
		// Caps recursion at 33 levels of nesting, so a deeply nested written value is rejected
		// rather than walked.
		if (depth > 32)
			throw AnalysisDeny.Invalid("Written value is nested too deeply.", new[] { basePath });
		// When the base path resolves to a Dictionary or Opaque node, its keys are not schema
		// fields, so nothing below it is recorded. An empty base path, as for a root insert, skips
		// this lookup.
		if (basePath.Length > 0
			&& ctx.Schema.TryResolve(AnalysisDeny.ParsePath(basePath, op), out var node)
			&& (node.Kind == FieldKind.Dictionary || node.Kind == FieldKind.Opaque))
			return;

		if (value.IsBsonDocument)
		{
			foreach (var element in value.AsBsonDocument)
			{
				if (element.Name.StartsWith("$", StringComparison.Ordinal))
					throw AnalysisDeny.Unsupported(
						"Field names starting with '$' are not permitted in written values ('" +
						element.Name + "').", new[] { AnalysisDeny.Join(basePath, element.Name) });
				var child = AnalysisDeny.Join(basePath, element.Name);
				var childPath = AnalysisDeny.ParsePath(child, op);
				// Every child key is recorded as Exact. The walk descends into its value unless
				// the schema resolves it to a Dictionary or Opaque node, and children that do not
				// resolve are still descended into.
				ctx.Raw.Add(childPath, action, TouchScope.Exact, op);
				if (!ctx.Schema.TryResolve(childPath, out var childNode)
					|| (childNode.Kind != FieldKind.Dictionary && childNode.Kind != FieldKind.Opaque))
					AddPresent(ctx, child, element.Value, action, op, false, depth + 1);
			}
		}
		else if (value.IsBsonArray)
		{
			// Array elements keep the array's own path, so fields of documents inside the array
			// map to "array.field". Scalar elements add nothing beyond the array's own touch.
			foreach (var item in value.AsBsonArray)
				AddPresent(ctx, basePath, item, action, op, false, depth + 1);
		}
	}

	/// <summary>
	/// The root touches of a document being inserted: every present field
	/// at its absolute path.
	/// </summary>
	public static FieldTouchSet DocumentCreateTouches(BsonDocument document, IEntitySchema schema)
	{
		if (document is null) throw new ArgumentNullException(nameof(document));
		if (schema is null) throw new ArgumentNullException(nameof(schema));
		// Default options are enough, because only AddPresent runs, and every present field
		// becomes a Create at its absolute path.
		var ctx = new Ctx { Schema = schema, Options = new UpdateAnalyzerOptions(), Raw = new FieldTouchSet() };
		AddPresent(ctx, string.Empty, document, DataAction.Create, "insert");
		return ctx.Raw;
	}

	private static void ValidateArrayFilters(List<BsonDocument> filters, Ctx ctx)
	{
		var declared = new HashSet<string>(StringComparer.Ordinal);
		foreach (var filter in filters)
		{
			// Each filter must name exactly one identifier, found by CollectIdentifiers. For
			// example, {"it.qty":{"$gt":1}} gives {"it"}, while {"a.x":1,"b.y":1} gives two and is
			// rejected.
			var ids = new HashSet<string>(StringComparer.Ordinal);
			CollectIdentifiers(filter, ids, 0);
			if (ids.Count != 1)
				throw AnalysisDeny.Invalid(
					"Each arrayFilters element must reference exactly one identifier.", Array.Empty<string>());
			var id = ids.First();
			if (!declared.Add(id))
				throw AnalysisDeny.Invalid(
					"Duplicate arrayFilters identifier '" + id + "'.", Array.Empty<string>());
			// An identifier that is declared but never used in the update is rejected, just as a
			// used but undeclared one is rejected after the loop.
			if (!ctx.IdentifierUsage.TryGetValue(id, out var where))
				throw AnalysisDeny.Invalid(
					"arrayFilters identifier '" + id + "' is not used in the update.", Array.Empty<string>());
			foreach (var container in where)
			{
				var captured = container;
				// Rewrites each filter key from identifier-relative to schema-absolute for every
				// array the identifier was used under. For example, with container "items",
				// "it.qty" becomes "items.qty" and a bare "it" becomes "items". The results go
				// into ctx.Raw.
				FilterAnalyzer.CollectMapped(filter, key =>
				{
					var identifier = key.IndexOf('.');
					var segment = identifier < 0 ? key : key.Substring(0, identifier);
					if (segment != id)
						throw AnalysisDeny.Invalid(
							"arrayFilters condition does not start with its identifier.", Array.Empty<string>());
					return identifier < 0 ? captured : captured + key.Substring(identifier);
				}, ctx.Raw);
			}
		}
		foreach (var used in ctx.IdentifierUsage.Keys)
		{
			if (!declared.Contains(used))
				throw AnalysisDeny.Invalid(
					"The update uses identifier '" + used + "' without a matching arrayFilters entry.",
					Array.Empty<string>());
		}
	}

	private static void CollectIdentifiers(BsonDocument doc, HashSet<string> ids, int depth)
	{
		if (depth > 32)
			throw AnalysisDeny.Invalid("arrayFilters nesting is too deep.", Array.Empty<string>());
		foreach (var element in doc)
		{
			// Descends only into $and, $or and $nor arrays, skips other "$" operators, and takes
			// the part of each field key before its first dot.
			if (element.Name == "$and" || element.Name == "$or" || element.Name == "$nor")
			{
				if (element.Value.IsBsonArray)
					foreach (var sub in element.Value.AsBsonArray)
						if (sub.IsBsonDocument) CollectIdentifiers(sub.AsBsonDocument, ids, depth + 1);
			}
			else if (!element.Name.StartsWith("$", StringComparison.Ordinal))
			{
				var dot = element.Name.IndexOf('.');
				ids.Add(dot < 0 ? element.Name : element.Name.Substring(0, dot));
			}
		}
	}

	private static void AnalyzePipeline(BsonArray stages, Ctx ctx)
	{
		if (stages.Count == 0)
			throw AnalysisDeny.Invalid("Empty update pipeline.", Array.Empty<string>());
		foreach (var item in stages)
		{
			// Each stage must be a one-key document whose key is $set, $addFields or $unset.
			if (!item.IsBsonDocument || item.AsBsonDocument.ElementCount != 1)
				throw AnalysisDeny.Invalid(
					"Each pipeline stage must be a single-operator document.", Array.Empty<string>());
			var stage = item.AsBsonDocument.GetElement(0);
			if (!PipelineStages.Contains(stage.Name))
				throw AnalysisDeny.Unsupported(
					"Pipeline update stage '" + stage.Name + "' is not permitted (only $set, " +
					"$addFields, $unset).", Array.Empty<string>());

			if (stage.Name == "$unset")
			{
				string[] unset;
				// $unset accepts one string or an array of strings, and every name becomes a
				// subtree write.
				if (stage.Value.IsString)
					unset = new[] { stage.Value.AsString };
				else if (stage.Value.IsBsonArray)
					unset = stage.Value.AsBsonArray.Select(v => v.IsString
						? v.AsString
						: throw AnalysisDeny.Invalid("Invalid $unset stage.", Array.Empty<string>())).ToArray();
				else
					throw AnalysisDeny.Invalid("Invalid $unset stage.", Array.Empty<string>());
				foreach (var name in unset)
					PipelineWrite(ctx, name, stage.Name);
			}
			else
			{
				if (!stage.Value.IsBsonDocument)
					throw AnalysisDeny.Invalid("Invalid " + stage.Name + " stage.", Array.Empty<string>());
				WalkAssignments(stage.Value.AsBsonDocument, string.Empty, ctx, stage.Name);
			}
		}
	}

	private static void WalkAssignments(BsonDocument spec, string prefix, Ctx ctx, string stage)
	{
		foreach (var element in spec)
		{
			if (element.Name.StartsWith("$", StringComparison.Ordinal))
				throw AnalysisDeny.Unsupported(
					"Field names starting with '$' are not permitted ('" + element.Name + "').",
					new[] { element.Name });
			var path = AnalysisDeny.Join(prefix, element.Name);
			// A non-empty document whose first key does not start with "$" is treated as nested
			// field structure. For example, {"addr":{"city":"$town"}} writes "addr.city" rather
			// than "addr".
			if (element.Value.IsBsonDocument && element.Value.AsBsonDocument.ElementCount > 0
				&& !element.Value.AsBsonDocument.GetElement(0).Name.StartsWith("$", StringComparison.Ordinal))
			{
				// A nested document in a pipeline stage is structure, not a
				// replacement of that subtree.
				WalkAssignments(element.Value.AsBsonDocument, path, ctx, stage);
				continue;
			}
			// Both sides need checks: the assignment writes this field and
			// reads every field its expression evaluates.
			BsonFieldReferenceWalker.Walk(element.Value).AddTo(ctx.Raw, DataAction.Read, stage);
			PipelineWrite(ctx, path, stage);
		}
	}

	private static void PipelineWrite(Ctx ctx, string rawPath, string stage)
	{
		// Pipeline paths are parsed as given, without positional stripping. Unlike the operator
		// form, an upsert Create here covers the whole subtree.
		var path = AnalysisDeny.ParsePath(rawPath, stage);
		ctx.Operations.Add(new UpdateOperation(stage, rawPath, path));
		ctx.Raw.Add(path, DataAction.Update, TouchScope.Subtree, stage);
		if (ctx.Options.IsUpsert)
			ctx.Raw.Add(path, DataAction.Create, TouchScope.Subtree, stage);
	}
}

/// <summary>Options for <see cref="UpdateAnalyzer"/>.</summary>
public sealed class UpdateAnalyzerOptions
{
	/// <summary>Allows an aggregation pipeline as the update.</summary>
	public bool AllowPipelineUpdates { get; set; }

	/// <summary>The update may insert, so written fields are also Creates.</summary>
	public bool IsUpsert { get; set; }

	/// <summary>Counts $min, $max, $pullAll and $addToSet as reads of the current value.</summary>
	public bool TreatConditionalOperatorsAsReads { get; set; } = true;
}

/// <summary>One operator applied to one path.</summary>
public sealed class UpdateOperation
{
	public UpdateOperation(string op, string rawPath, FieldPath path)
	{
		Operator = op;
		RawPath = rawPath;
		Path = path;
	}

	public string Operator { get; }
	public string RawPath { get; }
	public FieldPath Path { get; }
}

/// <summary>The result of analyzing an update.</summary>
public sealed class UpdateAnalysis
{
	public UpdateAnalysis(bool isPipeline, IReadOnlyList<UpdateOperation> operations,
		FieldTouchSet raw, FieldTouchSet expanded)
	{
		IsPipeline = isPipeline;
		Operations = operations;
		RawTouches = raw;
		// Touches is the raw set expanded once against the schema in Analyze. RawTouches keeps the
		// paths as they were recorded.
		Touches = expanded;
	}

	public bool IsPipeline { get; }
	public IReadOnlyList<UpdateOperation> Operations { get; }

	/// <summary>The touches as written, before schema expansion.</summary>
	public FieldTouchSet RawTouches { get; }

	/// <summary>The touches expanded onto the schema's fields.</summary>
	public FieldTouchSet Touches { get; }

	/// <summary>Assert every touched field is granted for its action (the update's write path).</summary>
	public void RequireAuthorized(IFieldAuthorizer authorizer, string resourceKey) =>
		Touches.Require(authorizer, null, resourceKey);
}
