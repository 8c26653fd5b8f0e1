/*
 * Carries structural rule-validation errors: each error pairs a property path with a message, and
 * the exception holds them keyed by rule index and builds its message from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObvaRen.Data.Authorization
{
    /// <summary>One structural defect in a rule document.</summary>
    public sealed class PolicyRuleError
    {
        public PolicyRuleError(string property, string message)
        {
            Property = property;
            Message = message;
        }

        /// <summary>The offending property path.</summary>
        public string Property { get; }
        public string Message { get; }

        public override string ToString() => Property + ": " + Message;
    }

    /// <summary>
    /// Thrown when one or more policy rules are structurally malformed.
    /// </summary>
    public sealed class PolicyValidationException : ArgumentException
    {
        /// <summary>
        /// The message lists at most ten errors, then a count of the rest. A negative key omits the
        /// 'rule[n]' prefix. Example: 12 errors show ten entries and '(+2 more)'.
        /// </summary>
        public PolicyValidationException(IReadOnlyList<KeyValuePair<int, PolicyRuleError>> errors)
            : base("Policy validation failed: " + string.Join("; ",
                errors.Take(10).Select(e =>
                    (e.Key >= 0 ? "rule[" + e.Key + "] " : "") + e.Value)) +
                   (errors.Count > 10 ? $"; (+{errors.Count - 10} more)" : ""))
        {
            Errors = errors;
        }

        public IReadOnlyList<KeyValuePair<int, PolicyRuleError>> Errors { get; }
    }
}
