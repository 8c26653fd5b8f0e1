using System;
using System.Collections.Generic;

namespace ObvaRen.Data.Authorization
{
    /// <summary>Outcome of entity + field evaluation. Reports allowed/denied paths exactly.</summary>
    public sealed class PolicyAuthorization
    {
        public PolicyAuthorization(EntityDecision entity, FieldDecisions fields)
        {
            Entity = entity;
            Fields = fields;
        }

        public EntityDecision Entity { get; }
        public FieldDecisions Fields { get; }
        public bool Allowed => Entity.Allowed && Fields.AllAllowed;
    }

    /// <summary>Immutable, O(1) per-(entity, role, action) lookup over a snapshot's rules.</summary>
    internal sealed class PolicyIndex
    {
        /// <summary>
        /// Keyed weakly by snapshot instance, so an index lives only as long as its snapshot and
        /// each snapshot is built once. Two equal but separate snapshots each build their own
        /// index.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PolicySnapshot, PolicyIndex> Cache =
            new System.Runtime.CompilerServices.ConditionalWeakTable<PolicySnapshot, PolicyIndex>();

        /// <summary>
        /// These are bit flags. One role may hold both True and False for the same slot when rules
        /// conflict, and callers test False first.
        /// </summary>
        internal const byte True = 1;
        internal const byte False = 2;

        internal sealed class RoleRules
        {
            /// <summary>
            /// Five slots indexed by (int)DataAction. This assumes Read through Restore are 0 to 4,
            /// matching the order in AddEntity.
            /// </summary>
            private readonly byte[] _entity = new byte[5];
            /// <summary>
            /// Only Read, Create and Update (indices 0 to 2) keep field rules, so Field and
            /// HasFieldRules check the action range before indexing.
            /// </summary>
            private readonly Dictionary<string, byte>[] _field = new[]
            {
                new Dictionary<string, byte>(StringComparer.Ordinal), new Dictionary<string, byte>(StringComparer.Ordinal),
                new Dictionary<string, byte>(StringComparer.Ordinal)
            };

            internal byte Entity(DataAction a) => _entity[(int)a];

            internal byte Field(DataAction a, string path) =>
                a >= DataAction.Read && a <= DataAction.Update &&
                _field[(int)a].TryGetValue(path, out byte b) ? b : (byte)0;

            internal bool HasFieldRules(DataAction a) => a >= DataAction.Read && a <= DataAction.Update && _field[(int)a].Count > 0;

            internal void AddEntity(PolicyRule r)
            {
                // A null permission leaves the slot unchanged, meaning this rule does not speak to
                // that action. Later rules merge by OR and never clear a bit.
                Merge(_entity, 0, r.CanRead); Merge(_entity, 1, r.CanCreate);
                Merge(_entity, 2, r.CanUpdate); Merge(_entity, 3, r.CanDelete); Merge(_entity, 4, r.CanRestore);
            }

            internal void AddField(string normalizedPath, PolicyRule r, bool canonical)
            {
                MergeField(DataAction.Read, normalizedPath, r.CanRead, canonical);
                MergeField(DataAction.Create, normalizedPath, r.CanCreate, canonical);
                MergeField(DataAction.Update, normalizedPath, r.CanUpdate, canonical);
            }

            private void MergeField(DataAction a, string path, bool? v, bool canonical)
            {
                if (!v.HasValue) return;
                // A non-canonical spelling may only deny; it must not
                // create an allow for whatever node it happens to spell.
                if (v.Value && !canonical) return;
                var d = _field[(int)a];
                d.TryGetValue(path, out byte cur);
                // The OR keeps an earlier False when a later rule adds True, so rule order does
                // not change the result.
                d[path] = (byte)(cur | (v.Value ? True : False));
            }

            private static void Merge(byte[] arr, int idx, bool? v)
            {
                if (!v.HasValue) return;
                arr[idx] = (byte)(arr[idx] | (v.Value ? True : False));
            }
        }

        private readonly Dictionary<string, Dictionary<string, RoleRules>> _byEntity;

        private PolicyIndex(Dictionary<string, Dictionary<string, RoleRules>> byEntity, int indexedRules, int ignoredRules)
        {
            _byEntity = byEntity;
            IndexedRules = indexedRules;
            IgnoredRules = ignoredRules;
        }

        internal int IndexedRules { get; }
        internal int IgnoredRules { get; }

        internal static PolicyIndex For(PolicySnapshot snapshot) =>
            Cache.GetValue(snapshot, Build);

        internal RoleRules[] RulesFor(string entityKey, IReadOnlyCollection<string> roles)
        {
            // An unknown entity and an actor with no matching roles both give the same empty
            // shared array. Callers must not change it.
            if (!_byEntity.TryGetValue(entityKey, out Dictionary<string, RoleRules>? byRole)) return NoRoles;
            var list = new List<RoleRules>(4);
            foreach (string role in roles)
                if (byRole.TryGetValue(role, out RoleRules? rr)) list.Add(rr);
            return list.Count == 0 ? NoRoles : list.ToArray();
        }

        internal bool HasEntity(string entityKey) => _byEntity.ContainsKey(entityKey);

        private static readonly RoleRules[] NoRoles = new RoleRules[0];

