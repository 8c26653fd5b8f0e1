/*
 * Turns manifest JSON text, a file holding it, or an already built ResourceManifest into a
 * ManifestLoadResult that carries the manifest, the issues found and the outcome of type
 * resolution. LoadFile reads the text and hands it to Parse, which runs ParseStructure to check
 * JSON shape and field types through ReadString, ReadBool and ReadStringList. Validate skips that
 * stage, and both paths meet in Finish. Finish checks version and repo, runs ValidateResources for
 * per-resource and cross-resource rules, and calls ResolveTypes only when a resolver was passed.
 * One issues list is passed down every call, and most checks carry on after a problem so a single
 * run can report several.
 */
using MongoDB.Bson;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObvaRen.Data.Authorization.Gateway;

/// <summary>
/// Strict parsing of a repository's <c>resource-manifest.json</c> (schema version 1).
/// Giving the parser a path is an explicit act of trust, and reading that file is the only I/O it performs.
///
/// Rejected up front: unknown fields at every level, duplicate JSON object names, <c>manifestVersion</c> ≠ 1,
/// required identity fields missing, <c>hasRowAcl</c> / <c>isControlResource</c> that are not real booleans,
/// empty or unsafe collection names, aliases that collide with a collection name, aliases listed twice.
/// String comparisons use ordinal comparers (exact, culture-independent).
///
/// Type resolution is opt-in: pass a <c>typeResolver</c> mapping the name the manifest wrote to a Type, and each
/// <c>clrType</c> must resolve to an entity class. Control resources do not need a clrType.
/// Without a resolver the result says plainly that no type was checked.
/// </summary>
public static class ResourceManifestLoader
{
    /// <summary>
    /// Any root property whose name is not in this set becomes an Error, but parsing goes on.
    /// Matching is ordinal, so "Repo" or "Resources" count as unknown names.
    /// </summary>
    private static readonly HashSet<string> TopKeys = new(StringComparer.Ordinal)
    {
        "manifestVersion",
        "repo",
        "resources",
        "capabilities",
    };

    /// <summary>
    /// An unknown name inside a resource object makes ParseResource drop that whole resource, which
    /// is stricter than at the top level.
    /// </summary>
    private static readonly HashSet<string> ResourceKeys = new(StringComparer.Ordinal)
    {
        "entityKey",
        "policyScope",
        "collectionName",
        "clrType",
        "softDeleteField",
        "hasRowAcl",
        "isControlResource",
        "aliases",
        "sharedWith",
    };

    /// <summary>Loads and validates a manifest file. An unreadable file is reported, like any other problem with the manifest.</summary>
    public static ManifestLoadResult LoadFile(string path, Func<string, Type?>? typeResolver = null)
    {
        // A blank path is a caller error and is thrown, whereas an unreadable file becomes a
        // reported issue.
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A manifest path is required.", nameof(path));
        string json;
        try
        {
            // Only IO and access failures are caught below; any other exception from the read
            // reaches the caller.
            json = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The last argument records whether a resolver was supplied, even though no type check
            // could run.
            return new ManifestLoadResult(null, new List<ManifestIssue>
            {
                new(ManifestIssueSeverity.Error, "File.Read", "$", ex.Message),
            }, new List<UnresolvedClrType>(), new Dictionary<ManifestResource, Type>(), typeResolver != null);
        }
        return Parse(json, typeResolver);
    }

    /// <summary>
    /// Parses a manifest document. Every rejection is reported as a <see cref="ManifestIssue"/>; a manifest with any
    /// Error issue must not be consumed.
    /// </summary>
    public static ManifestLoadResult Parse(string json, Func<string, Type?>? typeResolver = null)
    {
        // This single list collects issues from parsing and from Finish in the order they are
        // found.
        var issues = new List<ManifestIssue>();
        var manifest = ParseStructure(json, issues);
        // When the structure yields no manifest (empty text, bad syntax or a non-object root),
        // Finish is skipped and the result holds a null manifest with only those issues.
        if (manifest == null) return new ManifestLoadResult(null, issues, new List<UnresolvedClrType>(), new Dictionary<ManifestResource, Type>(), typeResolver != null);
        return Finish(manifest, issues, typeResolver);
    }

