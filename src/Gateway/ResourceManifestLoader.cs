using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace ObvaRen.Data.Authorization.Gateway
{
    /// <summary>One finding about a manifest entry.</summary>
    public sealed class ManifestIssue
    {
        /// <summary>Constructor.</summary>
        public ManifestIssue(ManifestIssueSeverity severity, string code, string path, string message)
        {
            Severity = severity;
            Code = code;
            Path = path;
            Message = message;
        }

        /// <summary>Severity.</summary>
        public ManifestIssueSeverity Severity { get; }

        /// <summary>A stable, machine-readable code.</summary>
        public string Code { get; }

        /// <summary>JSON path of the offending element.</summary>
        public string Path { get; }

        /// <summary>Human-readable detail.</summary>
        public string Message { get; }

        /// <inheritdoc />
        public override string ToString()
        {
            return Severity + " " + Code + " at " + Path + ": " + Message;
        }
    }

    /// <summary>A CLR type name that could not be loaded from any source assembly.</summary>
    public sealed class UnresolvedClrType
    {
        /// <summary>Constructor.</summary>
        public UnresolvedClrType(string entityKey, string clrType, string reason)
        {
            EntityKey = entityKey;
            ClrType = clrType;
            Reason = reason;
        }

        /// <summary>The per-hop key.</summary>
        public string EntityKey { get; }

        /// <summary>The declared type name.</summary>
        public string ClrType { get; }

        /// <summary>Why it could not be loaded.</summary>
        public string Reason { get; }

        /// <inheritdoc />
        public override string ToString()
        {
            return EntityKey + " -> '" + ClrType + "': " + Reason;
        }
    }

    /// <summary>Thrown when a manifest cannot be turned into a registry.</summary>
    public sealed class ManifestValidationException : Exception
    {
        /// <summary>Constructor.</summary>
        public ManifestValidationException(string message, IReadOnlyList<ManifestIssue> issues)
            : base(message)
        {
            Issues = issues ?? Array.Empty<ManifestIssue>();
        }

        /// <summary>Every finding, errors and warnings.</summary>
        public IReadOnlyList<ManifestIssue> Issues { get; }
    }

    /// <summary>The outcome of loading a manifest file.</summary>
    public sealed class ManifestLoadResult
    {
        /// <summary>
        /// This map is keyed by ManifestResource instances, so only the manifest objects held in
        /// this result find their types.
        /// </summary>
        private readonly Dictionary<ManifestResource, Type> _types;
        private readonly bool _resolverSupplied;

        internal ManifestLoadResult(
            ResourceManifest manifest,
            List<ManifestIssue> issues,
            List<UnresolvedClrType> unresolved,
            Dictionary<ManifestResource, Type> types,
            bool resolverSupplied)
        {
            Manifest = manifest;
            Issues = issues;
            UnresolvedTypes = unresolved;
            _types = types;
            _resolverSupplied = resolverSupplied;
        }

        /// <summary>The parsed manifest, or null if the file could not be used at all.</summary>
        public ResourceManifest Manifest { get; }

        /// <summary>Every finding.</summary>
        public IReadOnlyList<ManifestIssue> Issues { get; }

        /// <summary>The errors among <see cref="Issues"/>.</summary>
        public IReadOnlyList<ManifestIssue> Errors => Issues.Where(i => i.Severity == ManifestIssueSeverity.Error).ToList();

        /// <summary>The warnings among <see cref="Issues"/>.</summary>
        public IReadOnlyList<ManifestIssue> Warnings => Issues.Where(i => i.Severity == ManifestIssueSeverity.Warning).ToList();

        /// <summary>CLR types that could not be loaded.</summary>
        public IReadOnlyList<UnresolvedClrType> UnresolvedTypes { get; }

        /// <summary>Whether any error was reported.</summary>
        public bool HasErrors => Issues.Any(i => i.Severity == ManifestIssueSeverity.Error);

        /// <summary>
        /// Whether the manifest is fully usable, including that every declared CLR type
        /// resolved. Type resolution is a separate criterion from validity: a register whose
        /// types live in another assembly is still a well-formed register.
        /// </summary>
        public bool IsValid => Manifest != null && !HasErrors && UnresolvedTypes.Count == 0;

        /// <summary>Builds a registry from the loaded entries. Unresolved CLR types fail
        /// unless <paramref name="allowUnresolvedTypes"/> is set.</summary>
        /// <param name="allowUnresolvedTypes">Whether entries whose CLR type did not resolve
        /// are left out instead of failing.</param>
        public ManifestResourceRegistry CreateRegistry(bool allowUnresolvedTypes = false)
        {
            // Errors are checked before unresolved types, so a manifest with both reports its
            // errors first.
            if (Manifest == null || HasErrors)
            {
                throw new ManifestValidationException(
                    "The resource manifest has errors: " +
                    string.Join("; ", Errors.Select(e => e.ToString())),
                    Issues);
            }

            if (UnresolvedTypes.Count > 0 && !allowUnresolvedTypes)
            {
                throw new ManifestValidationException(
                    "The resource manifest has unresolved CLR types: " +
                    string.Join("; ", UnresolvedTypes.Select(u => u.ToString())),
                    Issues);
            }

            var resources = new List<RegisteredResource>();
            foreach (ManifestResource m in Manifest.Resources)
            {
                Type type = null;
                if (!string.IsNullOrEmpty(m.ClrType))
                {
                    // Without a resolver no types were collected, so a typed entry cannot be bound
                    // and this throws, even when unresolved types are allowed.
                    if (!_resolverSupplied)
                    {
                        throw new InvalidOperationException(
                            "The manifest was loaded without a type resolver; CLR types cannot be bound.");
                    }

                    // A missing entry here means the type did not resolve. The earlier check
                    // allowed that, so the entry is left out of the registry.
                    if (!_types.TryGetValue(m, out type))
                    {
                        continue;
                    }
                }

                resources.Add(new RegisteredResource
                {
                    EntityKey = m.EntityKey,
                    PolicyScope = m.PolicyScope,
                    CollectionName = m.CollectionName,
                    ClrType = type,
                    SoftDeleteField = m.SoftDeleteField,
                    HasRowAcl = m.HasRowAcl,
                    IsControlResource = m.IsControlResource,
                    Aliases = new List<string>(m.Aliases ?? new List<string>())
                });
            }

            // The registry constructor runs validation again on the resources that remain.
            return new ManifestResourceRegistry(resources);
        }
    }
}
