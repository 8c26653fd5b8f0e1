
/*
 * Validates control-plane grants and returns every problem found as a CapabilityIssue addressed by
 * a path such as controlGrants[1].tenantMode. Validate checks each grant's name, purpose and
 * entity key, then runs ValidateActions, ValidateTenantMode and ValidateReadSettings in turn. When
 * a registry is given and the key is concrete, it also runs ValidateRegistry. The policy store
 * grant, recognised by its entity key, follows its own action and registry rules. ThrowIfInvalid
 * turns a non-empty result into a single CapabilityManifestException.
 */
namespace ObvaRen.Data.Authorization.Gateway.Control;

/// <summary>
/// Static validation of control-plane grants.
/// </summary>
public static class ControlGrantValidator
{
    /// <summary>
    /// Upper bound for MaxReadResults; ValidateReadSettings accepts 1 through this value, so the
    /// default of 1000 passes.
    /// </summary>
    public const int MaxReadResultsLimit = 100_000;

    /// <summary>
    /// actorProviderAvailable defaults to true; pass false when no IActorProvider is configured so
    /// that grants with tenant mode Actor are reported.
    /// </summary>
    public static IReadOnlyList<CapabilityIssue> Validate(IEnumerable<ControlGrant> grants,
        IResourceRegistry? resources = null, bool actorProviderAvailable = true)
    {
        var issues = new List<CapabilityIssue>();
        var all = (grants ?? Enumerable.Empty<ControlGrant>()).ToList();

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Null registry entries are dropped; a null registry leaves this null and skips all
        // registry checks.
        var registryAll = resources == null
            ? null
            : (resources.All ?? Array.Empty<RegisteredResource>()).Where(r => r != null).ToList();

        // A null grant is reported and skipped without shifting the indices of later grants.
        for (var i = 0; i < all.Count; i++)
        {
            var path = $"controlGrants[{i}]";
            var grant = all[i];
            if (grant == null)
            {
                issues.Add(new CapabilityIssue("NullElement", path,
                    "A control grant must not be null."));
                continue;
            }

            GrantText.CheckNameAndPurpose(grant.Name, grant.Purpose, path, issues);
            // Names share one set across all grants and are compared case-insensitively, so
            // 'Audit' and 'audit' collide.
            GrantText.CheckDuplicate(grant.Name, names, path, issues);

            if (GrantText.IsBlank(grant.EntityKey))
            {
                issues.Add(new CapabilityIssue("EntityKeyMissing", $"{path}.entityKey",
                    "An entity key is required."));
            }
            else if (GrantText.IsWildcard(grant.EntityKey))
            {
                issues.Add(new CapabilityIssue("EntityKeyWildcard", $"{path}.entityKey",
                    $"A wildcard entity key is not allowed: '{grant.EntityKey}'."));
            }

            ValidateActions(grant, path, issues);
            ValidateTenantMode(grant, path, actorProviderAvailable, issues);
            ValidateReadSettings(grant, path, issues);

            // Registry matching needs a concrete key; a blank or wildcard key has already been
            // reported above and is not looked up.
            if (registryAll != null && !GrantText.IsBlank(grant.EntityKey) &&
                !GrantText.IsWildcard(grant.EntityKey))
            {
                ValidateRegistry(grant, path, registryAll, issues);
            }
        }

        return issues;
    }

    public static void ThrowIfInvalid(IEnumerable<ControlGrant> grants,
        IResourceRegistry? resources = null, bool actorProviderAvailable = true, string? source = null)
    {
        var issues = Validate(grants, resources, actorProviderAvailable);
        if (issues.Count > 0)
        {
            throw new CapabilityManifestException(issues, source);
        }
    }

