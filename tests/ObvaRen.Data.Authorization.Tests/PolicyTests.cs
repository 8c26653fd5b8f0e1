/*
 * Checks the authorization policy layer on its own: the rule validator, the evaluator that turns a
 * snapshot of rules into entity and field decisions for an actor, and the schema built from the
 * entity class map. Helpers build every rule, snapshot and actor for tenant "t1", scope "app",
 * entity "Order" and collection "orders", so each case changes just the input it is about. The
 * shared evaluator reads time from a clock fixed at the moment helper snapshots are loaded, which
 * keeps validity checks deterministic. Field cases resolve paths against OrderSchema.
 */
using MongoDB.Bson;
using Xunit;
using static ObvaRen.Data.Authorization.Tests.TestSchemas;

namespace ObvaRen.Data.Authorization.Tests;

public class PolicyTests
{
    /// <summary>
    /// Snapshots from Snap are valid from Now to Now plus five minutes; a clock set to exactly that
    /// end is already outside the window, as the PolicyUnavailable case in the entity test shows.
    /// </summary>
    private static readonly DateTime Now = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Matches the tenant, scope, entity and collection that Rule writes, so a rule applies unless
    /// a case changes one of these parts.
    /// </summary>
    private static readonly ResourceKey Orders = new("t1", "app", "Order", "orders");

    /// <summary>
    /// UtcNow is settable so a case can build an evaluator whose clock sits past a snapshot's end.
    /// </summary>
    private sealed class FixedClock : IClock { public DateTime UtcNow { get; set; } = Now; }

    /// <summary>
    /// Scope is Entity when neither a field path nor a class id is given, otherwise Field. An
    /// unnamed Can flag stays null and says nothing about that action; true grants and false
    /// denies. The default version 1 matches Snap's snapshot version.
    /// </summary>
    private static PolicyRule Rule(string role, bool? read = null, bool? create = null, bool? update = null,
        string? field = null, string? cls = null, int version = 1) => new()
    {
        TenantId = "t1", PolicyScope = "app", RoleKey = role, EntityKey = "Order", CollectionName = "orders",
        Scope = field is null && cls is null ? PolicyLayer.Entity : PolicyLayer.Field, FieldPath = field,
        FieldClassId = cls, CanRead = read, CanCreate = create, CanUpdate = update, Enabled = true, PolicyVersion = version,
    };

    private static PolicySnapshot Snap(IReadOnlyList<PolicyFieldClass>? classes, params PolicyRule[] rules) =>
        new("t1", "app", 1, Now, Now.AddMinutes(5), rules, classes);

    private static ActorContext Actor(params string[] roles) => new("u1", "t1", roles);

    private static readonly PolicyEvaluator Evaluator = new(new FixedClock());

    private static FieldPath[] Paths(params string[] paths) => paths.Select(FieldPath.Parse).ToArray();

    private static string Allowed(FieldDecisions d) => string.Join(" ", d.Allowed);

    /// <summary>
    /// Sorts "path=code" pairs ordinally so expected strings don't depend on dictionary order;
    /// "Lines.Qty" precedes "Lines._id" because 'Q' sorts before '_'.
    /// </summary>
    private static string Denied(FieldDecisions d) =>
        string.Join(" ", d.Denied.Select(kv => kv.Key + "=" + kv.Value).OrderBy(x => x, StringComparer.Ordinal));

    [Fact]
    public void Validator_AcceptsWellFormedRulesAndClasses()
    {
        Assert.Empty(PolicyRuleValidator.Validate(Rule("editor", read: true, update: false)));
        Assert.Empty(PolicyRuleValidator.Validate(Rule("editor", read: true, field: "Ship.City")));
        Assert.Empty(PolicyRuleValidator.Validate(Rule("editor", read: false, cls: "pii")));
        Assert.Empty(PolicyRuleValidator.ValidateFieldClass(new PolicyFieldClass("t1", "app", 1, "Order", "pii", new[] { "Secret", "Ship.Street" })));
        Assert.Empty(PolicyRuleValidator.ValidateAttribution(new ChangeAttribution("admin", "import", Now)));
    }

