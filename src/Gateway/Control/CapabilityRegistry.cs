using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ObvaRen.Data.Authorization.Gateway.Control
{
    /// <summary>
    /// Immutable, validated set of capabilities. The stored collections are frozen read-only, so a
    /// holder of the registry can neither add a capability nor widen one.
    /// </summary>
    public sealed class CapabilityRegistry
    {
        private readonly Dictionary<string, DataCapability> _byName = new Dictionary<string, DataCapability>(System.StringComparer.Ordinal);

        public CapabilityRegistry(IEnumerable<DataCapability> capabilities, IResourceRegistry resources = null)
        {
            // Materialised once so the validator and the copy loop see the same items.
            var list = capabilities?.ToList() ?? throw new System.ArgumentNullException(nameof(capabilities));
            CapabilityValidator.ThrowIfInvalid(list, resources, nameof(CapabilityRegistry));
            // Add throws on a duplicate name; the validator runs first and receives the whole
            // list.
            foreach (var capability in list) _byName.Add(capability.Name, Copy(capability, frozen: true));
        }

        public static CapabilityRegistry Empty() => new CapabilityRegistry(System.Array.Empty<DataCapability>(), null);

        /// <summary>Parse a descriptor document and build the registry in one step (strict parsing + validation).</summary>
        public static CapabilityRegistry FromJson(string json, CapabilityManifestOptions options = null)
            => new CapabilityRegistry(CapabilityManifest.Parse(json, options).Capabilities, options?.Resources);

        /// <summary>Load a descriptor file and build the registry in one step (strict parsing + validation).</summary>
        public static CapabilityRegistry FromFile(string path, CapabilityManifestOptions options = null)
            => new CapabilityRegistry(CapabilityManifest.LoadFile(path, options).Capabilities, options?.Resources);

        public int Count => _byName.Count;

        /// <summary>
        /// A copy is returned so callers cannot observe later dictionary state or cast back to the
        /// key collection.
        /// </summary>
        public IReadOnlyCollection<string> Names => _byName.Keys.ToArray();

        /// <summary>
        /// Lookups are case-sensitive here, while the manifest compares names without case when
        /// checking them against grant names.
        /// </summary>
        public bool Contains(string name) => name != null && _byName.ContainsKey(name);

        /// <summary>A fresh <b>mutable</b> copy of the named capability.</summary>
        public bool TryGet(string name, out DataCapability capability)
        {
            if (name != null && _byName.TryGetValue(name, out var stored))
            {
                // Callers get a fresh copy, so editing it never changes what the registry
                // authorises.
                capability = Copy(stored, frozen: false);
                return true;
            }
            capability = null;
            return false;
        }

        /// <summary>The stored (frozen) capability, which cannot be widened.</summary>
        internal bool TryGetFrozen(string name, out DataCapability capability)
        {
            if (name != null && _byName.TryGetValue(name, out capability)) return true;
            capability = null;
            return false;
        }

        /// <summary>
        /// Grants are rebuilt field by field, so a copy never shares a grant object or list with
        /// its source; null lists become empty, except AllowedTenants, which stays null.
        /// </summary>
        internal static DataCapability Copy(DataCapability source, bool frozen)
        {
            IList<T> Wrap<T>(IEnumerable<T> items) => frozen ? (IList<T>)new ReadOnlyCollection<T>(items.ToList()) : items.ToList();
            return new DataCapability
            {
                Name = source.Name,
                Purpose = source.Purpose,
                AllowedTenants = source.AllowedTenants == null ? null : Wrap(source.AllowedTenants),
                AllowedServiceUsers = Wrap(source.AllowedServiceUsers ?? new List<string>()),
                Grants = Wrap((source.Grants ?? new List<CapabilityGrant>()).Select(g => new CapabilityGrant
                {
                    EntityKey = g.EntityKey,
                    Actions = Wrap(g.Actions ?? new List<DataAction>()),
                    WaiveRowAcl = g.WaiveRowAcl,
                    WaiveFieldPolicy = g.WaiveFieldPolicy,
                    AllowAclMaintenance = g.AllowAclMaintenance
                }))
            };
        }
    }
}