    /// <summary>
    /// Only defined, non-repeated actions enter seen, and the later AllowReplace and AllowDelete
    /// checks read that set rather than the raw list.
    /// </summary>
    private static void ValidateActions(ControlGrant grant, string path, List<CapabilityIssue> issues)
    {
        var actions = grant.Actions;
        if (actions == null || actions.Count == 0)
        {
            issues.Add(new CapabilityIssue("ActionsMissing", $"{path}.actions",
                "A control grant must list its actions explicitly."));
            return;
        }

        var seen = new HashSet<DataAction>();
        for (var a = 0; a < actions.Count; a++)
        {
            var action = actions[a];
            var actionPath = $"{path}.actions[{a}]";
            if (!Enum.IsDefined(typeof(DataAction), action))
            {
                issues.Add(new CapabilityIssue("ActionInvalid", actionPath,
                    $"Undefined action value {(int)action}."));
                // continue skips the Restore and Delete rules for a value that is undefined or
                // already reported as a duplicate, so one entry yields at most one issue in this
                // loop.
                continue;
            }
            if (!seen.Add(action))
            {
                issues.Add(new CapabilityIssue("ActionDuplicate", actionPath,
                    $"Action {action} is listed twice."));
                continue;
            }
            // Restore is reported even on the policy store, where it also makes the exact-set
            // check below fail.
            if (action == DataAction.Restore)
            {
                // The control plane has no restore operation.
                issues.Add(new CapabilityIssue("ActionUnsupported", actionPath,
                    $"The control plane offers no {action} operation for data grants."));
            }
            else if (action == DataAction.Delete && !grant.IsPolicyStore && !grant.AllowDelete)
            {
                // Outside the policy store, a listed Delete needs the explicit AllowDelete authority.
                issues.Add(new CapabilityIssue("ActionUnsupported", actionPath,
                    "A data grant may only list Delete when it also sets AllowDelete: " +
                    "a hard delete of a control resource is a deliberate authority."));
            }
        }

        if (grant.IsPolicyStore)
        {
            var required = new HashSet<DataAction> { DataAction.Read, DataAction.Create, DataAction.Update, DataAction.Delete };
            // The count check catches duplicates that SetEquals ignores. [Read, Create, Update,
            // Delete, Read] has five entries against four required, so it fails. A list missing
            // Delete or containing Restore fails SetEquals instead.
            if (actions.Count != required.Count || !required.SetEquals(actions))
            {
                issues.Add(new CapabilityIssue("PolicyStoreActionsInvalid",
                    $"{path}.actions",
                    "The policy store grant hands out a store that can read, insert, update and delete rules; " +
                    "it must list exactly Read, Create, Update and Delete."));
            }
        }
        else if (grant.AllowReplace && !seen.Contains(DataAction.Update))
        {
            // AllowReplace is checked only outside the policy store, because the policy store
            // branch above takes precedence.
            issues.Add(new CapabilityIssue("ReplaceWithoutUpdate",
                $"{path}.allowReplace",
                "AllowReplace requires the Update action."));
        }

        // For ordinary grants the rule holds both ways: Delete without AllowDelete was reported in
        // the loop, and AllowDelete without Delete is reported here. The policy store is exempt
        // from both.
        if (!grant.IsPolicyStore && grant.AllowDelete && !seen.Contains(DataAction.Delete))
        {
            issues.Add(new CapabilityIssue("ActionUnsupported",
                $"{path}.allowDelete",
                "AllowDelete requires the Delete action."));
        }
    }

    /// <summary>
    /// Reports a missing, Unspecified or undefined mode and stops. Otherwise only Fixed and Actor
    /// have further rules, and AnyRegistered passes as is.
    /// </summary>
    private static void ValidateTenantMode(ControlGrant grant, string path, bool actorProviderAvailable,
        List<CapabilityIssue> issues)
    {
        var mode = grant.TenantMode;
        // IsDefined also rejects a kind value cast from an integer outside the enum.
        if (mode == null || mode.Kind == ControlTenantKind.Unspecified ||
            !Enum.IsDefined(typeof(ControlTenantKind), mode.Kind))
        {
            issues.Add(new CapabilityIssue("TenantModeMissing", $"{path}.tenantMode",
                "The tenant mode must be stated explicitly (Actor, Fixed or AnyRegistered)."));
            return;
        }

        if (mode.Kind == ControlTenantKind.Fixed)
        {
            var id = mode.TenantId;
            // ControlTenantMode.Fixed rejects only null or whitespace ids, so padding and
            // wildcards are checked here.
            var concrete = !GrantText.IsBlank(id) &&
                           !GrantText.IsPadded(id) && !GrantText.IsWildcard(id);
            if (!concrete)
            {
                issues.Add(new CapabilityIssue("FixedTenantInvalid",
                    $"{path}.tenantMode",
                    "A fixed tenant id must be a concrete, unpadded id."));
            }
        }
        else if (mode.Kind == ControlTenantKind.Actor && !actorProviderAvailable)
        {
            issues.Add(new CapabilityIssue("ActorProviderMissing",
                $"{path}.tenantMode",
                "Tenant mode Actor needs an IActorProvider."));
        }
    }