    /// <summary>
    /// Each row breaks one property of a valid rule: blank, separator, wildcard or padded names,
    /// version 0, an undefined layer, a path or class on an entity rule, a blank, indexed or
    /// tab-containing field path, a delete flag on a field rule, or a path or restore flag on a
    /// class rule.
    /// </summary>
    [Theory]
    [InlineData("entity", "TenantId", " ")]
    [InlineData("entity", "RoleKey", "a|b")]
    [InlineData("entity", "EntityKey", "Ord*")]
    [InlineData("entity", "PolicyScope", "app ")]
    [InlineData("entity", "PolicyVersion", 0)]
    [InlineData("entity", "Scope", (PolicyLayer)7)]
    [InlineData("entity", "FieldPath", "Name")]
    [InlineData("entity", "FieldClassId", "pii")]
    [InlineData("field", "FieldPath", " ")]
    [InlineData("field", "FieldPath", "Lines.0.Qty")]
    [InlineData("field", "FieldPath", "Na\tme")]
    [InlineData("field", "CanDelete", true)]
    [InlineData("class", "FieldPath", "Name")]
    [InlineData("class", "CanRestore", false)]
    public void Validator_ReportsEachRuleFaultOnItsProperty(string kind, string property, object? value)
    {
        var rule = kind == "entity" ? Rule("editor", read: true)
            : kind == "field" ? Rule("editor", read: true, field: "Name")
            : Rule("editor", read: true, cls: "pii");
        // The boxed value must fit the property's type, so PolicyVersion gets an int and Scope a
        // cast layer value.
        typeof(PolicyRule).GetProperty(property)!.SetValue(rule, value);

        var errors = PolicyRuleValidator.Validate(rule);

        Assert.NotEmpty(errors);
        // Every error must name the broken property, so one fault can't also be reported against
        // another property.
        Assert.All(errors, e => Assert.Equal(property, e.Property));
    }

    [Fact]
    public void Validator_ReportsFieldClassAttributionAndBatchFaults()
    {
        static string Errors(IEnumerable<PolicyRuleError> e) => string.Join(" ", e.Select(x => x.Property));
        var empty = new PolicyFieldClass("t1", "app", 1, "Order", "pii", Array.Empty<string>());
        // Three faults: a separator in the class id, "Name" listed twice and a positional "$"
        // segment. They come back as "ClassId Fields Fields", and the second error is the
        // duplicate, which the message check relies on.
        var faulty = new PolicyFieldClass("t1", "app", 1, "Order", "p|i", new[] { "Name", "Name", "Lines.$.Qty" });
        Assert.Equal("Fields", Errors(PolicyRuleValidator.ValidateFieldClass(empty)));
        var classErrors = PolicyRuleValidator.ValidateFieldClass(faulty);
        Assert.Equal("ClassId Fields Fields", Errors(classErrors));
        Assert.Contains("twice", classErrors[1].Message);
        // A blank ChangedBy and a default timestamp each give an error; the reason "why" is
        // accepted.
        Assert.Equal("ChangedBy ChangedAtUtc", Errors(PolicyRuleValidator.ValidateAttribution(new ChangeAttribution(" ", "why", default))));

        var bad = Rule("editor", read: true);
        bad.TenantId = null;
        // The single entry's key is 1, the position of the rule whose TenantId is null.
        Assert.Equal(1, Assert.Single(PolicyRuleValidator.ValidateAll(new[] { Rule("editor", read: true), bad })).Key);
        Assert.Equal("TenantId", Errors(Assert.Throws<PolicyValidationException>(
            () => PolicyRuleValidator.ValidateOrThrow(bad)).Errors.Select(e => e.Value)));
    }

    [Fact]
    public void Entity_EachActionIsGrantedOnlyByItsOwnPermission()
    {
        var actions = new[] { DataAction.Read, DataAction.Create, DataAction.Update, DataAction.Delete, DataAction.Restore };
        foreach (var granted in actions)
        {
            var rule = Rule("editor");
            // The flag is found as "Can" plus the action name. A null flag neither grants nor
            // denies, so every other action stays NoApplicablePolicy.
            typeof(PolicyRule).GetProperty("Can" + granted)!.SetValue(rule, true);
            foreach (var asked in actions)
            {
                Assert.Equal(asked == granted ? DenyCode.None : DenyCode.NoApplicablePolicy,
                    Evaluator.AuthorizeEntity(Snap(null, rule), Actor("editor"), Orders, asked).Code);
            }
        }
    }

