/*
 * Produces the bound view of one resource under one snapshot: a resource key, a schema derived
 * from the CLR type, a field authorizer, an entity-decision function and a row filter for each
 * action. An entity decision checks the capability grant first, then snapshot expiry, then a
 * cached evaluator call keyed by the DecisionKeys prefix plus the action. Row filters are built
 * lazily, once per action, from the capability, the row-ACL flag and whether the actor belongs to
 * the operation's tenant.
 */
using System;
using MongoDB.Bson;
using ObvaRen.Data.Authorization.Acl;
using ObvaRen.Data.Authorization.Analysis;

namespace ObvaRen.Data.Authorization.Gateway
{
    /// <summary>
    /// Builds a <see cref="ResolvedResource"/> for a registered resource under a snapshot,
    /// for that resource's own policy.
    /// </summary>
    internal sealed class ResourceBinder
    {
        private readonly PolicyEvaluator _evaluator;
        private readonly EntitySchemaBuilder _schemas;
        private readonly DecisionCache _cache;
        private readonly IClock _clock;

        public ResourceBinder(
            PolicyEvaluator evaluator,
            EntitySchemaBuilder schemas,
            DecisionCache cache,
            IClock clock)
        {
            _evaluator = evaluator;
            _schemas = schemas;
            _cache = cache;
            _clock = clock;
        }

        /// <summary>Binds the resource.</summary>
        public ResolvedResource Bind(
            PolicySnapshot snapshot,
            ActorContext actor,
            string actorKey,
            string tenant,
            RegisteredResource reg,
            CapabilityEffect cap)
        {
            if (reg == null)
            {
                throw new ArgumentNullException(nameof(reg));
            }

            // A null capability counts as no capability, so the closures below never test for
            // null.
            cap = cap ?? CapabilityEffect.None;
            var key = new ResourceKey(tenant, reg.PolicyScope, reg.EntityKey, reg.CollectionName);

            // Refused before schema building, because the schema is derived from this type.
            if (reg.ClrType == null)
            {
                throw new DataAccessDeniedException(DenyCode.UnknownResource,
                    "The resource has no registered CLR type, so no schema can be derived.",
                    key.ToString(), null);
            }

            IEntitySchema schema;
            try
            {
                schema = _schemas.Build(reg.ClrType, reg.EntityKey);
            }
            catch (DataAccessDeniedException)
            {
                // Denials raised by the schema builder keep their own code; any other failure
                // becomes UnsupportedOperation, and its message carries only the exception's type
                // name.
                throw;
            }
            catch (Exception ex)
            {
                throw new DataAccessDeniedException(DenyCode.UnsupportedOperation,
                    "No schema can be derived for '" + reg.ClrType.FullName + "' (" + ex.GetType().Name + ").",
                    key.ToString(), null);
            }

            string prefix = DecisionKeys.Prefix(_cache, snapshot, actorKey, key, cap);

            // Expiry is checked against the clock on every call, before the cache, so a binding
            // held past ValidUntilUtc starts denying without being rebuilt and cached allows
            // cannot outlive the snapshot.
            Func<DataAction, EntityDecision> entityDecision = action =>
            {
                if (cap.Grants(action))
                {
                    return EntityDecision.Allow();
                }

                // A capability grant is answered before the snapshot's expiry is checked.
                if (_clock.UtcNow >= snapshot.ValidUntilUtc)
                {
                    return EntityDecision.Deny(DenyCode.PolicyUnavailable, "Policy snapshot expired.");
                }

                // For example, an action whose enum value is 2 is cached under prefix + "E2", so
                // each action of one binding has its own entry.
                string ekey = prefix + "E" + ((int)action).ToString();
                return _cache.GetOrAdd(ekey, () => new EntityBox { Decision = _evaluator.AuthorizeEntity(snapshot, actor, key, action) }).Decision;
            };

            var fields = new FieldAuthorizerAdapter(
                _evaluator, snapshot, actor, key, schema, _cache, _clock, cap, actorKey, entityDecision);

            // A waiver removes row-level constraints for that action. Create has no existing
            // row to match, so its predicate stays null, and an unknown action gets none at all.
            bool crossTenant = !string.Equals(actor.TenantId, tenant, StringComparison.Ordinal);

            // Each action's predicate is built lazily, once, on first use.
            var predicates = new Lazy<BsonDocument>[5];
            // The slots are indexed by the action's numeric value, 0 to 4.
            for (int i = 0; i < predicates.Length; i++)
            {
                // This per-iteration local gives each lambda its own action; capturing i would
                // leave every slot seeing its final value, 5.
                DataAction action = (DataAction)i;
                predicates[i] = new Lazy<BsonDocument>(
                    () =>
                    {
                        if (action == DataAction.Create)
                        {
                            return null;
                        }

                        // A waiver is checked first. Without one, only a row-ACL resource read by
                        // an actor from the same tenant gets the actor's filter, and every other
                        // case gets a clause that matches no row.
                        return cap.WaivesRowAcl(action)
                            ? GatewayAcl.PassAll()
                            : reg.HasRowAcl && !crossTenant
                                ? AclFilter.Build(actor, action)
                                : GatewayAcl.None();
                    },
                    System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
            }

            // Actions outside the five slots get null, the same as Create.
            Func<DataAction, BsonDocument> aclPredicate = action =>
                (int)action >= 0 && (int)action < predicates.Length ? predicates[(int)action].Value : null;

            return new ResolvedResource(key, schema, fields, entityDecision, aclPredicate);
        }

        /// <summary>A cached decision, including an explicit deny, which is still an answer.</summary>
        private sealed class EntityBox
        {
            public EntityDecision Decision;
        }
    }
}