    /// <summary>
    /// MaxReadResults is range-checked on every grant. ReadFields is optional, and a null list
    /// means whole documents.
    /// </summary>
    private static void ValidateReadSettings(ControlGrant grant, string path, List<CapabilityIssue> issues)
    {
        if (grant.MaxReadResults < 1 || grant.MaxReadResults > MaxReadResultsLimit)
        {
            issues.Add(new CapabilityIssue("MaxReadResultsInvalid",
                $"{path}.maxReadResults",
                $"MaxReadResults must be 1..{MaxReadResultsLimit}."));
        }

        var fields = grant.ReadFields;
        if (fields == null)
        {
            return;
        }
        // An empty list gives one issue for the whole projection, and no element is inspected.
        if (fields.Count == 0)
        {
            issues.Add(new CapabilityIssue("ReadFieldInvalid", $"{path}.readFields",
                "An empty projection would read nothing; omit it for whole documents."));
            return;
        }

        // Duplicates are compared ordinally, so 'name' and 'Name' are two distinct fields.
        var names = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < fields.Count; i++)
        {
            var field = fields[i];
            var fieldPath = $"{path}.readFields[{i}]";
            // The conditions are evaluated left to right, so field[0] is read only after the blank
            // and padding checks pass. A field containing a NUL character is also rejected.
            if (GrantText.IsBlank(field) || GrantText.IsPadded(field) || field[0] == '$' ||
                GrantText.IsWildcard(field) || field.IndexOf('\0') >= 0)
            {
                issues.Add(new CapabilityIssue("ReadFieldInvalid", fieldPath,
                    $"A read field must be a concrete BSON element name (no '$', wildcard, padding): '{field}'."));
            }
            else if (!names.Add(field))
            {
                issues.Add(new CapabilityIssue("ReadFieldInvalid", fieldPath,
                    $"Duplicate read field '{field}'."));
            }
        }
    }

    /// <summary>
    /// The policy store grant is checked against the whole registry; every other grant is checked
    /// against the single resource its key names.
    /// </summary>
    private static void ValidateRegistry(ControlGrant grant, string path, List<RegisteredResource> all,
        List<CapabilityIssue> issues)
    {
        if (grant.IsPolicyStore)
        {
            // Policy collections are reachable only through the policy store grant: no registered
            // resource may point at one or reuse the policy store key.
            foreach (var r in all)
            {
                // Every offending resource gets its own issue, so two resources mapping to policy
                // collections give two issues on the same path.
                if (ProtectedMetadataRegistry.IsPolicyCollection(r.CollectionName) ||
                    string.Equals(r.EntityKey, ControlGrant.PolicyStoreEntityKey, StringComparison.Ordinal))
                {
                    issues.Add(new CapabilityIssue("PolicyCollectionForbidden",
                        $"{path}.entityKey",
                        $"The resource '{r.EntityKey}' maps to a policy collection; " +
                        "policy collections are reachable only through the policy store grant."));
                }
            }
            return;
        }

        var matches = all.Where(r =>
            string.Equals(r.EntityKey, grant.EntityKey, StringComparison.Ordinal)).ToList();
        // Zero or several matches end the check, since the remaining rules need exactly one
        // resource.
        if (matches.Count == 0)
        {
            issues.Add(new CapabilityIssue("EntityUnknown", $"{path}.entityKey",
                $"'{grant.EntityKey}' is not a registered resource."));
            return;
        }
        if (matches.Count > 1)
        {
            issues.Add(new CapabilityIssue("EntityAmbiguous", $"{path}.entityKey",
                $"'{grant.EntityKey}' is registered more than once."));
            return;
        }

        var resource = matches[0];
        // The control-resource flag and the collection name are checked independently, so one
        // resource can produce both issues.
        if (!resource.IsControlResource)
        {
            issues.Add(new CapabilityIssue("NotControlResource",
                $"{path}.entityKey",
                $"'{grant.EntityKey}' is not marked IsControlResource; ordinary resources are reached " +
                "through the gateway (optionally under a data capability)."));
        }
        if (GrantText.IsBlank(resource.CollectionName))
        {
            issues.Add(new CapabilityIssue("CollectionMissing", $"{path}.entityKey",
                $"The registered collection name of '{grant.EntityKey}' is blank."));
        }
        else if (ProtectedMetadataRegistry.IsPolicyCollection(resource.CollectionName))
        {
            issues.Add(new CapabilityIssue("PolicyCollectionForbidden",
                $"{path}.entityKey",
                $"'{grant.EntityKey}' maps to the policy collection '{resource.CollectionName}'; " +
                "use the policy store grant."));
        }
    }
}
