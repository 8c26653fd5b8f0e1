/*
 * Indexes a fixed set of resource registrations by CLR type, collection name, alias and entity
 * key. The whole set first goes through the manifest validator as one batch. The constructor is
 * the only writer: it stores a private clone of each entry, and every lookup and the All property
 * hand back a fresh clone, so callers cannot change the indexes through returned objects. The type
 * and collection indexes keep lists, and a lookup that finds more than one candidate reports no
 * match rather than choosing one. The alias and entity-key indexes hold one entry per key, and a
 * later registration with the same key replaces the earlier one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObvaRen.Data.Authorization.Gateway
{
    /// <summary>
    /// A register-once table of client resources. Three keys resolve one row: the CLR type,
    /// the collection name, and the per-hop entity key.
    /// </summary>
    public sealed class ManifestResourceRegistry : IResourceRegistry
    {
        /// <summary>
        /// Every stored clone in registration order; All copies this list again before returning
        /// it.
        /// </summary>
        private readonly List<RegisteredResource> _all = new List<RegisteredResource>();
        /// <summary>
        /// Buckets per CLR type. Entries without a type are left out, so they can be found only by
        /// collection name, alias or entity key.
        /// </summary>
        private readonly Dictionary<Type, List<RegisteredResource>> _byType =
            new Dictionary<Type, List<RegisteredResource>>();
        /// <summary>
        /// Buckets per exact collection name, compared ordinally, so names that differ only in case
        /// are separate keys.
        /// </summary>
        private readonly Dictionary<string, List<RegisteredResource>> _byCollection =
            new Dictionary<string, List<RegisteredResource>>(StringComparer.Ordinal);
        /// <summary>
        /// Each alias points straight at one entry; an alias equal to that entry's own collection
        /// name is never stored here.
        /// </summary>
        private readonly Dictionary<string, RegisteredResource> _byAlias =
            new Dictionary<string, RegisteredResource>(StringComparer.Ordinal);
        private readonly Dictionary<string, RegisteredResource> _byEntityKey =
            new Dictionary<string, RegisteredResource>(StringComparer.Ordinal);

        public ManifestResourceRegistry(IEnumerable<RegisteredResource> resources)
        {
            if (resources == null)
            {
                throw new ArgumentNullException(nameof(resources));
            }

            // Materialized once because both the validation pass and the indexing pass walk the
            // same entries.
            var list = resources.ToList();
            var manifest = new ResourceManifest();
            foreach (var r in list)
            {
                if (r == null)
                {
                    // A null entry is rejected before validation, since the manifest conversion
                    // below reads its fields.
                    throw new ManifestValidationException("A registered resource is null.", null);
                }

                // The registrations become manifest entries only so the shared validator can check
                // them; the CLR type travels as its full name and SharedWith stays empty.
                manifest.Resources.Add(new ManifestResource
                {
                    EntityKey = r.EntityKey,
                    PolicyScope = r.PolicyScope,
                    CollectionName = r.CollectionName,
                    ClrType = r.ClrType?.FullName,
                    SoftDeleteField = r.SoftDeleteField,
                    HasRowAcl = r.HasRowAcl,
                    IsControlResource = r.IsControlResource,
                    Aliases = new List<string>(r.Aliases ?? new List<string>())
                });
            }

            ManifestLoadResult result = ResourceManifestLoader.Validate(manifest, null);
            // Every entry is validated before the first one is indexed, so one bad entry rejects
            // the whole set and the message joins all reported errors.
            if (result.HasErrors)
            {
                throw new ManifestValidationException(
                    "The resources are invalid: " +
                    string.Join("; ", result.Errors.Select(e => e.ToString())),
                    result.Issues);
            }

            foreach (RegisteredResource given in list)
            {
                // Cloning detaches the registry from the caller's objects, including the Aliases
                // list, so later edits by the caller never reach the indexes.
                RegisteredResource owned = Clone(given);
                _all.Add(owned);
                _byEntityKey[owned.EntityKey] = owned;
                if (owned.ClrType != null)
                {
                    if (!_byType.TryGetValue(owned.ClrType, out List<RegisteredResource> bucket))
                    {
                        _byType[owned.ClrType] = bucket = new List<RegisteredResource>();
                    }

                    bucket.Add(owned);
                }

                {
                    // Every entry gets a collection bucket; two entries with the same collection
                    // make that name ambiguous for TryResolveCollection.
                    if (!_byCollection.TryGetValue(owned.CollectionName, out List<RegisteredResource> bucket))
                    {
                        _byCollection[owned.CollectionName] = bucket = new List<RegisteredResource>();
                    }

                    bucket.Add(owned);
                }

                foreach (string alias in owned.Aliases)
                {
                    // An alias equal to the collection name is already reachable through the
                    // collection index, so it is skipped; for other aliases, a later entry with
                    // the same alias overwrites an earlier one.
                    if (!string.Equals(alias, owned.CollectionName, StringComparison.Ordinal))
                    {
                        _byAlias[alias] = owned;
                    }
                }
            }
        }

        /// <summary>All registered resources.</summary>
        public IReadOnlyCollection<RegisteredResource> All => _all.Select(Clone).ToList();

        /// <summary>
        /// Resolves the reference with its CLR type when it has one. Ambiguity is treated as
        /// an unknown resource, so the caller fails closed.
        /// </summary>
        /// <param name="reference">The operation's resource reference.</param>
        /// <param name="tenantId">The operation's tenant; reserved for tenant scoping.</param>
        /// <param name="resource">The registered resource when exactly one matches.</param>
        public bool TryResolve(ResourceRef reference, string tenantId, out RegisteredResource resource)
        {
            resource = null;
            if (reference == null)
            {
                return false;
            }

            Type type = reference.EntityType;
            // Raw BsonDocument or object references carry no usable type key, so they resolve by
            // collection name alone and fail when no name is given.
            if (type == typeof(MongoDB.Bson.BsonDocument) || type == typeof(object))
            {
                return reference.CollectionName != null && TryResolveCollection(reference.CollectionName, tenantId, out resource);
            }

            if (!_byType.TryGetValue(type, out List<RegisteredResource> matches))
            {
                return false;
            }

            // A given name narrows the type's bucket to entries whose collection or aliases match
            // it. For example, one type registered for collections "orders" and "archive" gives
            // two matches and fails without a name, but resolves to the "archive" entry when the
            // reference names "archive".
            if (reference.CollectionName != null)
            {
                string wanted = reference.CollectionName;
                matches = matches.Where(r => string.Equals(r.CollectionName, wanted, StringComparison.Ordinal)
                                             || r.Aliases.Contains(wanted, StringComparer.Ordinal)).ToList();
            }

            // No match after narrowing and several matches both end here.
            if (matches.Count != 1)
            {
                return false;
            }

            resource = Clone(matches[0]);
            return true;
        }

        /// <summary>Resolves solely by a literal collection name.</summary>
        /// <param name="collectionName">The collection name.</param>
        /// <param name="tenantId">The operation's tenant; reserved for tenant scoping.</param>
        /// <param name="resource">The registered resource when found.</param>
        public bool TryResolveCollection(string collectionName, string tenantId, out RegisteredResource resource)
        {
            resource = null;
            if (string.IsNullOrWhiteSpace(collectionName))
            {
                return false;
            }

            // The exact collection name is tried before aliases. When several entries share that
            // collection, the method returns false without consulting the alias index, even if an
            // alias with the same spelling exists.
            if (_byCollection.TryGetValue(collectionName, out List<RegisteredResource> matches))
            {
                if (matches.Count != 1)
                {
                    return false;
                }

                resource = Clone(matches[0]);
                return true;
            }

            // Reached only when no entry uses the name as its collection; the alias index always
            // yields exactly one entry.
            if (_byAlias.TryGetValue(collectionName, out RegisteredResource byAlias))
            {
                resource = Clone(byAlias);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resolves a per-hop entity key. A control resource is returned like any other
        /// registration.
        /// </summary>
        public bool TryGetByEntityKey(string entityKey, out RegisteredResource resource)
        {
            resource = null;
            // The null check comes first because the dictionary throws on a null key.
            if (entityKey != null && _byEntityKey.TryGetValue(entityKey, out RegisteredResource r))
            {
                resource = Clone(r);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies each field into a new object with its own Aliases list, turning a null list into
        /// an empty one; the Type object itself is shared.
        /// </summary>
        private static RegisteredResource Clone(RegisteredResource r)
        {
            return new RegisteredResource
            {
                EntityKey = r.EntityKey,
                PolicyScope = r.PolicyScope,
                CollectionName = r.CollectionName,
                ClrType = r.ClrType,
                SoftDeleteField = r.SoftDeleteField,
                HasRowAcl = r.HasRowAcl,
                IsControlResource = r.IsControlResource,
                Aliases = new List<string>(r.Aliases ?? new List<string>())
            };
        }
    }
}
