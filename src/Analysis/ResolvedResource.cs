using MongoDB.Bson;

namespace ObvaRen.Data.Authorization.Analysis
{
    /// <summary>
    /// A fully-resolved resource handle: the frozen schema, the field authorizer for the caller, the
    /// entity-policy decision per action, and the row-ACL predicate per action.
    /// </summary>
    public sealed class ResolvedResource
    {
        private readonly Func<DataAction, EntityDecision> _entity;
        private readonly Func<DataAction, BsonDocument?> _acl;

        public ResolvedResource(
            ResourceKey key,
            IEntitySchema schema,
            IFieldAuthorizer fields,
            Func<DataAction, EntityDecision> entityDecision,
            Func<DataAction, BsonDocument?> aclPredicate)
        {
            Key = key ?? throw new ArgumentNullException(nameof(key));
            Schema = schema ?? throw new ArgumentNullException(nameof(schema));
            Fields = fields ?? throw new ArgumentNullException(nameof(fields));
            _entity = entityDecision ?? throw new ArgumentNullException(nameof(entityDecision));
            _acl = aclPredicate ?? throw new ArgumentNullException(nameof(aclPredicate));
        }

        public ResourceKey Key { get; }
        public IEntitySchema Schema { get; }
        public IFieldAuthorizer Fields { get; }

        /// <summary>Evaluates the entity policy for a data action (no exception).</summary>
        public EntityDecision AuthorizeEntity(DataAction action)
        {
            // A delegate returning null counts as a denial, so a missing policy never allows
            // access.
            return _entity(action) ?? EntityDecision.Deny(DenyCode.NoApplicablePolicy, null);
        }

        /// <summary>
        /// Evaluates and enforces the entity policy for a data action, throwing on denial. Used by the
        /// query entry points so a raw query cannot bypass the frozen entity policy.
        /// </summary>
        public void RequireEntity(DataAction action)
        {
            var decision = AuthorizeEntity(action);
            if (!decision.Allowed)
            {
                // A denial that carries no code is reported as NoApplicablePolicy rather than as
                // None.
                var code = decision.Code == DenyCode.None ? DenyCode.NoApplicablePolicy : decision.Code;
                throw new DataAccessDeniedException(
                    code,
                    decision.Detail ?? "Entity " + action + " is not permitted.",
                    Key.ToString());
            }
        }

        /// <summary>
        /// The caller's row-level ACL allow-predicate for <paramref name="action"/>, as a defensive
        /// clone. Throws when the action yields no predicate, so a missing ACL can never widen access.
        /// </summary>
        public BsonDocument AclPredicate(DataAction action)
        {
            var predicate = _acl(action);
            if (predicate is null)
            {
                throw new DataAccessDeniedException(
                    DenyCode.RowAclDenied,
                    "No row ACL predicate for " + action + ".",
                    Key.ToString());
            }

            // Cloned so callers can combine or alter the predicate without changing the one the
            // delegate holds.
            return predicate.DeepClone().AsBsonDocument;
        }
    }
}
