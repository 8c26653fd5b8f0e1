/*
 * Provides a class-mapped Order schema built by EntitySchemaBuilder.Default and a Grants
 * authorizer with a fixed set of permissions. Order gathers many shapes a schema walker meets: a
 * nested document, a list of documents, a string list, a dictionary, a raw BsonDocument, a
 * self-referencing type, an enum stored as text and a polymorphic Payment. Grants decides each
 * requested path by exact match against "Action:path" strings.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using ObvaRen.Data.Authorization.Analysis;

namespace ObvaRen.Data.Authorization.Tests;

/// <summary>The class-mapped test entity and a fixed-grant authorizer shared by the policy and analysis tests.</summary>
internal static class TestSchemas
{
    /// <summary>
    /// The expression body builds a new schema on each read.
    /// </summary>
    public static ClassMapEntitySchema OrderSchema => EntitySchemaBuilder.Default.Build<Order>();

    public enum OrderState { Open, Closed }

    public class Order
    {
        public ObjectId Id { get; set; }
        public string? TenantId { get; set; }
        public string? Name { get; set; }
        public string? Secret { get; set; }
        public string? Note { get; set; }
        public int Qty { get; set; }
        public long Version { get; set; }
        /// <summary>
        /// The enum is stored as its name, for example "Open", not as a number.
        /// </summary>
        [BsonRepresentation(BsonType.String)] public OrderState State { get; set; }
        public Address? Ship { get; set; }
        public List<Line>? Lines { get; set; }
        public List<string>? Labels { get; set; }
        public Dictionary<string, int>? Tags { get; set; }
        public BsonDocument? Extra { get; set; }
        public TreeNode? Tree { get; set; }
        public Payment? Payment { get; set; }
    }

    public class Address { public string? City { get; set; } public string? Street { get; set; } }
    public class Line { public ObjectId Id { get; set; } public string? Sku { get; set; } public int Qty { get; set; } }
    /// <summary>
    /// Child is of the node's own type, so the type nests without limit.
    /// </summary>
    public class TreeNode { public string? Label { get; set; } public TreeNode? Child { get; set; } }

    /// <summary>
    /// BsonKnownTypes registers CardPayment as a subtype, so a Payment value may carry Last4.
    /// </summary>
    [BsonKnownTypes(typeof(CardPayment))]
    public class Payment { public decimal Amount { get; set; } }
    public class CardPayment : Payment { public string? Last4 { get; set; } }

    /// <summary>Test-only authorizer: grants exactly the listed "Action:path" pairs, refuses the rest.</summary>
    internal sealed class Grants : IFieldAuthorizer
    {
        private readonly HashSet<string> _grants;

        /// <summary>
        /// Ordinal comparison: matches are exact and case-sensitive.
        /// </summary>
        public Grants(params string[] grants) => _grants = new HashSet<string>(grants, StringComparer.Ordinal);

        public FieldDecisions Authorize(DataAction action, IEnumerable<FieldPath> paths)
        {
            var allowed = new List<FieldPath>();
            var denied = new Dictionary<FieldPath, DenyCode>();
            // Distinct means a repeated path is decided once and appears once in the allowed list.
            foreach (var p in paths.Distinct())
            {
                // The key is the action's string form, a colon and the path value; for example, if
                // the action prints as Read, path Ship.City must be granted as "Read:Ship.City".
                // Anything else is denied with FieldNotPermitted.
                if (_grants.Contains(action + ":" + p.Value)) allowed.Add(p);
                else denied[p] = DenyCode.FieldNotPermitted;
            }
            return new FieldDecisions(allowed, denied);
        }

        /// <summary>
        /// Keeps grants starting with the action prefix and parses the text after the first colon,
        /// so "Update:Lines.Sku" gives Lines.Sku.
        /// </summary>
        public IReadOnlyCollection<FieldPath> GrantedLeafPaths(DataAction action) =>
            _grants.Where(g => g.StartsWith(action + ":", StringComparison.Ordinal))
                .Select(g => FieldPath.Parse(g.Substring(g.IndexOf(':') + 1))).ToList();
    }
}
