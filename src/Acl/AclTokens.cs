using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObvaRen.Data.Authorization.Acl
{
    /// <summary>
    /// The token vocabulary of the ACL contract. A token is a literal string stored in an ACL
    /// column. A column may hold literal role names and tokens side by side.
    /// </summary>
    public static class AclTokens
    {
        /// <summary>Role-column token. It stands for any non-system role that the actor holds.</summary>
        public const string OwnerRole = "OWNERROLE";

        /// <summary>Role-column prefix. The rest of the token is a pattern that is matched against
        /// the actor's non-system roles.</summary>
        public const string RegexPrefix = "regex_";

        /// <summary>Id-column token. It stands for the actor's own user id.</summary>
        public const string Owner = "OWNER";

        /// <summary>
        /// Id-column token. It is recognised, but it authorizes no id.
        /// </summary>
        public const string Person = "PERSON";

        /// <summary>
        /// Id-column token. It is recognised, but it authorizes no id.
        /// </summary>
        public const string Recipients = "RECIPIENTS";

        /// <summary>
        /// The system roles. They are excluded from <see cref="OwnerRole"/> and regex role grants.
        /// </summary>
        public static readonly IReadOnlyList<string> SystemDefinedRoles = new[]
        {
            "anonymous", "admin", "appuser", "nwp_user", "customer_user", "nwp_manager"
        };
    }

    /// <summary>A token context over a resolved actor. Where the caller supplies no entity facts
    /// or person resolution, the defaults are: no recipients, and no person resolves to a user.</summary>
    public sealed class AclTokenContext : IAclTokenContext
    {
        private readonly Func<IReadOnlyCollection<string>, IReadOnlyCollection<string>>? _resolver;

        public AclTokenContext(string actorUserId, IEnumerable<string> actorRoles, string? createdBy = null,
            bool entityHasUserIdProperty = false, string? entityUserId = null, string? entityPersonId = null,
            IEnumerable<string>? entityRecipients = null,
            Func<IReadOnlyCollection<string>, IReadOnlyCollection<string>>? personUserResolver = null)
        {
            ActorUserId = actorUserId ?? string.Empty;
            // Null roles are dropped here, but blank ones are kept. The interpreter filters blanks
            // later.
            ActorRoles = (actorRoles ?? Enumerable.Empty<string>()).Where(r => r != null).ToArray();
            // The creator falls back to the actor, and then to an empty string.
            CreatedBy = createdBy ?? actorUserId ?? string.Empty;
            EntityHasUserIdProperty = entityHasUserIdProperty;
            EntityUserId = entityUserId;
            EntityPersonId = entityPersonId;
            EntityRecipients = entityRecipients?.ToArray();
            _resolver = personUserResolver;
        }

        /// <summary>
        /// A context for the actor. The actor is also taken to be the creator.
        /// </summary>
        public static AclTokenContext ForActor(ActorContext actor, bool entityHasUserIdProperty = false,
            string? entityUserId = null, string? entityPersonId = null,
            IEnumerable<string>? entityRecipients = null,
            Func<IReadOnlyCollection<string>, IReadOnlyCollection<string>>? personUserResolver = null)
        {
            if (actor == null) throw new System.ArgumentNullException(nameof(actor));
            return new AclTokenContext(actor.UserId, actor.Roles, actor.UserId, entityHasUserIdProperty,
                entityUserId, entityPersonId, entityRecipients, personUserResolver);
        }

        public string ActorUserId { get; }
        public IReadOnlyCollection<string> ActorRoles { get; }
        public string CreatedBy { get; }

        public bool EntityHasUserIdProperty { get; }

        public string? EntityUserId { get; }

        public string? EntityPersonId { get; }

        public IReadOnlyCollection<string>? EntityRecipients { get; }

        public IReadOnlyCollection<string> ResolveUserIds(IReadOnlyCollection<string> personIds) =>
            _resolver != null ? _resolver(personIds) : Array.Empty<string>();
    }

    /// <summary>
    /// Interprets the dynamic ACL tokens of role columns and id columns. Regex role patterns run
    /// under a timeout. A match that times out counts as no match.
    /// </summary>
    public sealed class AclTokenInterpreter
    {
        /// <summary>The default time limit for a regex role match. A match that times out counts
        /// as no match.</summary>
        public static readonly TimeSpan DefaultRegexTimeout = TimeSpan.FromSeconds(1);

        private readonly TimeSpan _regexTimeout;
        private readonly HashSet<string> _systemRoles;

        /// <param name="systemDefinedRoles">The roles excluded from role-based grants. Defaults
        /// to <see cref="AclTokens.SystemDefinedRoles"/>.</param>
        public AclTokenInterpreter(TimeSpan? regexTimeout = null, IEnumerable<string>? systemDefinedRoles = null)
        {
            _regexTimeout = regexTimeout ?? DefaultRegexTimeout;
            // A zero or negative timeout would make the Regex constructor throw later, so it is
            // rejected up front.
            if (_regexTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(regexTimeout), "The regex timeout must be positive.");
            // System roles are lowercased and the lookup lowercases its input, so "Admin" is
            // excluded just as "admin" is.
            _systemRoles = new HashSet<string>(
                (systemDefinedRoles ?? AclTokens.SystemDefinedRoles).Select(r => r.ToLowerInvariant()),
                StringComparer.Ordinal);
        }

        /// <summary>A shared instance with the default system roles and timeout.</summary>
        public static readonly AclTokenInterpreter Default = new AclTokenInterpreter();

        /// <summary>True when <paramref name="role"/> is one of the system roles. Case is ignored.</summary>
        public bool IsSystemDefinedRole(string role) => role != null && _systemRoles.Contains(role.ToLowerInvariant());

        /// <summary>Classifies a stored token by its kind. The token is not matched against any
        /// pattern.</summary>
        /// <param name="forIds">True for an id column, where the owner, person and recipients
        /// tokens are recognised. False for a role column, where the owner-role token and the
        /// regex prefix are recognised.</param>
        public static AclTokenKind Classify(string? token, bool forIds)
        {
            if (string.IsNullOrWhiteSpace(token)) return AclTokenKind.Blank;
            if (forIds)
            {
                // Tokens match regardless of case, so "owner" and "Owner" both mean the actor's
                // own id.
                if (token.Equals(AclTokens.Owner, StringComparison.OrdinalIgnoreCase)) return AclTokenKind.Owner;
                if (token.Equals(AclTokens.Person, StringComparison.OrdinalIgnoreCase)) return AclTokenKind.Person;
                if (token.Equals(AclTokens.Recipients, StringComparison.OrdinalIgnoreCase)) return AclTokenKind.Recipients;
                // In an id column, any string that is not a token is classified UnrecognisedId,
                // not as a literal id.
                return AclTokenKind.UnrecognisedId;
            }
            if (token.Equals(AclTokens.OwnerRole, StringComparison.OrdinalIgnoreCase)) return AclTokenKind.OwnerRole;
            // The prefix also matches regardless of case, so "REGEX_x" is a regex token.
            if (token.StartsWith(AclTokens.RegexPrefix, StringComparison.OrdinalIgnoreCase)) return AclTokenKind.RegexRole;
            return AclTokenKind.LiteralRole;
        }

        /// <summary>
        /// Interprets a role-column token into the actor roles it authorizes.
        /// 'OWNERROLE' yields the actor's non-system roles. "regex_&lt;pattern&gt;" yields those of
        /// them that match the pattern. A blank token yields nothing. Any other token is a literal
        /// role.
        /// </summary>
        public string[] InterpretRoles(string? token, IAclTokenContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            switch (Classify(token, false))
            {
                case AclTokenKind.OwnerRole:
                    return NonSystemActorRoles(context);
                case AclTokenKind.RegexRole:
                    // The pattern is the text after the prefix. For "regex_^team" it is "^team".
                    var pattern = token!.Substring(AclTokens.RegexPrefix.Length);
                    var held = NonSystemActorRoles(context);
                    // With no eligible roles, the pattern is never compiled, so an invalid pattern
                    // throws only when there is a role to test.
                    if (held.Length == 0) return held;
                    // An invalid pattern throws ArgumentException here. Only timeouts are turned
                    // into "no match".
                    var regex = new Regex(pattern, RegexOptions.None, _regexTimeout);
                    return held.Where(r => IsMatchWithinTimeout(regex, r)).ToArray();
                case AclTokenKind.Blank:
                    return Array.Empty<string>();
                default:
                    // A literal role is returned as stored, even when it names a system role or
                    // holds no role the actor has.
                    return new[] { token! };
            }
        }

        /// <summary>
        /// Interprets an id-column token into the user ids it authorizes.
        /// 'OWNER' yields the actor's own user id when it is not blank. Every other token yields
        /// none.
        /// </summary>
        public string[] InterpretIds(string? token, IAclTokenContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            var kind = Classify(token, true);
            if (kind == AclTokenKind.Owner)
                return string.IsNullOrWhiteSpace(context.ActorUserId)
                    ? Array.Empty<string>()
                    : new[] { context.ActorUserId };
            // Literal ids, PERSON and RECIPIENTS all yield nothing here, so an id column grants
            // only through OWNER.
            return Array.Empty<string>();
        }

        /// <summary>Runs a regex match that is bounded by the regex's own timeout. A match that
        /// times out counts as no match.</summary>
        private static bool IsMatchWithinTimeout(Regex regex, string role)
        {
            try { return regex.IsMatch(role); }
            catch (RegexMatchTimeoutException) { return false; }
        }

        /// <summary>The actor's non-blank roles, minus the system roles, without duplicates.</summary>
        private string[] NonSystemActorRoles(IAclTokenContext context) => (context.ActorRoles ?? Array.Empty<string>())
            .Where(r => !string.IsNullOrWhiteSpace(r) && !IsSystemDefinedRole(r))
            .Distinct(StringComparer.Ordinal).ToArray();
    }
}
