/*
 * Compares two resource manifests collection by collection and gathers warnings and errors into a
 * report, which counts as compatible when none of its findings is an error. Resources are grouped
 * by collection name, and collections are visited in ordinal order. A collection registered on
 * only one side yields a warning for each resource there that declares sharing. When both sides
 * register it, resources are paired first by exact entity key and then by simple type name. A pair
 * with different policy scopes, where neither side declares sharing, produces a single warning.
 * Every other pair has its key, scope, soft-delete field, ACL and control flags compared. Leftover
 * resources are reported when they are declared shared or when the other side uses the same scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObvaRen.Data.Authorization.Gateway
{
    /// <summary>One finding from comparing two resource manifests.</summary>
    public sealed class ManifestDriftItem
    {
        /// <summary>
        /// EntityKeyA or EntityKeyB is null when the entity exists only on the other side. Field
        /// and both values are null for findings that do not concern a single field.
        /// </summary>
        public ManifestDriftItem(ManifestIssueSeverity severity, string kind, string collection,
            string entityKeyA, string entityKeyB, string field, string valueA, string valueB, string message)
        {
            Severity = severity;
            Kind = kind;
            Collection = collection;
            EntityKeyA = entityKeyA;
            EntityKeyB = entityKeyB;
            Field = field;
            ValueA = valueA;
            ValueB = valueB;
            Message = message;
        }

        public ManifestIssueSeverity Severity { get; }
        public string Kind { get; }
        public string Collection { get; }
        public string EntityKeyA { get; }
        public string EntityKeyB { get; }
        public string Field { get; }
        public string ValueA { get; }
        public string ValueB { get; }
        public string Message { get; }

        /// <summary>
        /// The field segment is omitted when Field is null. For example, a mismatch reads "Error
        /// Mismatch [orders] policyScope: …".
        /// </summary>
        public override string ToString()
            => Severity + " " + Kind + " [" + Collection + "]" + (Field == null ? string.Empty : " " + Field) + ": " + Message;
    }

    /// <summary>
    /// Result of <see cref="ManifestDrift.Compare"/>. The manifests are compatible when
    /// no finding has error severity.
    /// </summary>
    public sealed class ManifestDriftReport
    {
        internal ManifestDriftReport(List<ManifestDriftItem> items)
        {
            Items = items;
        }

        public IReadOnlyList<ManifestDriftItem> Items { get; }
        /// <summary>
        /// The list is recomputed on each access.
        /// </summary>
        public IReadOnlyList<ManifestDriftItem> Errors
            => Items.Where(i => i.Severity == ManifestIssueSeverity.Error).ToList();
        /// <summary>
        /// An empty report is compatible, and warnings never affect the result.
        /// </summary>
        public bool IsCompatible => Items.All(i => i.Severity != ManifestIssueSeverity.Error);

        /// <summary>
        /// A compatible report shows only the finding count, since every finding is then a warning.
        /// Otherwise it prints every finding, warnings included, one per line.
        /// </summary>
        public override string ToString()
            => IsCompatible
                ? "compatible (" + Items.Count + " warning(s))"
                : string.Join(Environment.NewLine, Items.Select(i => i.ToString()));
    }

    /// <summary>
    /// Compares two resource manifests for cross-app compatibility on a shared tenant
    /// database. Resources on the same collection are paired by entity key, then by
    /// simple type name; shared pairs must agree on entity key, policy scope,
    /// soft-delete field, ACL behavior and control configuration.
    /// </summary>
    public static class ManifestDrift
    {
        public static ManifestDriftReport Compare(ResourceManifest a, ResourceManifest b)
        {
            if (a == null) throw new ArgumentNullException(nameof(a));
            if (b == null) throw new ArgumentNullException(nameof(b));

            var items = new List<ManifestDriftItem>();
            var aByCollection = Group(a);
            var bByCollection = Group(b);

            // The ordinal union and sort make the order of findings the same for the same inputs.
            var collections = aByCollection.Keys.Union(bByCollection.Keys, StringComparer.Ordinal)
                .OrderBy(c => c, StringComparer.Ordinal);

            foreach (var collection in collections)
            {
                aByCollection.TryGetValue(collection, out var aList);
                bByCollection.TryGetValue(collection, out var bList);

                if (aList == null || bList == null)
                {
                    var present = aList ?? bList;
                    var presentSide = aList != null ? "A" : "B";
                    var missingSide = aList != null ? "B" : "A";
                    // Resources without a non-empty SharedWith list are skipped here without any
                    // finding.
                    foreach (var r in present.Where(r => r.SharedWith != null && r.SharedWith.Count > 0))
                        items.Add(new ManifestDriftItem(ManifestIssueSeverity.Warning, "SharedButAbsent", collection,
                            aList != null ? r.EntityKey : null, bList != null ? r.EntityKey : null, null, null, null,
                            "Manifest " + presentSide + " declares '" + r.EntityKey + "' as shared with " +
                            string.Join(",", r.SharedWith) + ", but manifest " + missingSide + " does not register collection '" + collection + "'."));
                    continue;
                }

                var pairs = new List<Tuple<ManifestResource, ManifestResource>>();
                // Working copies let matched resources be removed without disturbing the loop over
                // aList, and each B resource is paired at most once.
                var aUnpaired = new List<ManifestResource>(aList);
                var bUnpaired = new List<ManifestResource>(bList);
                foreach (var ar in aList)
                {
                    var match = bUnpaired.FirstOrDefault(x => string.Equals(x.EntityKey, ar.EntityKey, StringComparison.Ordinal));
                    if (match != null) { pairs.Add(Tuple.Create(ar, match)); aUnpaired.Remove(ar); bUnpaired.Remove(match); }
                }
                // ToList takes a snapshot, because aUnpaired shrinks inside the loop.
                foreach (var ar in aUnpaired.ToList())
                {
                    var simple = SimpleName(ar);
                    var match = bUnpaired.FirstOrDefault(x => SimpleName(x) == simple);
                    if (match != null) { pairs.Add(Tuple.Create(ar, match)); aUnpaired.Remove(ar); bUnpaired.Remove(match); }
                }

                foreach (var pair in pairs)
                {
                    var ar = pair.Item1;
                    var br = pair.Item2;

                    // Differing scopes with no sharing declared are treated as separate data
                    // rather than drift, so only this warning is added and the field diffs are
                    // skipped.
                    if (!IsDeclaredShared(ar) && !IsDeclaredShared(br) &&
                        !string.Equals(ar.PolicyScope, br.PolicyScope, StringComparison.Ordinal))
                    {
                        items.Add(new ManifestDriftItem(ManifestIssueSeverity.Warning, "UndeclaredSameCollection", collection,
                            ar.EntityKey, br.EntityKey, "policyScope", ar.PolicyScope, br.PolicyScope,
                            "Both manifests register collection '" + collection + "' under different policy scopes without declaring it shared; if both applications use the same tenant database this is the same data under two policies."));
                        continue;
                    }

                    // A pair declared shared on either side, or agreeing on policy scope,
                    // must align on key, scope, soft-delete field, ACL and control behavior.
                    Diff(items, collection, ar, br, "entityKey", ar.EntityKey, br.EntityKey, bothControl: ar.IsControlResource && br.IsControlResource);
                    Diff(items, collection, ar, br, "policyScope", ar.PolicyScope, br.PolicyScope);
                    Diff(items, collection, ar, br, "softDeleteField", ar.SoftDeleteField, br.SoftDeleteField);
                    // Booleans are lower-cased so the reported values read "true" and "false".
                    Diff(items, collection, ar, br, "hasRowAcl", ar.HasRowAcl.ToString().ToLowerInvariant(), br.HasRowAcl.ToString().ToLowerInvariant());
                    Diff(items, collection, ar, br, "isControlResource", ar.IsControlResource.ToString().ToLowerInvariant(), br.IsControlResource.ToString().ToLowerInvariant());

                    var aShared = ar.SharedWith != null && ar.SharedWith.Count > 0;
                    var bShared = br.SharedWith != null && br.SharedWith.Count > 0;
                    // Only the presence of a sharing declaration is compared, not the listed
                    // names.
                    if (aShared != bShared)
                        items.Add(new ManifestDriftItem(ManifestIssueSeverity.Warning, "SharedWithMismatch", collection,
                            ar.EntityKey, br.EntityKey, "sharedWith", string.Join(",", ar.SharedWith ?? new List<string>()), string.Join(",", br.SharedWith ?? new List<string>()),
                            "Only one manifest declares '" + collection + "' as shared; both should."));
                }

                // Unpaired entities are reported when declared shared, or when the other
                // manifest uses the same policy scope on this collection.
                foreach (var left in aUnpaired.Concat(bUnpaired))
                {
                    var onA = aUnpaired.Contains(left);
                    var otherList = onA ? bList : aList;
                    // Other leftovers are dropped silently.
                    if (!IsDeclaredShared(left) && !otherList.Any(x => string.Equals(x.PolicyScope, left.PolicyScope, StringComparison.Ordinal)))
                        continue;
                    items.Add(new ManifestDriftItem(ManifestIssueSeverity.Warning, "UnpairedEntity", collection,
                        onA ? left.EntityKey : null, onA ? null : left.EntityKey, null, null, null,
                        "Entity '" + left.EntityKey + "' of manifest " + (onA ? "A" : "B") + " on collection '" + collection + "' has no counterpart in the other manifest."));
                }
            }

            return new ManifestDriftReport(items);
        }

        private static void Diff(List<ManifestDriftItem> items, string collection,
            ManifestResource a, ManifestResource b, string field, string va, string vb, bool bothControl = false)
        {
            // Ordinal comparison treats two nulls as equal, so a field missing on both sides
            // produces no finding.
            if (string.Equals(va, vb, StringComparison.Ordinal)) return;
            // Drift flagged as between two control resources is a warning; all other drift is an error.
            items.Add(new ManifestDriftItem(bothControl ? ManifestIssueSeverity.Warning : ManifestIssueSeverity.Error, "Mismatch", collection,
                a.EntityKey, b.EntityKey, field, va, vb,
                "Shared resource on collection '" + collection + "' disagrees on " + field + ": '" + (va ?? "(null)") + "' vs '" + (vb ?? "(null)") + "'."));
        }

        private static bool IsDeclaredShared(ManifestResource r)
        {
            return r.SharedWith != null && r.SharedWith.Count > 0;
        }

        private static string SimpleName(ManifestResource r)
        {
            // The type name falls back to the entity key. The text after the last '.' or '+' is
            // used, so "Shop.Order+Line" gives "Line".
            var type = r.ClrType ?? r.EntityKey ?? string.Empty;
            var dot = Math.Max(type.LastIndexOf('.'), type.LastIndexOf('+'));
            return dot < 0 ? type : type.Substring(dot + 1);
        }

        private static Dictionary<string, List<ManifestResource>> Group(ResourceManifest m)
        {
            // A null resource list counts as empty, and resources that are null or have no
            // collection name are ignored.
            return (m.Resources ?? new List<ManifestResource>())
                .Where(r => r != null && r.CollectionName != null)
                .GroupBy(r => r.CollectionName, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        }
    }
}
