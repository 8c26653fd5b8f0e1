/*
 * Checks policy rules, field classes and change attributions, and collects every problem as a
 * PolicyRuleError instead of stopping at the first one. It stops early only when a null input, an
 * undefined scope or an empty field list leaves nothing further to check. Identifiers go through
 * one shared helper, and strict identifiers must also be free of '|' and '*'. After the
 * identifiers and version are checked, a rule is split by scope. Entity rules carry neither a
 * field path nor a field class. Field rules carry exactly one of the two and must leave CanDelete
 * and CanRestore null. ValidateAll and ValidateOrThrow wrap Validate and tag each error with the
 * rule's index, or with -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObvaRen.Data.Authorization;

/// <summary>
/// Validation for normalized policy rules (01 §2.2, §2.3).
/// </summary>
public static class PolicyRuleValidator
{
    /// <summary>
    /// Caps each identifier and also bounds the unique key: 256 * 8 + 16 = 2064 characters.
    /// </summary>
    private const int MaxIdentifierLength = 256;
    /// <summary>
    /// Checked before parsing, so an overlong path is reported as too long and is never parsed.
    /// </summary>
    private const int MaxFieldPathLength = 1024;

    public static IReadOnlyList<PolicyRuleError> Validate(PolicyRule rule)
    {
        var errors = new List<PolicyRuleError>();
        if (rule is null)
        {
            errors.Add(new PolicyRuleError("rule", "Rule is null."));
            return errors;
        }

        Identifier(errors, nameof(rule.TenantId), rule.TenantId, required: true, strict: true);
        Identifier(errors, nameof(rule.PolicyScope), rule.PolicyScope, required: true, strict: true);
        Identifier(errors, nameof(rule.RoleKey), rule.RoleKey, required: true, strict: true);
        Identifier(errors, nameof(rule.EntityKey), rule.EntityKey, required: true, strict: true);
        // CollectionName is required but not strict, so it may contain '|' or '*'.
        Identifier(errors, nameof(rule.CollectionName), rule.CollectionName, required: true, strict: false);
        // An absent or blank RoleId passes. A non-blank one still gets the whitespace, length and
        // control-character checks.
        Identifier(errors, nameof(rule.RoleId), rule.RoleId, required: false, strict: false);
        // A blank ImportBatchId still passes here, because Identifier treats a blank value as
        // absent when it is not required.
        if (rule.ImportBatchId is not null)
        {
            Identifier(errors, nameof(rule.ImportBatchId), rule.ImportBatchId, required: false, strict: false);
        }
        // A version of 0 or below is rejected, and checking continues.
        if (rule.PolicyVersion < 1)
        {
            errors.Add(new PolicyRuleError("PolicyVersion", "PolicyVersion must be >= 1."));
        }

        // Enum.IsDefined rejects an integer cast to a value with no named member. Without a known
        // scope the branch below cannot be chosen, so the errors found so far are returned.
        if (!Enum.IsDefined(typeof(PolicyLayer), rule.Scope))
        {
            errors.Add(new PolicyRuleError("Scope", "Scope must be Entity or Field."));
            return errors;
        }

        var fieldPath = rule.FieldPath;
        // This runs for every scope, so an entity rule whose path has control characters gets this
        // error and also the non-empty error below.
        if (fieldPath is not null && fieldPath.Any(char.IsControl))
        {
            errors.Add(new PolicyRuleError("FieldPath", "FieldPath contains control characters."));
        }

        if (rule.Scope == PolicyLayer.Entity)
        {
            if (!string.IsNullOrEmpty(fieldPath))
            {
                errors.Add(new PolicyRuleError("FieldPath", "Entity-scope rules must have an empty FieldPath."));
            }
            if (!string.IsNullOrEmpty(rule.FieldClassId))
            {
                errors.Add(new PolicyRuleError("FieldClassId", "Entity-scope rules must have no FieldClassId."));
            }
        }
        else if (!string.IsNullOrEmpty(rule.FieldClassId))
        {
            // A field-class permission: the rule names a class instead of a path.
            Identifier(errors, nameof(rule.FieldClassId), rule.FieldClassId, required: true, strict: true);
            // A field-class rule that also names a path is rejected. The class id has already been
            // checked strictly above.
            if (!string.IsNullOrEmpty(fieldPath))
            {
                errors.Add(new PolicyRuleError("FieldPath", "A field rule carries either a FieldPath or a FieldClassId, never both."));
            }
            if (rule.CanDelete is not null)
            {
                errors.Add(new PolicyRuleError("CanDelete", "CanDelete is entity-scope only and must be null for field rules."));
            }
            if (rule.CanRestore is not null)
            {
                errors.Add(new PolicyRuleError("CanRestore", "CanRestore is entity-scope only and must be null for field rules."));
            }
        }
        else
        {
            // A whitespace-only path counts as missing, and the length and canonical checks are
            // then skipped.
            if (string.IsNullOrWhiteSpace(fieldPath))
            {
                errors.Add(new PolicyRuleError("FieldPath", "Field-scope rules need a non-empty FieldPath."));
            }
            else if (fieldPath.Length > MaxFieldPathLength)
            {
                errors.Add(new PolicyRuleError("FieldPath", "FieldPath is too long."));
            }
            else if (!FieldPath.TryParse(fieldPath, out var parsed) || parsed.IsRoot
                     || !string.Equals(parsed.Value, fieldPath, StringComparison.Ordinal))
            {
                // Parsing must succeed, must not yield the root, and must print back exactly the
                // input text. Any text the parser would normalize is therefore rejected even
                // though it parses.
                errors.Add(new PolicyRuleError("FieldPath", "FieldPath is not canonical (no indexes / positional operators / whitespace / empty or '$' segments)."));
            }
            // These two checks repeat the ones in the field-class branch, so both kinds of field
            // rule are held to the same rule.
            if (rule.CanDelete is not null)
            {
                errors.Add(new PolicyRuleError("CanDelete", "CanDelete is entity-scope only and must be null for field rules."));
            }
            if (rule.CanRestore is not null)
            {
                errors.Add(new PolicyRuleError("CanRestore", "CanRestore is entity-scope only and must be null for field rules."));
            }
        }

        // Runs only when no error was found, so the key is built only from parts that passed every
        // check above.
        if (errors.Count == 0 && rule.UniqueKey().Length > MaxIdentifierLength * 8 + 16)
        {
            errors.Add(new PolicyRuleError("UniqueKey", "Unique key is too long."));
        }

        return errors;
    }

    /// <summary>Validates a <see cref="PolicyFieldClass"/> record.</summary>
    public static IReadOnlyList<PolicyRuleError> ValidateFieldClass(PolicyFieldClass fieldClass)
    {
        var errors = new List<PolicyRuleError>();
        if (fieldClass is null)
        {
            errors.Add(new PolicyRuleError("fieldClass", "Field class is null."));
            return errors;
        }
        Identifier(errors, nameof(fieldClass.TenantId), fieldClass.TenantId, required: true, strict: true);
        Identifier(errors, nameof(fieldClass.PolicyScope), fieldClass.PolicyScope, required: true, strict: true);
        Identifier(errors, nameof(fieldClass.EntityKey), fieldClass.EntityKey, required: true, strict: true);
        Identifier(errors, nameof(fieldClass.ClassId), fieldClass.ClassId, required: true, strict: true);
        if (fieldClass.PolicyVersion < 1)
        {
            errors.Add(new PolicyRuleError("PolicyVersion", "PolicyVersion must be >= 1."));
        }
        // An empty list returns at once. The error list then holds only this error and any
        // identifier or version errors.
        if (fieldClass.Fields is null || fieldClass.Fields.Count == 0)
        {
            errors.Add(new PolicyRuleError("Fields", "A field class must list at least one field."));
            return errors;
        }
        // Ordinal and case-sensitive, so "A" and "a" are separate fields. Only paths that pass the
        // earlier checks reach the duplicate test, so an invalid path listed twice gets two "not
        // canonical" errors and no duplicate error.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var field in fieldClass.Fields)
        {
            if (string.IsNullOrWhiteSpace(field))
            {
                errors.Add(new PolicyRuleError("Fields", "A field path is empty."));
            }
            else if (field.Length > MaxFieldPathLength)
            {
                errors.Add(new PolicyRuleError("Fields", $"Field path '{field}' is too long."));
            }
            else if (!FieldPath.TryParse(field, out var parsed) || parsed.IsRoot
                     || !string.Equals(parsed.Value, field, StringComparison.Ordinal))
            {
                errors.Add(new PolicyRuleError("Fields", $"Field path '{field}' is not canonical."));
            }
            else if (!seen.Add(field))
            {
                errors.Add(new PolicyRuleError("Fields", $"Field path '{field}' is listed twice."));
            }
        }
        return errors;
    }

    /// <summary>Validates a batch, tagging results by index (02 §3.1a).</summary>
    public static IReadOnlyList<KeyValuePair<int, PolicyRuleError>> ValidateAll(IReadOnlyList<PolicyRule> rules)
    {
        var errors = new List<KeyValuePair<int, PolicyRuleError>>();
        // Each error is tagged with the rule's position in the list. A null entry produces a "Rule
        // is null." error at that index.
        for (var i = 0; i < rules.Count; i++)
        {
            foreach (var e in Validate(rules[i]))
            {
                errors.Add(new KeyValuePair<int, PolicyRuleError>(i, e));
            }
        }
        return errors;
    }

    /// <summary>
    /// Validates <see cref="ChangeAttribution"/> — required everywhere (02 §5; clarification #2).
    /// </summary>
    public static IReadOnlyList<PolicyRuleError> ValidateAttribution(ChangeAttribution? attribution)
    {
        var errors = new List<PolicyRuleError>();
        if (attribution is null)
        {
            errors.Add(new PolicyRuleError("attribution", "Attribution is required."));
            return errors;
        }
        if (string.IsNullOrWhiteSpace(attribution.ChangedBy))
        {
            errors.Add(new PolicyRuleError(nameof(attribution.ChangedBy), "ChangedBy is required."));
        }
        if (string.IsNullOrWhiteSpace(attribution.Reason))
        {
            errors.Add(new PolicyRuleError(nameof(attribution.Reason), "Reason is required."));
        }
        // An unset DateTime compares equal to default and is reported as missing.
        if (attribution.ChangedAtUtc == default)
        {
            errors.Add(new PolicyRuleError(nameof(attribution.ChangedAtUtc), "ChangedAtUtc is required."));
        }
        return errors;
    }

    /// <summary>Throws if the rule is invalid.</summary>
    public static void ValidateOrThrow(PolicyRule rule)
    {
        var errors = Validate(rule);
        if (errors.Count > 0)
        {
            // The index -1 marks errors that come from a single rule, unlike ValidateAll, which
            // uses positions starting at 0.
            throw new PolicyValidationException(errors.Select(e => new KeyValuePair<int, PolicyRuleError>(-1, e)).ToList());
        }
    }

    private static void Identifier(List<PolicyRuleError> errors, string name, string? value, bool required, bool strict)
    {
        // Null, empty and whitespace are all treated as absent. A required value gets "Required.",
        // and in either case no other check runs.
        if (string.IsNullOrWhiteSpace(value))
        {
            if (required)
            {
                errors.Add(new PolicyRuleError(name, "Required."));
            }
            return;
        }
        // Comparing with Trim() catches leading or trailing whitespace without reporting which
        // side has it.
        if (!string.Equals(value, value.Trim(), StringComparison.Ordinal))
        {
            errors.Add(new PolicyRuleError(name, "Must not have leading or trailing whitespace."));
        }
        if (value.Length > MaxIdentifierLength)
        {
            errors.Add(new PolicyRuleError(name, "Too long."));
        }
        if (value.Any(char.IsControl))
        {
            errors.Add(new PolicyRuleError(name, "Must not contain control characters."));
        }
        // Only strict identifiers reject '|', the unique-key separator, and '*'. The checks above
        // apply to every non-blank identifier.
        if (strict)
        {
            if (value.IndexOf('|') >= 0)
            {
                errors.Add(new PolicyRuleError(name, "Must not contain '|' (unique-key separator)."));
            }
            if (value.IndexOf('*') >= 0)
            {
                errors.Add(new PolicyRuleError(name, "Wildcards are not supported."));
            }
        }
    }
}
