using System.Collections.Generic;

namespace ObvaRen.Data.Authorization.Gateway
{
    /// <summary>
    /// The resource register of a repository: which collections map to which CLR types
    /// and policies.
    /// </summary>
    public sealed class ResourceManifest
    {
        /// <summary>The current manifest format version.</summary>
        public const int CurrentVersion = 1;

        /// <summary>The manifest format version.</summary>
        public int ManifestVersion { get; set; } = CurrentVersion;

        /// <summary>The reporting repository, for diagnostics.</summary>
        public string Repo { get; set; }

        /// <summary>The registered resources.</summary>
        public IList<ManifestResource> Resources { get; set; } = new List<ManifestResource>();

        /// <summary>Declared capability grants, each as a JSON document.</summary>
        public IList<string> CapabilityJson { get; set; } = new List<string>();
    }

    /// <summary>One registered resource, as a repository declares it.</summary>
    public sealed class ManifestResource
    {
        /// <summary>The per-hop policy key.</summary>
        public string EntityKey { get; set; }

        /// <summary>The policy scope.</summary>
        public string PolicyScope { get; set; }

        /// <summary>The MongoDB collection name.</summary>
        public string CollectionName { get; set; }

        /// <summary>The CLR type's full name. May be left unresolved at load time so a
        /// repository whose types live in another assembly can still ship its manifest.</summary>
        public string ClrType { get; set; }

        /// <summary>The soft-delete field name, if any.</summary>
        public string SoftDeleteField { get; set; }

        /// <summary>Whether the collection carries the platform ACL columns.</summary>
        public bool HasRowAcl { get; set; }

        /// <summary>Whether this is a control resource.</summary>
        public bool IsControlResource { get; set; }

        /// <summary>Other collection names that map to the same resource.</summary>
        public IList<string> Aliases { get; set; } = new List<string>();

        /// <summary>Other policy scopes the resource is shared with.</summary>
        public IList<string> SharedWith { get; set; } = new List<string>();
    }

    /// <summary>One resource as the registry resolves it.</summary>
    public sealed class RegisteredResource
    {
        public string EntityKey { get; set; }
        public string PolicyScope { get; set; }
        public string CollectionName { get; set; }
        public System.Type ClrType { get; set; }
        public string SoftDeleteField { get; set; }
        public bool HasRowAcl { get; set; }
        public bool IsControlResource { get; set; }
        public IList<string> Aliases { get; set; } = new List<string>();
    }
}