    /// <summary>
    /// Validates an already-built manifest. A null <see cref="ManifestResource"/> entry is a reported problem, not an exception.
    /// </summary>
    public static ManifestLoadResult Validate(ResourceManifest manifest, Func<string, Type?>? typeResolver = null)
    {
        // The manifest itself must not be null, but a null resources list is reported instead of
        // thrown.
        if (manifest == null) throw new ArgumentNullException(nameof(manifest));
        var issues = new List<ManifestIssue>();
        if (manifest.Resources == null)
        {
            issues.Add(Error("Manifest.Resources", "$.resources", "resources must not be null."));
            // Only version and repo are copied into the replacement, so later steps have a list to
            // walk; other properties keep the defaults of a new ResourceManifest.
            manifest = new ResourceManifest { ManifestVersion = manifest.ManifestVersion, Repo = manifest.Repo };
        }
        return Finish(manifest, issues, typeResolver);
    }

    private static ResourceManifest? ParseStructure(string json, List<ManifestIssue> issues)
    {
        // Whitespace-only text counts as empty here, before the JSON reader sees it.
        if (string.IsNullOrWhiteSpace(json))
        {
            issues.Add(Error("Json.Empty", "$", "The manifest is empty."));
            return null;
        }
        JObject obj;
        try
        {
            // Duplicate names make the reader throw instead of keeping the last value, and
            // comments are skipped. A well-formed array or scalar root fails the pattern and is
            // reported separately.
            if (JToken.Parse(json, new JsonLoadSettings
            {
                DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
                CommentHandling = CommentHandling.Ignore,
            }) is not JObject o)
            {
                issues.Add(Error("Json.Root", "$", "The manifest must be a JSON object."));
                return null;
            }
            obj = o;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            // The reader's own message is passed through as the issue text.
            issues.Add(Error("Json.Syntax", "$", ex.Message));
            return null;
        }

        var manifest = new ResourceManifest();
        // Unknown names are only reported; the known fields are still read below.
        foreach (var prop in obj.Properties())
        {
            if (!TopKeys.Contains(prop.Name)) issues.Add(Error("Manifest.UnknownField", "$." + prop.Name, $"Unknown top-level field '{prop.Name}'."));
        }

        // Only an integer token is accepted, so "1" as a string or 1.0 as a float lands in the
        // first branch.
        if (!obj.TryGetValue("manifestVersion", StringComparison.Ordinal, out var versionToken) ||
            versionToken.Type != JTokenType.Integer)
        {
            issues.Add(Error("Manifest.Version", "$.manifestVersion", $"manifestVersion is required and must be the integer {1}."));
        }
        else
        {
            // Reading as long lets a large value be reported as written; for example 5000000000
            // yields the message "Unsupported manifestVersion 5000000000".
            var v = versionToken.Value<long>();
            if (v != 1)
                issues.Add(Error("Manifest.Version", "$.manifestVersion", $"Unsupported manifestVersion {v} (supported: {1})."));
            // The value is clamped into int range before storing, so 5000000000 is stored as
            // int.MaxValue. It still differs from 1, and Finish sees the Version issue already
            // raised here and does not add a second.
            manifest.ManifestVersion = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, v));
        }

        // repo is optional; when it is absent or not a string, Repo keeps its default.
        if (obj.TryGetValue("repo", StringComparison.Ordinal, out var repoToken))
        {
            if (repoToken.Type != JTokenType.String) issues.Add(Error("Manifest.Repo", "$.repo", "repo must be a string."));
            else manifest.Repo = (string)repoToken!;
        }

        if (obj.TryGetValue("capabilities", StringComparison.Ordinal, out var capToken))
        {
            if (capToken.Type != JTokenType.Array)
            {
                issues.Add(Error("Manifest.Capabilities", "$.capabilities", "capabilities must be an array."));
            }
            else
            {
                var i = 0;
                // Each object entry is kept as compact JSON text with no check of its contents; a
                // non-object entry is reported and the loop continues with the next.
                foreach (var cap in (JArray)capToken)
                {
                    if (cap.Type != JTokenType.Object)
                        issues.Add(Error("Manifest.Capabilities", $"$.capabilities[{i}]", "Each capability must be an object."));
                    else
                        manifest.CapabilityJson.Add(cap.ToString(Formatting.None));
                    i++;
                }
            }
        }

        // A missing or non-array resources field returns the partly filled manifest instead of
        // null, so Finish still checks version and repo.
        if (!obj.TryGetValue("resources", StringComparison.Ordinal, out var resourcesToken) ||
            resourcesToken.Type != JTokenType.Array)
        {
            issues.Add(Error("Manifest.Resources", "$.resources", "resources is required and must be an array."));
            return manifest;
        }
        var index = 0;
        foreach (var entry in (JArray)resourcesToken)
        {
            // The index is taken before any check, so the path matches the JSON array position
            // even for entries that are skipped.
            var path = $"$.resources[{index}]";
            index++;
            if (entry is not JObject r)
            {
                issues.Add(Error("Resource.Type", path, "Each resource must be an object."));
                continue;
            }
            // Only structurally sound resources are added, and later checks number resources by
            // their position in this list.
            var parsed = ParseResource(r, path, issues);
            if (parsed != null) manifest.Resources.Add(parsed);
        }
        return manifest;
    }

    private static ManifestResource? ParseResource(JObject obj, string path, List<ManifestIssue> issues)
    {
        // An unknown key sets this flag to false, yet every field is still read so that all field
        // errors appear in a single run.
        var structurallyOk = true;
        foreach (var prop in obj.Properties())
        {
            if (!ResourceKeys.Contains(prop.Name))
            {
                issues.Add(Error("Resource.UnknownField", $"{path}.{prop.Name}", $"Unknown field '{prop.Name}'."));
                structurallyOk = false;
            }
        }
        var resource = new ManifestResource();
        // The non-short-circuit &= means every read runs even after an earlier one has failed.
        structurallyOk &= ReadString(obj, "entityKey", path, required: true, allowNull: false, issues, out var entityKey);
        resource.EntityKey = entityKey;
        structurallyOk &= ReadString(obj, "policyScope", path, required: true, allowNull: false, issues, out var policyScope);
        resource.PolicyScope = policyScope;
        structurallyOk &= ReadString(obj, "collectionName", path, required: true, allowNull: false, issues, out var collection);
        resource.CollectionName = collection;
        // clrType may be absent or null here; whether it is required is decided later in
        // ValidateResources from isControlResource.
        structurallyOk &= ReadString(obj, "clrType", path, required: false, allowNull: true, issues, out var clr);
        resource.ClrType = clr;
        structurallyOk &= ReadString(obj, "softDeleteField", path, required: false, allowNull: true, issues, out var softDelete);
        resource.SoftDeleteField = softDelete;
        // Both booleans have no default: a missing flag is an error rather than an implicit false.
        structurallyOk &= ReadBool(obj, "hasRowAcl", path, issues, out var rowAcl);
        resource.HasRowAcl = rowAcl;
        structurallyOk &= ReadBool(obj, "isControlResource", path, issues, out var control);
        resource.IsControlResource = control;
        // Entries are appended straight into the lists owned by the new resource.
        structurallyOk &= ReadStringList(obj, "aliases", path, issues, resource.Aliases);
        structurallyOk &= ReadStringList(obj, "sharedWith", path, issues, resource.SharedWith);
        // Returning null drops the resource from the manifest, while its issues stay in the list.
        return structurallyOk ? resource : null;
    }

    /// <summary>
    /// Returns false only when an issue was recorded. A missing optional field returns true with a
    /// null value, and so does an explicit null when allowNull is set.
    /// </summary>
    private static bool ReadString(JObject o, string name, string path, bool required, bool allowNull, List<ManifestIssue> issues, out string? value)
    {
        value = null;
        if (!o.TryGetValue(name, StringComparison.Ordinal, out var token))
        {
            if (required) issues.Add(Error("Resource.Missing", $"{path}.{name}", $"'{name}' is required."));
            // A missing required field fails, while a missing optional one succeeds with value
            // left null.
            return !required;
        }
        if (token.Type == JTokenType.Null)
        {
            if (allowNull) return true;
            issues.Add(Error("Resource.Type", $"{path}.{name}", $"'{name}' must not be null."));
            return false;
        }
        if (token.Type != JTokenType.String)
        {
            issues.Add(Error("Resource.Type", $"{path}.{name}", $"'{name}' must be a string."));
            return false;
        }
        value = (string)token!;
        return true;
    }

    /// <summary>
    /// The value stays false on every failure path, so callers must rely on the returned flag and
    /// not on the value.
    /// </summary>
    private static bool ReadBool(JObject o, string name, string path, List<ManifestIssue> issues, out bool value)
    {
        value = false;
        if (!o.TryGetValue(name, StringComparison.Ordinal, out var token))
        {
            issues.Add(Error("Resource.Missing", $"{path}.{name}", $"'{name}' is required (explicit true or false)."));
            return false;
        }
        // The strings "true" and "false" and the numbers 0 and 1 are all rejected; only JSON true
        // or false pass.
        if (token.Type != JTokenType.Boolean)
        {
            issues.Add(Error("Resource.Type", $"{path}.{name}", $"'{name}' must be a JSON boolean (true or false), not a string or number."));
            return false;
        }
        value = (bool)token!;
        return true;
    }

    /// <summary>
    /// Appends valid entries to the list passed in and reports each non-string entry by its own
    /// index.
    /// </summary>
    private static bool ReadStringList(JObject o, string name, string path, List<ManifestIssue> issues, IList<string> into)
    {
        if (!o.TryGetValue(name, StringComparison.Ordinal, out var token)) return true; // optional, defaults to empty
        if (token.Type != JTokenType.Array)
        {
            issues.Add(Error("Resource.Type", $"{path}.{name}", $"'{name}' must be an array of strings."));
            return false;
        }
        // Scanning goes on past a bad entry, so with ["a", 5, "b"] both strings are added, one
        // issue is raised at index 1, and false is returned.
        var ok = true;
        var i = 0;
        foreach (var item in (JArray)token)
        {
            if (item.Type != JTokenType.String)
            {
                issues.Add(Error("Resource.Type", $"{path}.{name}[{i}]", $"Entries of '{name}' must be strings."));
                ok = false;
            }
            else
            {
                into.Add((string)item!);
            }
            i++;
        }
        return ok;
    }

    /// <summary>
    /// Shared tail of Parse and Validate; it receives issues that may already hold structural
    /// problems.
    /// </summary>
    private static ManifestLoadResult Finish(ResourceManifest manifest, List<ManifestIssue> issues, Func<string, Type?>? resolver)
    {
        // On the Parse path an earlier Version issue suppresses this one. On the Validate path the
        // list starts empty, so any version other than 1 is reported here.
        if (manifest.ManifestVersion != 1 && !issues.Any(i => i.Code == "Manifest.Version"))
            issues.Add(Error("Manifest.Version", "$.manifestVersion", $"Unsupported manifestVersion {manifest.ManifestVersion}."));
        // A null repo is accepted; otherwise the repo must pass IsPlainName.
        if (manifest.Repo != null && !IsPlainName(manifest.Repo))
            issues.Add(Error("Manifest.Repo", "$.repo", "repo must be a non-empty, trimmed name without control characters."));

        ValidateResources(manifest, issues);

        var types = new Dictionary<ManifestResource, Type>();
        var unresolved = new List<UnresolvedClrType>();
        // Without a resolver, types and unresolved stay empty, and the final flag lets the result
        // tell "not checked" apart from "all resolved".
        if (resolver != null) ResolveTypes(manifest, resolver, issues, types, unresolved);

        return new ManifestLoadResult(manifest, issues, unresolved, types, resolver != null);
    }

    /// <summary>
    /// First checks each resource on its own, then runs groupings over the non-null resources, each
    /// paired with its list index, to find conflicts between resources.
    /// </summary>
    private static void ValidateResources(ResourceManifest manifest, List<ManifestIssue> issues)
    {
        var resources = manifest.Resources;
        for (var i = 0; i < resources.Count; i++)
        {
            var r = resources[i];
            var path = $"$.resources[{i}]";
            // A null entry can only arrive through Validate; it is reported and left out of the
            // later groupings.
            if (r == null)
            {
                issues.Add(Error("Resource.Null", path, "A resource entry is null."));
                continue;
            }
            // Both identifiers also forbid '|' and '*', on top of the blank, padding and
            // control-character rules.
            CheckIdentifier(r.EntityKey, path + ".entityKey", "entityKey", issues, forbidPipeAndStar: true);
            CheckIdentifier(r.PolicyScope, path + ".policyScope", "policyScope", issues, forbidPipeAndStar: true);
            CheckCollectionName(r.CollectionName, path + ".collectionName", "collectionName", issues);
            // An empty clrType counts as absent, which only control resources may have. A present
            // clrType must be trimmed, free of control characters and at most 512 characters long.
            if (string.IsNullOrEmpty(r.ClrType))
            {
                if (!r.IsControlResource)
                    issues.Add(Error("Resource.ClrTypeRequired", path + ".clrType", "A non-control resource needs a clrType (the gateway derives the field schema from it)."));
            }
            else if (r.ClrType.Trim() != r.ClrType || r.ClrType.Any(char.IsControl) || r.ClrType.Length > 512)
            {
                issues.Add(Error("Resource.ClrType", path + ".clrType", "clrType must be trimmed, without control characters and at most 512 characters."));
            }
            // Null means there is no soft-delete field, but an empty string is rejected;
            // "deleted.at" fails on '.' and "$del" fails on its leading '$'.
            if (r.SoftDeleteField != null)
            {
                var f = r.SoftDeleteField;
                if (f.Length == 0 || f.Trim() != f || f[0] == '$' || f.Contains(".") || f.Any(char.IsControl))
                    issues.Add(Error("Resource.SoftDeleteField", path + ".softDeleteField", "softDeleteField must be null or a plain top-level field name (no '$', no '.', no whitespace padding)."));
            }

            // Parsed resources always have a list here, so a null list can only come from
            // Validate.
            if (r.Aliases == null)
            {
                issues.Add(Error("Resource.Aliases", path + ".aliases", "aliases must not be null."));
            }
            else
            {
                // Duplicates are found ordinally, so "inv" and "Inv" on the same resource are both
                // accepted.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                for (var a = 0; a < r.Aliases.Count; a++)
                {
                    var alias = r.Aliases[a];
                    var apath = path + $".aliases[{a}]";
                    // Each alias must satisfy the collection-name rules; a null alias is reported
                    // there and then skipped by the checks below.
                    CheckCollectionName(alias, apath, "alias", issues);
                    if (alias == null) continue;
                    if (!seen.Add(alias)) issues.Add(Error("Resource.DuplicateAlias", apath, $"Alias '{alias}' is listed twice on the same resource."));
                    // An alias equal to the resource's own collection name raises only a Warning.
                    if (string.Equals(alias, r.CollectionName, StringComparison.Ordinal))
                        issues.Add(Warn("Resource.RedundantAlias", apath, $"Alias '{alias}' equals the collection name."));
                }
            }

            if (r.SharedWith == null)
            {
                issues.Add(Error("Resource.SharedWith", path + ".sharedWith", "sharedWith must not be null."));
            }
            else
            {
                // Repository names here compare without regard to case, unlike aliases, so "RepoA"
                // and "repoa" count as the same repository listed twice.
                var seenRepos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (var s = 0; s < r.SharedWith.Count; s++)
                {
                    var repo = r.SharedWith[s];
                    var spath = path + $".sharedWith[{s}]";
                    // An invalid entry is not checked again for duplicates or self-sharing.
                    if (!IsPlainName(repo))
                    {
                        issues.Add(Error("Resource.SharedWith", spath, "sharedWith entries must be non-empty, trimmed repository names."));
                        continue;
                    }
                    if (!seenRepos.Add(repo)) issues.Add(Error("Resource.SharedWith", spath, $"Repository '{repo}' is listed twice."));
                    // The self-share check runs only when the manifest names its repo.
                    if (manifest.Repo != null && string.Equals(repo, manifest.Repo, StringComparison.OrdinalIgnoreCase))
                        issues.Add(Error("Resource.SharedWith", spath, "A resource cannot be shared with its own repository."));
                }
            }

            // A policy collection may only be registered as a control resource.
            if (r.CollectionName != null && ProtectedMetadataRegistry.IsPolicyCollection(r.CollectionName) && !r.IsControlResource)
                issues.Add(Error("Resource.PolicyCollection", path + ".collectionName", $"The policy collection '{r.CollectionName}' may only be registered as a control resource."));
            // Aliases of control resources are not checked against policy collections.
            if (r.Aliases != null && !r.IsControlResource)
                for (var a = 0; a < r.Aliases.Count; a++)
                    if (r.Aliases[a] != null && ProtectedMetadataRegistry.IsPolicyCollection(r.Aliases[a]!))
                        issues.Add(Error("Resource.PolicyCollection", path + $".aliases[{a}]", "An alias must not name a policy collection."));
        }

        // entityKey is the policy identity of the resource: a duplicate makes a policy rule ambiguous.
        var keyed = resources
            .Select((r, i) => new { r, i })
            .Where(x => x.r != null)
            .ToList();
        // Each later duplicate gets its own Error that points back to the first; keys repeated at
        // 0, 2 and 5 give errors at 2 and 5, both naming resources[0].
        foreach (var g in keyed.Where(x => x.r.EntityKey != null).GroupBy(x => x.r.EntityKey!, StringComparer.Ordinal).Where(g => g.Count() > 1))
        {
            foreach (var dup in g.Skip(1))
                issues.Add(Error("Resource.DuplicateEntityKey", $"$.resources[{dup.i}].entityKey", $"entityKey '{g.Key}' is already used by resources[{g.First().i}]. Policy rules are matched by entityKey, so it must be unique."));
        }
        // Raises one Warning per case-insensitive group, and only when at least two spellings
        // differ; "Order" and "order" warn, while two exact "Order" keys do not.
        foreach (var g in keyed.Where(x => x.r.EntityKey != null).GroupBy(x => x.r.EntityKey!, StringComparer.OrdinalIgnoreCase).Where(g => g.Select(x => x.r.EntityKey!).Distinct(StringComparer.Ordinal).Count() > 1))
        {
            issues.Add(Warn("Resource.EntityKeyCaseCollision", $"$.resources[{g.First().i}].entityKey", $"entityKeys differ only by case: {string.Join(", ", g.Select(x => x.r.EntityKey!).Distinct())}."));
        }

        // Resources sharing a collection must have distinct CLR types, the same policy scope and the same control flag.
        foreach (var g in keyed.Where(x => x.r.CollectionName != null).GroupBy(x => x.r.CollectionName!, StringComparer.Ordinal).Where(g => g.Count() > 1))
        {
            // The rules are chained, so a shared collection gets only its first failing rule. Two
            // resources with types A and B, the same scope and the same control flag give only the
            // AmbiguousCollection Warning.
            var members = g.ToList();
            var distinctTypes = members.Select(m => m.r.ClrType).ToList();
            // Every member needs a non-empty clrType, and no two members may share one.
            var typesUseable = distinctTypes.All(c => !string.IsNullOrEmpty(c)) &&
                               distinctTypes.Distinct(StringComparer.Ordinal).Count() == members.Count;
            var distinctScopes = members.Select(m => m.r.PolicyScope).Distinct(StringComparer.Ordinal).Count();
            var distinctControl = members.Select(m => m.r.IsControlResource).Distinct().Count();
            // The issue path points at the second resource that registers the collection.
            var path = $"$.resources[{members[1].i}].collectionName";
            if (!typesUseable)
                issues.Add(Error("Resource.DuplicateCollection", path, $"Collection '{g.Key}' is registered by several resources that do not all have distinct CLR types (resources {string.Join(", ", members.Select(m => m.i))})."));
            else if (distinctScopes != 1)
                issues.Add(Error("Resource.CollectionScopeConflict", path, $"Resources sharing collection '{g.Key}' must use the same policyScope (the data is the same)."));
            else if (distinctControl != 1)
                issues.Add(Error("Resource.CollectionControlConflict", path, $"Collection '{g.Key}' is a control resource for some CLR types and an ordinary resource for others: that is a weaker route to the same data."));
            else
                issues.Add(Warn("Resource.AmbiguousCollection", path, $"Collection '{g.Key}' is shared by {members.Count} CLR types; name-based lookup of it fails closed, typed references resolve by CLR type."));
        }

        // Case-variant collection names are different collections in MongoDB ("Invoices" != "invoices"),
        // which is easy to confuse.
        foreach (var g in keyed.Where(x => x.r.CollectionName != null).GroupBy(x => x.r.CollectionName!, StringComparer.OrdinalIgnoreCase)
                     .Where(g => g.Select(x => x.r.CollectionName!).Distinct(StringComparer.Ordinal).Count() > 1))
        {
            // Raises one Warning per case-insensitive group of collection names that are spelled
            // in more than one way.
            issues.Add(Warn("Resource.CollectionCaseCollision", $"$.resources[{g.First().i}].collectionName",
                $"Collection names differ only by case (MongoDB treats them as different collections): {string.Join(", ", g.Select(x => x.r.CollectionName!).Distinct())}."));
        }

        // Cross-resource alias checks: an alias may not be a physical collection name, and alias names are unique.
        var byCollection = new Dictionary<string, int>(StringComparer.Ordinal);
        // When several resources share a collection, the first one claims it, and aliases are
        // compared against that index.
        foreach (var x in keyed) if (x.r.CollectionName != null && !byCollection.ContainsKey(x.r.CollectionName)) byCollection[x.r.CollectionName] = x.i;
        var byAlias = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var x in keyed.Where(x => x.r.Aliases != null))
        {
            for (var a = 0; a < x.r.Aliases!.Count; a++)
            {
                var alias = x.r.Aliases[a];
                // Null aliases and an alias equal to the resource's own collection are skipped;
                // the latter was already warned about.
                if (alias == null || string.Equals(alias, x.r.CollectionName, StringComparison.Ordinal)) continue;
                var path = $"$.resources[{x.i}].aliases[{a}]";
                // An alias equal to another resource's physical collection name is an Error.
                if (byCollection.TryGetValue(alias, out var other) && other != x.i)
                    issues.Add(Error("Resource.AliasCollision", path, $"Alias '{alias}' is the physical collection name of resources[{other}]."));
                // The first resource to use an alias owns it, and each later resource using the
                // same alias gets an Error. A repeat on the same resource matches its own index
                // and was already reported as DuplicateAlias.
                if (byAlias.TryGetValue(alias, out var alsOther) && alsOther != x.i)
                    issues.Add(Error("Resource.AliasCollision", path, $"Alias '{alias}' is already an alias of resources[{alsOther}]."));
                else byAlias[alias] = x.i;
            }
        }

        // Entries sharing a clrType are allowed, but the caller then has to name which collection is meant.
        foreach (var g in keyed.Where(x => !string.IsNullOrEmpty(x.r.ClrType)).GroupBy(x => x.r.ClrType!, StringComparer.Ordinal).Where(g => g.Count() > 1))
        {
            // Raises one Warning per repeated clrType, pointing at the second resource that uses
            // it.
            issues.Add(Warn("Resource.ClrTypeRepeated", $"$.resources[{g.Skip(1).First().i}].clrType",
                $"CLR type '{g.Key}' is registered by {g.Count()} resources; callers must name the collection to pick one."));
        }
    }

    /// <summary>
    /// Outcomes that cannot be resolved go to the unresolved list, not to issues, except a name
    /// mismatch, which is an Error. Only matching types enter the types map.
    /// </summary>
    private static void ResolveTypes(ResourceManifest manifest, Func<string, Type?> resolver, List<ManifestIssue> issues, Dictionary<ManifestResource, Type> types, List<UnresolvedClrType> unresolved)
    {
        foreach (var r in manifest.Resources)
        {
            // Null entries and resources without a clrType, which are control resources if they
            // passed validation, are skipped.
            if (r == null || string.IsNullOrEmpty(r.ClrType)) continue;
            Type? type;
            try
            {
                // A resolver that throws is caught, and the exception type and message are
                // recorded for this resource.
                type = resolver(r.ClrType!);
            }
            catch (Exception ex)
            {
                unresolved.Add(new UnresolvedClrType(r.EntityKey, r.ClrType!, $"the resolver threw {ex.GetType().Name}: {ex.Message}"));
                continue;
            }
            if (type == null)
            {
                unresolved.Add(new UnresolvedClrType(r.EntityKey, r.ClrType!, "the resolver found no such type"));
                continue;
            }
            // Interfaces, value types, abstract classes, open generics, arrays, object, string and
            // any BsonValue type are all refused as entity types.
            if (!type.IsClass || type.IsAbstract || type.IsGenericTypeDefinition || type.IsArray || type == typeof(object) || type == typeof(string) || typeof(BsonValue).IsAssignableFrom(type))
            {
                unresolved.Add(new UnresolvedClrType(r.EntityKey, r.ClrType!, $"'{type.FullName}' is not a usable entity class (object, string, BsonValue, array, abstract or open generic)"));
                continue;
            }
            // The resolved type must carry exactly the full name the manifest declared (assembly part ignored).
            var declared = r.ClrType!;
            // The assembly part is dropped, so "Ns.Invoice, Billing" is compared as "Ns.Invoice"
            // against the resolved type's FullName.
            var comma = declared.IndexOf(',');
            if (comma >= 0) declared = declared.Substring(0, comma).Trim();
            if (!string.Equals(type.FullName, declared, StringComparison.Ordinal))
            {
                issues.Add(Error("Resource.ClrTypeMismatch", $"$.resources[{manifest.Resources.IndexOf(r)}].clrType",
                    $"The resolver returned '{type.FullName}' for the declared type '{r.ClrType}'."));
                continue;
            }
            // The map is keyed by the resource instance itself.
            types[r] = type;
        }
    }

    /// <summary>
    /// True only for a non-empty value with no surrounding whitespace or control characters.
    /// </summary>
    private static bool IsPlainName(string? s)
        => !string.IsNullOrEmpty(s) && s!.Trim() == s && !s.Any(char.IsControl);

    /// <summary>
    /// Structural rules for entityKey / policyScope: present, not blank, no control characters, no surrounding
    /// whitespace; optionally no policy unique-key separator '|' or wildcard '*'.
    /// </summary>
    private static void CheckIdentifier(string? value, string path, string what, List<ManifestIssue> issues, bool forbidPipeAndStar)
    {
        // Whitespace-only counts as missing, and the early return keeps further messages from
        // piling up on the same value.
        if (string.IsNullOrEmpty(value) || value!.Trim().Length == 0)
        {
            issues.Add(Error("Resource.Identifier", path, $"{what} is required."));
            return;
        }
        // Padding and the '|' or '*' check are reported separately, so one value can raise two
        // issues.
        if (value.Trim() != value || value.Any(char.IsControl))
            issues.Add(Error("Resource.Identifier", path, $"{what} must not have leading/trailing whitespace or control characters."));
        if (forbidPipeAndStar && (value.IndexOf('|') >= 0 || value.IndexOf('*') >= 0))
            issues.Add(Error("Resource.Identifier", path, $"{what} must not contain '|' (policy unique-key separator) or '*' (no wildcards)."));
    }

    /// <summary>
    /// MongoDB ordinary-collection-name rules: non-empty, no '$' or '*', no control characters, no leading/trailing
    /// whitespace, not starting with 'system.', at most 255 characters.
    /// </summary>
    private static void CheckCollectionName(string? value, string path, string what, List<ManifestIssue> issues)
    {
        // Blank values raise one "required" issue and stop there.
        if (string.IsNullOrEmpty(value) || value!.Trim().Length == 0)
        {
            issues.Add(Error("Resource.CollectionName", path, $"{what} is required."));
            return;
        }
        // The 255 limit counts UTF-16 characters; the "system." prefix check is ordinal and so
        // case-sensitive.
        if (value.Trim() != value || value.Any(char.IsControl) || value.IndexOf('$') >= 0 || value.IndexOf('*') >= 0 ||
            value.Length > 255 || value.StartsWith("system.", StringComparison.Ordinal))
        {
            issues.Add(Error("Resource.CollectionName", path, $"{what} '{value}' is not a valid ordinary MongoDB collection name (no '$', '*', control characters, padding, 'system.' prefix; at most 255 characters)."));
        }
    }

    /// <summary>
    /// Creates an issue with Error severity.
    /// </summary>
    private static ManifestIssue Error(string code, string path, string message) => new(ManifestIssueSeverity.Error, code, path, message);
    /// <summary>
    /// Creates an issue with Warning severity.
    /// </summary>
    private static ManifestIssue Warn(string code, string path, string message) => new(ManifestIssueSeverity.Warning, code, path, message);
}
