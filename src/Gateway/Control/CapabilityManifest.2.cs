/*
 * Turns a JSON descriptor into a CapabilityManifestContent of capabilities and control grants, or
 * into a list of CapabilityIssue entries explaining why it cannot. Parse and LoadFile both go
 * through Check. Check first uses ReadStrict to reject malformed JSON, comments, duplicate keys
 * and trailing content, then type-checks the root and each nested object field by field with
 * RejectUnknown and the Expect helpers, adding every problem to one shared issue list with a
 * JSON-style path. Only when that structural pass is clean do the capability and control-grant
 * validators and the cross-name check run, and content is set only when the list ends empty.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObvaRen.Data.Authorization.Gateway.Control
{
    /// <summary>
    /// The descriptor file format. A manifest is pure data. It rejects unknown fields and malformed JSON
    /// at every nesting level, and rejects a manifest flagged as sample content unless samples are allowed.
    /// </summary>
    public static class CapabilityManifest
    {
        /// <summary>
        /// The only manifestVersion Check accepts; a value written as 1.0 is also rejected, because
        /// a float token fails the integer test.
        /// </summary>
        public const int SupportedVersion = 1;

        /// <summary><c>data-capabilities.json</c>.</summary>
        public const string DefaultFileName = "data-capabilities.json";

        /// <summary>
        /// Throws CapabilityManifestException carrying every issue Check found at once, labelled
        /// with sourceName or, when that is null, DefaultFileName; otherwise returns the content
        /// Check built.
        /// </summary>
        public static CapabilityManifestContent Parse(string json, CapabilityManifestOptions options = null, string sourceName = null)
        {
            var issues = Check(json, options, out var content);
            if (issues.Count > 0)
                throw new CapabilityManifestException(issues, sourceName ?? DefaultFileName);
            return content;
        }

        /// <summary>
        /// Reads the whole file as text and reports issues under its bare file name, so a path such
        /// as conf/data-capabilities.json is labelled data-capabilities.json.
        /// </summary>
        public static CapabilityManifestContent LoadFile(string path, CapabilityManifestOptions options = null)
        {
            // A null, empty or whitespace path fails before any file access.
            if (string.IsNullOrWhiteSpace(path)) throw new System.ArgumentException("A path is required.", nameof(path));
            return Parse(File.ReadAllText(path), options, Path.GetFileName(path));
        }

        /// <summary>Parse and validate including the cross-artifact checks; <paramref name="content"/> is the parsed manifest when no issue was reported.</summary>
        public static IReadOnlyList<CapabilityIssue> Check(string json, CapabilityManifestOptions options, out CapabilityManifestContent content)
        {
            // A null options is replaced by a default instance, so later reads of AllowSample,
            // Resources and ActorProviderAvailable never dereference null.
            options ??= new CapabilityManifestOptions();
            // content stays null on every early return; only the final path assigns it, so callers
            // should test the issue count.
            content = null;
            var issues = new List<CapabilityIssue>();

            JToken root = ReadStrict(json, issues);
            // ReadStrict has already recorded exactly one MalformedJson issue when it returns
            // null, and there is no tree to inspect further.
            if (root is null) return issues;                              // malformed: nothing more to say
            // A well-formed array or scalar at the root stops here with a single issue.
            if (!(root is JObject rootObject))
            {
                issues.Add(new CapabilityIssue("WrongJsonType", "$", "The manifest root must be a JSON object."));
                return issues;
            }

            // Unknown root keys are reported but checking continues, so one report can list
            // unknown keys alongside type errors.
            RejectUnknown(rootObject, RootProps, "$", issues);

            var version = rootObject["manifestVersion"];
            // Missing, non-integer (1.0 or "1") and any other integer all produce this one issue;
            // the final conversion relies on it, since content is built only when no issue exists.
            if (version is null || version.Type != JTokenType.Integer || version.Value<long>() != SupportedVersion)
                issues.Add(new CapabilityIssue("UnsupportedManifestVersion", "manifestVersion",
                    $"manifestVersion must be the integer {SupportedVersion}."));

            // A manifest flagged as a sample must not configure a real host unless samples are allowed.
            bool isSample = false;
            // An explicit "sample": null is a WrongJsonType here, unlike most optional fields in
            // this file, where null counts as absent.
            if (rootObject.TryGetValue("sample", out var sampleToken))
            {
                if (sampleToken.Type != JTokenType.Boolean)
                    issues.Add(new CapabilityIssue("WrongJsonType", "sample", "sample must be true or false."));
                else isSample = sampleToken.Value<bool>();
            }
            // A wrongly typed sample leaves isSample false, so only a literal true can trigger
            // this rejection.
            if (isSample && !options.AllowSample)
                issues.Add(new CapabilityIssue("SampleManifestRejected", "sample",
                    "This manifest is flagged as a SAMPLE and must not configure a real host."));

            // The root description is only type-checked; its value is discarded and is not part of
            // the content.
            ExpectString(rootObject, "description", "description", issues, optional: true);

            var capabilities = new List<DataCapability>();
            // An absent or null capabilities property is MissingProperty, while [] passes. Every
            // element is parsed even after one fails, so all element issues are collected, and a
            // non-object element adds a null entry.
            if (!rootObject.TryGetValue("capabilities", out var capabilitiesToken) || capabilitiesToken.Type == JTokenType.Null)
                issues.Add(new CapabilityIssue("MissingProperty", "capabilities", "The capabilities array is required (it may be empty)."));
            else if (!(capabilitiesToken is JArray capabilitiesArray))
                issues.Add(new CapabilityIssue("WrongJsonType", "capabilities", "capabilities must be an array."));
            else
                for (int i = 0; i < capabilitiesArray.Count; i++)
                    capabilities.Add(ParseCapability(capabilitiesArray[i], $"capabilities[{i}]", issues));

            var controlGrants = new List<ControlGrant>();
            // Unlike capabilities, controlGrants may be absent or null, which leaves an empty
            // list.
            if (rootObject.TryGetValue("controlGrants", out var grantsToken) && grantsToken.Type != JTokenType.Null)
            {
                if (!(grantsToken is JArray grantsArray))
                    issues.Add(new CapabilityIssue("WrongJsonType", "controlGrants", "controlGrants must be an array."));
                else
                    for (int i = 0; i < grantsArray.Count; i++)
                        controlGrants.Add(ParseControlGrant(grantsArray[i], $"controlGrants[{i}]", issues));
            }

            // Stops before the validators, which would otherwise receive null entries from
            // non-object elements and fields left null by type errors.
            if (issues.Count > 0) return issues;                          // do not validate half-parsed content

            // Both validators run and their issues are concatenated, so one report can show
            // capability and control-grant rule failures together.
            issues.AddRange(CapabilityValidator.Validate(capabilities, options.Resources));
            issues.AddRange(ControlGrantValidator.Validate(controlGrants, options.Resources, options.ActorProviderAvailable));

            // Require control grant names and capability names to be distinct so the audit trail names exactly one grant.
            var capabilityNames = new HashSet<string>(capabilities.Where(c => c != null && c.Name != null).Select(c => c.Name), System.StringComparer.OrdinalIgnoreCase);
            // Names are compared ignoring case, so a control grant named Orders clashes with a
            // capability named orders; grants with a null name are skipped.
            for (int i = 0; i < controlGrants.Count; i++)
                if (controlGrants[i]?.Name != null && capabilityNames.Contains(controlGrants[i].Name))
                    issues.Add(new CapabilityIssue("NameDuplicate", $"controlGrants[{i}].name",
                        $"The control grant name '{controlGrants[i].Name}' is also a capability name; audit entries would be ambiguous."));

            // Content is built only from a manifest with no issue at any stage.
            if (issues.Count > 0) return issues;

            // version is known here to be present and equal to SupportedVersion, so the conversion
            // cannot overflow.
            content = new CapabilityManifestContent(System.Convert.ToInt32(version.Value<long>()), isSample, capabilities, controlGrants);
            return issues;
        }

        // ------------------------------------------------------------------ parse helpers

        /// <summary>Strict read: rejects duplicate keys and comments, and returns <c>null</c> for malformed JSON.</summary>
        private static JToken ReadStrict(string json, List<CapabilityIssue> issues)
        {
            // Null, empty or whitespace-only input becomes one MalformedJson issue rather than a
            // parser exception.
            if (string.IsNullOrWhiteSpace(json))
            {
                issues.Add(new CapabilityIssue("MalformedJson", "$", "The manifest is empty."));
                return null;
            }
            try
            {
                // First pass with a text reader only, so a comment is caught with its line number;
                // comments are not allowed in this format.
                using (var reader = new JsonTextReader(new StringReader(json)))
                {
                    // Scans every token without building a tree; the first comment anywhere ends
                    // the read, and its line number becomes the issue path.
                    while (reader.Read())
                        if (reader.TokenType == JsonToken.Comment)
                        {
                            issues.Add(new CapabilityIssue("MalformedJson", $"line {reader.LineNumber}", "Comments are not allowed."));
                            return null;
                        }
                }

                // A second read over the same text builds the tree.
                using (var reader = new JsonTextReader(new StringReader(json)))
                {
                    // Without this setting, Json.NET turns date-like strings into Date tokens,
                    // which would then fail the String checks on fields such as description.
                    reader.DateParseHandling = DateParseHandling.None;
                    // Non-integer numbers become Double tokens while integers stay Integer tokens,
                    // which is the type the version and maxReadResults checks test.
                    reader.FloatParseHandling = FloatParseHandling.Double;
                    // A repeated key throws, and the catch below turns that into MalformedJson.
                    // CommentHandling.Load keeps any comment as a token so the tree walk below can
                    // find it.
                    var token = JToken.ReadFrom(reader, new JsonLoadSettings
                    {
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,   // a silently-overridden duplicate is ambiguous
                        CommentHandling = CommentHandling.Load,
                        LineInfoHandling = LineInfoHandling.Ignore
                    });
                    // The reader must be at end of input after the root value; for example, "{}
                    // {}" stops here.
                    if (reader.Read())
                    {
                        issues.Add(new CapabilityIssue("MalformedJson", "$", "Unexpected content after the root value."));
                        return null;
                    }
                    // Reject comments at every depth — they are not part of the format.
                    var comment = token.DescendantsAndSelf().FirstOrDefault(t => t.Type == JTokenType.Comment);
                    // Finds comment tokens by walking the whole tree and reports the first one
                    // under its token path.
                    if (comment != null)
                    {
                        issues.Add(new CapabilityIssue("MalformedJson", comment.Path, "Comments are not allowed."));
                        return null;
                    }
                    // This tree has passed both comment checks, the duplicate-key rule and the
                    // end-of-input check.
                    return token;
                }
            }
            catch (System.Exception e) when (e is JsonException || e is System.ArgumentException || e is System.InvalidOperationException || e is System.FormatException)
            {
                // Only the listed parser-related exception types become MalformedJson carrying the
                // parser's message; any other exception propagates to the caller.
                issues.Add(new CapabilityIssue("MalformedJson", "$", e.Message));
                return null;
            }
        }

        /// <summary>
        /// Yields the token itself first, then, for objects and arrays, every nested token; a
        /// scalar yields only itself.
        /// </summary>
        private static IEnumerable<JToken> DescendantsAndSelf(this JToken token)
        {
            yield return token;
            if (token is JContainer container)
                foreach (var descendant in container.Descendants())
                    yield return descendant;
        }

        private static void RejectUnknown(JObject obj, string[] allowed, string path, List<CapabilityIssue> issues)
        {
            // Matching is case-sensitive, so "Name" is reported even though "name" is allowed;
            // each unknown key is a separate issue that lists the full allowed set.
            foreach (var property in obj.Properties())
                if (!allowed.Contains(property.Name, System.StringComparer.Ordinal))
                    issues.Add(new CapabilityIssue("UnknownProperty", Join(path, property.Name),
                        $"Unknown property '{property.Name}'. Allowed: {string.Join(", ", allowed)}."));
        }

        /// <summary>
        /// Builds issue paths: Join("$", "sample") gives sample, and Join("controlGrants[2]",
        /// "name") gives controlGrants[2].name.
        /// </summary>
        private static string Join(string path, string name) => path == "$" ? name : path + "." + name;

        private static string ExpectString(JObject obj, string name, string path, List<CapabilityIssue> issues, bool optional = false)
        {
            // Missing or null returns null without an issue; whether the field is required is not
            // decided here.
            if (!obj.TryGetValue(name, out var token) || token.Type == JTokenType.Null) return null;   // caller decides presence
            // A number or boolean in a string field is reported and read as null, so parsing
            // continues.
            if (token.Type != JTokenType.String)
            {
                issues.Add(new CapabilityIssue("WrongJsonType", path, $"{name} must be a string."));
                return null;
            }
            return token.Value<string>();
        }

        private static bool ExpectBool(JObject obj, string name, string path, List<CapabilityIssue> issues)
        {
            // Absent, null and wrongly typed values all yield false; only the wrongly typed case
            // also records an issue.
            if (!obj.TryGetValue(name, out var token) || token.Type == JTokenType.Null) return false;    // default false
            if (token.Type != JTokenType.Boolean)
            {
                issues.Add(new CapabilityIssue("WrongJsonType", path, $"{name} must be true or false."));
                return false;
            }
            return token.Value<bool>();
        }

        /// <summary>A string array: missing/null → <c>null</c> when <paramref name="present"/> is false; an empty array stays an empty list.</summary>
        private static List<string> ExpectStringArray(JObject obj, string name, string path, List<CapabilityIssue> issues, out bool present)
        {
            present = false;
            if (!obj.TryGetValue(name, out var token) || token.Type == JTokenType.Null) return null;
            // present is true for any non-null value, even one of the wrong type, which lets
            // callers tell a broken or empty array from an omitted one.
            present = true;
            if (!(token is JArray array))
            {
                issues.Add(new CapabilityIssue("WrongJsonType", path, $"{name} must be an array of strings."));
                return null;
            }
            var result = new List<string>();
            for (int i = 0; i < array.Count; i++)
            {
                // Non-string entries are reported by index and dropped: ["a", 5] gives an issue at
                // path[1] and the list ["a"].
                if (array[i].Type != JTokenType.String)
                    issues.Add(new CapabilityIssue("WrongJsonType", $"{path}[{i}]", $"Entries of {name} must be strings."));
                else
                    result.Add(array[i].Value<string>());
            }
            return result;
        }

        private static DataCapability ParseCapability(JToken token, string path, List<CapabilityIssue> issues)
        {
            // A non-object capability becomes a null entry; the recorded issue makes Check stop
            // before validation.
            if (!(token is JObject obj))
            {
                issues.Add(new CapabilityIssue("WrongJsonType", path, "A capability must be a JSON object."));
                return null;
            }
            RejectUnknown(obj, CapabilityProps, path, issues);

            var capability = new DataCapability
            {
                Name = ExpectString(obj, "name", path + ".name", issues, false),
                Purpose = ExpectString(obj, "purpose", path + ".purpose", issues, false)
            };
            ExpectString(obj, "description", path + ".description", issues, optional: true);

            // An omitted allowedServiceUsers becomes an empty list, while an omitted
            // allowedTenants stays null, keeping absence distinct from [].
            capability.AllowedServiceUsers = ExpectStringArray(obj, "allowedServiceUsers", path + ".allowedServiceUsers", issues, out _) ?? new List<string>();
            capability.AllowedTenants = ExpectStringArray(obj, "allowedTenants", path + ".allowedTenants", issues, out _);

            // Grants is never null after parsing; a missing or null grants property leaves it
            // empty.
            capability.Grants = new List<CapabilityGrant>();
            if (obj.TryGetValue("grants", out var grantsToken) && grantsToken.Type != JTokenType.Null)
            {
                if (!(grantsToken is JArray grantsArray))
                    issues.Add(new CapabilityIssue("WrongJsonType", path + ".grants", "grants must be an array."));
                else
                    for (int i = 0; i < grantsArray.Count; i++)
                        capability.Grants.Add(ParseGrant(grantsArray[i], $"{path}.grants[{i}]", issues));
            }
            return capability;
        }

        private static CapabilityGrant ParseGrant(JToken token, string path, List<CapabilityIssue> issues)
        {
            // A non-object grant is added to Grants as a null entry, alongside its issue.
            if (!(token is JObject obj))
            {
                issues.Add(new CapabilityIssue("WrongJsonType", path, "A grant must be a JSON object."));
                return null;
            }
            RejectUnknown(obj, GrantProps, path, issues);

            return new CapabilityGrant
            {
                EntityKey = ExpectString(obj, "entityKey", path + ".entityKey", issues, false),
                Actions = ParseActions(obj, path + ".actions", issues),
                WaiveRowAcl = ExpectBool(obj, "waiveRowAcl", path + ".waiveRowAcl", issues),
                WaiveFieldPolicy = ExpectBool(obj, "waiveFieldPolicy", path + ".waiveFieldPolicy", issues),
                AllowAclMaintenance = ExpectBool(obj, "allowAclMaintenance", path + ".allowAclMaintenance", issues)
            };
        }

        private static IList<DataAction> ParseActions(JObject obj, string path, List<CapabilityIssue> issues)
        {
            var actions = new List<DataAction>();
            // An absent, null or wrongly typed actions value yields an empty list.
            var names = ExpectStringArray(obj, "actions", path, issues, out _);
            if (names is null) return actions;

            for (int i = 0; i < names.Count; i++)
            {
                string name = names[i];
                // Checked before the enum lookup, so a wildcard gets its own issue code instead of
                // ActionInvalid.
                if (GrantText.IsWildcard(name))
                {
                    issues.Add(new CapabilityIssue("ActionWildcard", $"{path}[{i}]", "A wildcard action is not allowed; list the actions explicitly."));
                    continue;
                }
                // Matching against the declared names with ordinal comparison rejects numeric
                // strings such as "1" and comma-joined lists, both of which Enum.Parse would
                // accept.
                if (!System.Enum.GetNames(typeof(DataAction)).Contains(name, System.StringComparer.Ordinal))
                {
                    issues.Add(new CapabilityIssue("ActionInvalid", $"{path}[{i}]", $"'{name}' is not an action; use exactly one of {string.Join(", ", System.Enum.GetNames(typeof(DataAction)))}."));
                    continue;
                }
                // Reached only for an exact declared name, so the parse yields that single member.
                actions.Add((DataAction)System.Enum.Parse(typeof(DataAction), name));
            }
            return actions;
        }

        private static ControlGrant ParseControlGrant(JToken token, string path, List<CapabilityIssue> issues)
        {
            // A non-object control grant becomes a null entry, alongside its issue.
            if (!(token is JObject obj))
            {
                issues.Add(new CapabilityIssue("WrongJsonType", path, "A control grant must be a JSON object."));
                return null;
            }
            RejectUnknown(obj, ControlGrantProps, path, issues);

            // The three booleans default to false when omitted or null.
            var grant = new ControlGrant
            {
                Name = ExpectString(obj, "name", path + ".name", issues, false),
                EntityKey = ExpectString(obj, "entityKey", path + ".entityKey", issues, false),
                Purpose = ExpectString(obj, "purpose", path + ".purpose", issues, false),
                Actions = ParseActions(obj, path + ".actions", issues),
                AllowReplace = ExpectBool(obj, "allowReplace", path + ".allowReplace", issues),
                AllowDelete = ExpectBool(obj, "allowDelete", path + ".allowDelete", issues),
                IncludeSoftDeleted = ExpectBool(obj, "includeSoftDeleted", path + ".includeSoftDeleted", issues)
            };
            // Only type-checked; the control grant's description is not stored.
            ExpectString(obj, "description", path + ".description", issues, optional: true);

            var readFields = ExpectStringArray(obj, "readFields", path + ".readFields", issues, out bool readFieldsPresent);
            // ReadFields is null only when readFields is omitted or null. [] stays empty, and a
            // non-array value becomes an empty list after its issue.
            grant.ReadFields = readFieldsPresent ? readFields ?? new List<string>() : null;

            if (obj.TryGetValue("maxReadResults", out var max) && max.Type != JTokenType.Null)
            {
                // Only an Integer token within int range is accepted, so 3000000000 or 10.5 is
                // reported; negative integers pass this check, and an omitted or null value leaves
                // MaxReadResults unset.
                if (max.Type != JTokenType.Integer || max.Value<long>() < int.MinValue || max.Value<long>() > int.MaxValue)
                    issues.Add(new CapabilityIssue("WrongJsonType", path + ".maxReadResults", "maxReadResults must be an integer."));
                else grant.MaxReadResults = System.Convert.ToInt32(max.Value<long>());
            }

            // Tenant mode has no default here: only an explicitly named mode is set.
            string tenantModeName = ExpectString(obj, "tenantMode", path + ".tenantMode", issues, false);
            // fixedTenantId is read whatever the mode, so the switch can reject it where it does
            // not belong.
            string fixedTenant = ExpectString(obj, "fixedTenantId", path + ".fixedTenantId", issues, false);
            // Mode names match exactly and case-sensitively. A null mode sets nothing and records
            // nothing here, even if fixedTenantId is given.
            switch (tenantModeName)
            {
                case "Actor":
                    if (fixedTenant != null) issues.Add(new CapabilityIssue("FixedTenantInvalid", path + ".fixedTenantId", "fixedTenantId is only allowed with tenantMode Fixed."));
                    grant.TenantMode = ControlTenantMode.Actor;
                    break;
                case "Fixed":
                    // A whitespace-only fixedTenantId counts as missing, and TenantMode is then
                    // left unset.
                    if (string.IsNullOrWhiteSpace(fixedTenant))
                        issues.Add(new CapabilityIssue("FixedTenantInvalid", path + ".fixedTenantId", "tenantMode Fixed needs a fixedTenantId."));
                    else
                        grant.TenantMode = ControlTenantMode.Fixed(fixedTenant);
                    break;
                case "AnyRegistered":
                    if (fixedTenant != null) issues.Add(new CapabilityIssue("FixedTenantInvalid", path + ".fixedTenantId", "fixedTenantId is only allowed with tenantMode Fixed."));
                    grant.TenantMode = ControlTenantMode.AnyRegistered;
                    break;
                case null: break;
                default:
                    // Any other string, such as "actor", is reported under this code and sets no
                    // mode.
                    issues.Add(new CapabilityIssue("TenantModeMissing", path + ".tenantMode", $"tenantMode must be exactly Actor, Fixed or AnyRegistered (was '{tenantModeName}')."));
                    break;
            }

            return grant;
        }

        /// <summary>
        /// Allowed keys for each object level, matched ordinally by RejectUnknown and echoed in its
        /// messages; a new field must be listed here and read by the matching parser, or it is
        /// reported as unknown.
        /// </summary>
        private static readonly string[] RootProps =
            { "manifestVersion", "sample", "description", "capabilities", "controlGrants" };
        private static readonly string[] CapabilityProps =
            { "name", "purpose", "description", "allowedServiceUsers", "allowedTenants", "grants" };
        private static readonly string[] GrantProps =
            { "entityKey", "actions", "waiveRowAcl", "waiveFieldPolicy", "allowAclMaintenance" };
        /// <summary>
        /// Control grants accept readFields and maxReadResults; capability grants, whose keys are
        /// listed above, do not.
        /// </summary>
        private static readonly string[] ControlGrantProps =
            { "name", "entityKey", "actions", "tenantMode", "fixedTenantId", "purpose", "description", "allowReplace", "allowDelete", "includeSoftDeleted", "readFields", "maxReadResults" };
    }
}
