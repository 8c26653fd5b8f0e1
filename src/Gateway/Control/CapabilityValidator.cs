
/*
 * Checks a list of data capabilities and their grants, collecting every problem as a
 * CapabilityIssue with a path such as capabilities[2].grants[0].entityKey instead of stopping at
 * the first. Validate walks each capability and applies the shared GrantText name, purpose,
 * duplicate and identity-list checks. It then hands each grant to ValidateGrant, together with a
 * per-capability set of entity keys and an optional registry lookup. ThrowIfInvalid wraps Validate
 * and raises one exception carrying the whole list.
 */
namespace ObvaRen.Data.Authorization.Gateway.Control;

/// <summary>
/// Static validation of data capabilities. Every rule here is a property of the capability
/// alone.
/// </summary>
public static class CapabilityValidator
{
    public static IReadOnlyList<CapabilityIssue> Validate(IEnumerable<DataCapability> capabilities,
        IResourceRegistry? resources = null)
    {
        var issues = new List<CapabilityIssue>();
        // A null sequence is treated as empty, which yields an empty result. Materialising the
        // sequence once lets elements be indexed for the paths.
        var all = (capabilities ?? Enumerable.Empty<DataCapability>()).ToList();

        // Capability names share one set across the whole list and are compared
        // case-insensitively, so 'Orders' and 'orders' in two capabilities count as duplicates.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Without a registry the lookup stays null, and ValidateGrant skips every registry check.
        // Resources with a null entity key are dropped. Keys are matched ordinally, so a key
        // registered twice yields two entries under one key, which ValidateGrant reports as
        // ambiguous.
        ILookup<string, RegisteredResource>? byKey = resources == null
            ? null
            : (resources.All ?? Array.Empty<RegisteredResource>())
                .Where(r => r != null && r.EntityKey != null)
                .ToLookup(r => r.EntityKey!, StringComparer.Ordinal);

        for (var i = 0; i < all.Count; i++)
        {
            var path = $"capabilities[{i}]";
            var capability = all[i];
            // A null element is reported and skipped; the index still advances, so later paths
            // keep their original positions.
            if (capability == null)
            {
                issues.Add(new CapabilityIssue("NullElement", path,
                    "A capability must not be null."));
                continue;
            }

            GrantText.CheckNameAndPurpose(capability.Name, capability.Purpose, path, issues);
            GrantText.CheckDuplicate(capability.Name, names, path, issues);

            GrantText.CheckIdentityList(capability.AllowedServiceUsers, $"{path}.allowedServiceUsers",
                "service user", issues);

            // A null tenant list is valid and means the actor's own tenant; only a present list is
            // checked.
            if (capability.AllowedTenants != null)
            {
                if (capability.AllowedTenants.Count == 0)
                {
                    // Empty is ambiguous: would it mean all tenants or none? Neither — omit the
                    // list to mean "own tenant", and state tenant wildcards explicitly.
                    issues.Add(new CapabilityIssue("AllowedTenantsEmpty",
                        $"{path}.allowedTenants",
                        "An empty tenant list is ambiguous; omit it to mean 'the actor's own tenant only'."));
                }
                GrantText.CheckIdentityList(capability.AllowedTenants, $"{path}.allowedTenants",
                    "tenant id", issues);
            }

            var grants = capability.Grants ?? new List<CapabilityGrant>();
            // A capability with no grants is still valid if it lists at least one tenant. An empty
            // tenant list with no grants gives both AllowedTenantsEmpty and NoGrants.
            if (grants.Count == 0 && (capability.AllowedTenants == null || capability.AllowedTenants.Count == 0))
            {
                issues.Add(new CapabilityIssue("NoGrants", path,
                    "A capability must grant something: at least one grant or one allowed tenant."));
            }

            // Entity keys are tracked per capability and compared ordinally. Two grants for
            // 'Orders' in one capability are duplicates, while 'Orders' and 'orders' are not.
            var seenEntities = new HashSet<string>(StringComparer.Ordinal);
            for (var g = 0; g < grants.Count; g++)
            {
                ValidateGrant(grants[g], $"{path}.grants[{g}]", seenEntities, byKey, issues);
            }
        }

        return issues;
    }