    [Fact]
    public void Entity_DecisionFollowsRolesTenantScopeAndSnapshot()
    {
        // Editor grants read and update, auditor explicitly denies read, and "stale" grants read
        // under version 2 while the snapshot is version 1.
        var snap = Snap(null,
            Rule("editor", read: true, update: true),
            Rule("auditor", read: false),
            Rule("stale", read: true, version: 2));
        // Builds a new evaluator per call so a case can pass its own clock; it always asks for
        // Read.
        DenyCode Code(ActorContext? actor, ResourceKey? res, PolicySnapshot? s = null, IClock? clock = null) =>
            new PolicyEvaluator(clock ?? new FixedClock()).AuthorizeEntity(s ?? snap, actor, res, DataAction.Read).Code;

        Assert.Equal(DenyCode.None, Code(Actor("editor"), Orders));
        // One role's false outweighs another role's true for the same actor.
        Assert.Equal(DenyCode.ExplicitFalse, Code(Actor("editor", "auditor"), Orders));
        // The stale rule doesn't count because its version differs from the snapshot's, and guest
        // has no rule.
        Assert.Equal(DenyCode.NoApplicablePolicy, Code(Actor("stale", "guest"), Orders));
        Assert.Equal(DenyCode.NoActor, Code(ActorContext.Unauthenticated("t1"), Orders));
        Assert.Equal(DenyCode.TenantNotPermitted, Code(new ActorContext("u1", "t2", new[] { "editor" }), Orders));
        Assert.Equal(DenyCode.UnknownResource, Code(Actor("editor"), new ResourceKey("t1", "app", "", "orders")));
        // A resource in scope "other" has no matching snapshot, which reports PolicyUnavailable
        // rather than NoApplicablePolicy.
        Assert.Equal(DenyCode.PolicyUnavailable, Code(Actor("editor"), new ResourceKey("t1", "other", "Order", "orders")));
        Assert.Equal(DenyCode.PolicyUnavailable, Code(Actor("editor"), Orders, clock: new FixedClock { UtcNow = Now.AddMinutes(5) }));
        // The same rules in a version-2 snapshot no longer apply, since each carries version 1.
        Assert.Equal(DenyCode.NoApplicablePolicy,
            Code(Actor("editor"), Orders, new PolicySnapshot("t1", "app", 2, Now, Now.AddMinutes(5), snap.Rules)));
    }