        // ---------------------------------------------------------------- build

        private static PolicyIndex Build(PolicySnapshot snapshot)
        {
            var byEntity = new Dictionary<string, Dictionary<string, RoleRules>>(StringComparer.Ordinal);
            int indexed = 0;
            int ignored = 0;

            // Index field classes by entity/class within the same policy version, tenant and scope.
            var classFields = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
            foreach (PolicyFieldClass fc in snapshot.FieldClasses)
            {
                if (fc == null || string.IsNullOrEmpty(fc.EntityKey) || string.IsNullOrEmpty(fc.ClassId)) continue;
                // Field classes from another version, tenant or scope are skipped before lookup,
                // so a rule can only resolve to a class in its own snapshot.
                if (fc.PolicyVersion != snapshot.Version) continue; // stale-version class
                if (!string.Equals(fc.TenantId, snapshot.TenantId, StringComparison.Ordinal) ||
                    !string.Equals(fc.PolicyScope, snapshot.PolicyScope, StringComparison.Ordinal))
                    continue;
                // The unit separator keeps the compound key unambiguous, for example entity "a"
                // with class "bc" against entity "ab" with class "c". A later duplicate class
                // overwrites an earlier one.
                classFields[fc.EntityKey + "\u001F" + fc.ClassId] = fc.Fields;
            }

            foreach (PolicyRule r in snapshot.Rules)
            {
                if (!IsApplicableToSnapshot(snapshot, r)) { ignored++; continue; }

                if (r.Scope == PolicyLayer.Entity)
                {
                    // An entity rule must not also carry a field path or field class (fail-closed).
                    if (!string.IsNullOrEmpty(r.FieldPath) || !string.IsNullOrEmpty(r.FieldClassId)) { ignored++; continue; }
                    GetRoleRules(byEntity, r.EntityKey, r.RoleKey).AddEntity(r);
                    indexed++;
                }
                else if (r.Scope == PolicyLayer.Field)
                {
                    // A rule may name a field class instead of one path. The class is resolved
                    // here to its member paths. A rule naming both, a missing class, or a class
                    // with no usable member paths is ignored (fail-closed).
                    if (!string.IsNullOrEmpty(r.FieldClassId))
                    {
                        if (!string.IsNullOrEmpty(r.FieldPath)) { ignored++; continue; }

                        // Class lookup is per entity, so a class id from another entity never
                        // resolves.
                        if (!classFields.TryGetValue(r.EntityKey + "\u001F" + r.FieldClassId, out IReadOnlyList<string>? members))
                        { ignored++; continue; }

                        // The role entry is created before the members are checked, so a class
                        // with no usable members still leaves an empty RoleRules. It is counted as
                        // ignored.
                        var rr = GetRoleRules(byEntity, r.EntityKey, r.RoleKey);
                        bool any = false;
                        foreach (string member in members)
                        {
                            if (!FieldPath.TryParse(member, out FieldPath mp) || mp.IsRoot) continue;
                            // A non-canonical member spelling may restrict but never create an allow.
                            rr.AddField(mp.Value, r, canonical: string.Equals(mp.Value, member, StringComparison.Ordinal));
                            any = true;
                        }
                        // A rule counts once, however many members it expands to.
                        if (any) indexed++; else ignored++;
                        continue;
                    }

                    // A field rule must name exactly one valid path. A non-canonical spelling
                    // is accepted only as a deny-only alias of the same normalized node.
                    if (!FieldPath.TryParse(r.FieldPath, out FieldPath fp) || fp.IsRoot)
                    { ignored++; continue; }
                    bool canonical = string.Equals(fp.Value, r.FieldPath, StringComparison.Ordinal);
                    GetRoleRules(byEntity, r.EntityKey, r.RoleKey).AddField(fp.Value, r, canonical);
                    indexed++;
                }
                else { ignored++; }
            }

            return new PolicyIndex(byEntity, indexed, ignored);
        }

        /// <summary>
        /// A rule is applicable only when it is enabled, its version matches the snapshot,
        /// its tenant/scope exactly equal the snapshot's, and it names an entity and a role.
        /// </summary>
        private static bool IsApplicableToSnapshot(PolicySnapshot s, PolicyRule r)
        {
            if (r == null || !r.Enabled) return false;
            if (r.PolicyVersion != s.Version) return false;
            if (!string.Equals(r.TenantId, s.TenantId, StringComparison.Ordinal)) return false;
            if (!string.Equals(r.PolicyScope, s.PolicyScope, StringComparison.Ordinal)) return false;
            if (string.IsNullOrEmpty(r.EntityKey) || string.IsNullOrEmpty(r.RoleKey)) return false;
            return true;
        }

        private static RoleRules GetRoleRules(Dictionary<string, Dictionary<string, RoleRules>> byEntity,
            string entityKey, string roleKey)
        {
            if (!byEntity.TryGetValue(entityKey, out Dictionary<string, RoleRules>? byRole))
                byEntity[entityKey] = byRole = new Dictionary<string, RoleRules>(StringComparer.Ordinal);
            if (!byRole.TryGetValue(roleKey, out RoleRules? rr))
                byRole[roleKey] = rr = new RoleRules();
            return rr;
        }
    }
}