    /// <summary>
    /// Runs Validate and throws a CapabilityManifestException holding all issues and the optional
    /// source label when any are found; returns normally otherwise.
    /// </summary>
    public static void ThrowIfInvalid(IEnumerable<DataCapability> capabilities,
        IResourceRegistry? resources = null, string? source = null)
    {
        var issues = Validate(capabilities, resources);
        if (issues.Count > 0)
        {
            throw new CapabilityManifestException(issues, source);
        }
    }

    /// <summary>
    /// Adds the issues of one grant to the shared list. Apart from a null grant, the checks do not
    /// stop early, so one grant can yield several issues, for example a wildcard key and a missing
    /// action list.
    /// </summary>
    private static void ValidateGrant(
        CapabilityGrant grant,
        string path,
        HashSet<string> entities,
        ILookup<string, RegisteredResource>? byKey,
        List<CapabilityIssue> issues)
    {
        if (grant == null)
        {
            issues.Add(new CapabilityIssue("NullElement", path,
                "A grant must not be null."));
            return;
        }

        var key = grant.EntityKey;
        if (GrantText.IsBlank(key))
        {
            issues.Add(new CapabilityIssue("EntityKeyMissing", $"{path}.entityKey",
                "An entity key is required."));
        }
        else if (GrantText.IsWildcard(key))
        {
            issues.Add(new CapabilityIssue("EntityKeyWildcard", $"{path}.entityKey",
                $"A wildcard entity key is not allowed: '{key}'."));
        }
        else
        {
            // HashSet.Add returns false when the key is already present, which is how a second
            // grant for the same entity is detected.
            if (!entities.Add(key))
            {
                issues.Add(new CapabilityIssue("GrantDuplicateEntity",
                    $"{path}.entityKey",
                    $"The capability already has a grant for '{key}'; merge them."));
            }

            if (byKey != null)
            {
                // Registry matching happens only for a non-blank, non-wildcard key; exactly one
                // match that is not a control resource passes.
                var matches = byKey[key].ToList();
                if (matches.Count == 0)
                {
                    issues.Add(new CapabilityIssue("EntityUnknown", $"{path}.entityKey",
                        $"'{key}' is not a registered resource."));
                }
                else if (matches.Count > 1)
                {
                    issues.Add(new CapabilityIssue("EntityAmbiguous", $"{path}.entityKey",
                        $"'{key}' is registered more than once."));
                }
                else if (matches[0].IsControlResource)
                {
                    issues.Add(new CapabilityIssue("GrantOnControlResource",
                        $"{path}.entityKey",
                        $"'{key}' is a control resource: it is reachable only through the control plane, never through a data capability."));
                }
            }
        }

        // ---- actions -------------------------------------------------------------
        var actions = grant.Actions;
        // Without actions, a waiver is reported instead of ActionsMissing, not in addition to it.
        if (actions == null || actions.Count == 0)
        {
            if (grant.WaiveRowAcl || grant.WaiveFieldPolicy)
            {
                issues.Add(new CapabilityIssue("WaiverWithoutActions", path,
                    "WaiveRowAcl/WaiveFieldPolicy require an explicit action list; a waiver never applies to 'all actions'."));
            }
            else
            {
                issues.Add(new CapabilityIssue("ActionsMissing", $"{path}.actions",
                    "A grant must list its actions explicitly."));
            }
        }
        else
        {
            var seenActions = new HashSet<DataAction>();
            for (var a = 0; a < actions.Count; a++)
            {
                var action = actions[a];
                var actionPath = $"{path}.actions[{a}]";
                // Catches integer values cast into DataAction that name no member; such a value is
                // never added to the duplicate set.
                if (!Enum.IsDefined(typeof(DataAction), action))
                {
                    issues.Add(new CapabilityIssue("ActionInvalid", actionPath,
                        $"Undefined action value {(int)action}."));
                }
                else if (!seenActions.Add(action))
                {
                    issues.Add(new CapabilityIssue("ActionDuplicate", actionPath,
                        $"Action {action} is listed twice."));
                }
            }
        }

        if (grant.AllowAclMaintenance)
        {
            // The Update check reads the raw list, so a null or empty action list also fails it.
            if (actions == null || !actions.Contains(DataAction.Update))
            {
                issues.Add(new CapabilityIssue("AclMaintenanceWithoutUpdate",
                    $"{path}.allowAclMaintenance",
                    "allowAclMaintenance requires the Update action in the same grant."));
            }
        }
    }
}