    [Fact]
    public void Fields_ExactTrueGrants_FalseOnAncestorDenies_ProtectedIsReadOnly_UnknownIsRefused()
    {
        // Name and TenantId have exact grants, Ship is denied while its child Ship.City is
        // granted, and under Lines only Lines.Sku has a leaf grant.
        var snap = Snap(null,
            Rule("editor", read: true, update: true),
            Rule("editor", read: true, update: true, field: "Name"),
            Rule("editor", read: true, update: true, field: "TenantId"),
            Rule("editor", read: false, field: "Ship"),
            Rule("editor", read: true, field: "Ship.City"),
            Rule("editor", read: true, field: "Lines"),
            Rule("editor", read: true, field: "Lines.Sku"));
        FieldDecisions Ask(DataAction a, params string[] paths) =>
            Evaluator.AuthorizeFields(snap, Actor("editor"), Orders, OrderSchema, a, Paths(paths));

        // A container (Lines) is allowed only when every leaf below it is.
        var read = Ask(DataAction.Read, "Name", "TenantId", "Ship.City", "Secret", "Nope", "Lines");
        // Secret has no field rule, so the entity grant alone isn't enough. Ship.City is refused
        // by Ship's false, and Nope isn't in the schema. Lines is reported through its ungranted
        // leaves Lines.Qty and Lines._id, not under its own name.
        Assert.Equal("Name TenantId", Allowed(read));
        Assert.Equal("Lines.Qty=NoApplicablePolicy Lines._id=NoApplicablePolicy Nope=FieldNotPermitted " +
            "Secret=NoApplicablePolicy Ship.City=ExplicitFalse", Denied(read));

        var update = Ask(DataAction.Update, "Name", "TenantId");
        Assert.Equal("Name", Allowed(update));
        // TenantId is protected metadata, so its exact update grant doesn't help an ordinary
        // update.
        Assert.Equal("TenantId=ProtectedMetadata", Denied(update));
        // Field decisions for Delete answer InvalidPlan.
        Assert.Equal("Name=InvalidPlan", Denied(Ask(DataAction.Delete, "Name")));

        var ex = Assert.Throws<DataAccessDeniedException>(() => Evaluator.EnsureFields(
            snap, Actor("editor"), Orders, OrderSchema, DataAction.Update, Paths("Qty", "TenantId")));
        // With Qty ungranted and TenantId protected, the raised exception carries
        // ProtectedMetadata.
        Assert.Equal(DenyCode.ProtectedMetadata, ex.Code);
        // Lists leaves with an exact read grant and no denying ancestor, so Ship's false leaves
        // out Ship.City.
        Assert.Equal("Lines.Sku Name TenantId",
            string.Join(" ", Evaluator.GrantedLeafPaths(snap, Actor("editor"), Orders, OrderSchema, DataAction.Read)));

        // Exact grants on every leaf cover a container that has no rule of its own, as they cover the root.
        var leaves = Snap(null, Rule("editor", read: true), Rule("editor", read: true, field: "Ship.City"),
            Rule("editor", read: true, field: "Ship.Street"));
        Assert.Equal("Ship", Allowed(Evaluator.AuthorizeFields(leaves, Actor("editor"), Orders, OrderSchema, DataAction.Read, Paths("Ship"))));
    }

    [Fact]
    public void Fields_ClassRulesExpandToTheirMembers_AndNonCanonicalPathsOnlyDeny()
    {
        var classes = new[]
        {
            new PolicyFieldClass("t1", "app", 1, "Order", "pii", new[] { "Secret", "Ship.Street" }),
            new PolicyFieldClass("t1", "app", 1, "Order", "ops", new[] { "Qty" }),
            new PolicyFieldClass("t1", "app", 2, "Order", "old", new[] { "Note" }),
        };
        // Editor reads pii through its class and Qty through a field rule. Auditor denies the ops
        // class and has two non-canonical paths: the indexed Lines.0.Sku grant and the positional
        // Name.$ denial.
        var snap = Snap(classes,
            Rule("editor", read: true), Rule("editor", read: true, cls: "pii"),
            Rule("editor", read: true, cls: "old"), Rule("editor", read: true, field: "Qty"),
            Rule("auditor", read: true), Rule("auditor", read: false, cls: "ops"),
            Rule("auditor", read: true, field: "Lines.0.Sku"), Rule("auditor", read: true, field: "Name"),
            Rule("auditor", read: false, field: "Name.$"));
        FieldDecisions Ask(string role, params string[] paths) =>
            Evaluator.AuthorizeFields(snap, Actor(role), Orders, OrderSchema, DataAction.Read, Paths(paths));

        var editor = Ask("editor", "Secret", "Ship.Street", "Qty", "Note");
        // Secret and Ship.Street are granted as pii members. Note stays ungranted because class
        // "old" has version 2.
        Assert.Equal("Secret Ship.Street Qty", Allowed(editor));
        Assert.Equal("Note=NoApplicablePolicy", Denied(editor));
        var auditor = Ask("auditor", "Qty", "Lines.Sku", "Name");
        Assert.Empty(auditor.Allowed);
        // Qty falls under the ops denial. The Lines.0.Sku grant doesn't count for Lines.Sku, while
        // the Name.$ denial still overrides Name's exact grant.
        Assert.Equal("Lines.Sku=NoApplicablePolicy Name=ExplicitFalse Qty=ExplicitFalse", Denied(auditor));
    }

    [Fact]
    public void Authorize_JoinsEntityAndFields_AndProtectedUpdateNeedsAnExactLeafGrant()
    {
        // The entity denies create while Name grants it. Name has no update flag, and TenantId has
        // only an update grant.
        var snap = Snap(null,
            Rule("editor", read: true, create: false, update: true),
            Rule("editor", read: true, create: true, field: "Name"),
            Rule("editor", update: true, field: "TenantId"));
        PolicyAuthorization Ask(DataAction a) => Evaluator.Authorize(snap, Actor("editor"), Orders, OrderSchema, a, Paths("Name"));

        Assert.True(Ask(DataAction.Read).Allowed);
        // Entity update is granted, but Name has no update flag, so the joint result is refused.
        Assert.False(Ask(DataAction.Update).Allowed);
        // A field grant never outweighs the entity decision: the path carries the entity's code.
        Assert.Equal("Name=ExplicitFalse", Denied(Ask(DataAction.Create).Fields));

        var prot = Evaluator.AuthorizeProtectedFieldUpdate(snap, Actor("editor"), Orders, OrderSchema,
            Paths("TenantId", "_id", "Ship", "Nope"));
        // TenantId has an exact update grant. _id is protected but ungranted, Ship is a container
        // rather than a leaf, and Nope isn't in the schema.
        Assert.Equal("TenantId", Allowed(prot));
        Assert.Equal("Nope=FieldNotPermitted Ship=InvalidPlan _id=NoApplicablePolicy", Denied(prot));
    }

    [Fact]
    public void Schema_MirrorsTheClassMapWithKindsTypesAndProtectedMetadata()
    {
        // Renders a resolved node as path, kind, BSON type and P for protected metadata, or
        // "path:none" when it doesn't resolve.
        static string Shape(ClassMapEntitySchema schema, string path) => schema.TryResolve(FieldPath.Parse(path), out var n)
            ? $"{n.Path}:{n.Kind}:{n.BsonType}:{(n.IsProtectedMetadata ? "P" : "-")}" : path + ":none";
        var schema = OrderSchema;

        Assert.Equal("Order", schema.EntityKey);
        // Covers scalars with their BSON types, an embedded object, array element fields addressed
        // without an index, a dictionary, opaque members and the protected "_t" discriminator
        // under Payment; Ship.Zip doesn't resolve.
        foreach (var expected in new[]
        {
            "_id:Scalar:objectId:P", "TenantId:Scalar:string:P", "Version:Scalar:long:-", "State:Scalar:string:-",
            "Ship:Object:object:-", "Ship.City:Scalar:string:-", "Ship.Zip:none", "Lines:Array:array:-",
            "Lines.Qty:Scalar:int:-", "Lines._id:Scalar:objectId:-", "Labels:Array:array:-", "Tags:Dictionary:object:-",
            "Extra:Opaque:object:-", "Tree.Child:Opaque:object:-", "Payment._t:Scalar:string:P", "Payment.Last4:Scalar:string:-",
        })
            Assert.Equal(expected, Shape(schema, expected.Split(':')[0]));
        // A key below a dictionary resolves to the dictionary node itself.
        Assert.Equal("Tags:Dictionary:object:-", Shape(schema, "Tags.anyKey"));
        Assert.Contains(schema.Warnings, w => w.Contains("TreeNode.Child"));
        Assert.Equal("Ship.City Ship.Street", string.Join(" ", schema.LeavesUnder(FieldPath.Parse("Ship")).Select(n => n.Path)));

        // Registry protection reaches every node below a listed name; the root _id stays protected regardless.
        var custom = new EntitySchemaBuilder(ProtectedMetadataRegistry.Default.With("Ship").Without("TenantId", "_id")).Build<Order>();
        // Ship.Street is protected through its parent Ship and TenantId loses protection, but _id
        // keeps it despite Without.
        Assert.Equal(new[] { "Ship.Street:Scalar:string:P", "TenantId:Scalar:string:-", "_id:Scalar:objectId:P" },
            new[] { "Ship.Street", "TenantId", "_id" }.Select(p => Shape(custom, p)));

        Assert.Throws<NotSupportedException>(() => new EntitySchemaBuilder().Build<BsonDocument>());
    }
}
