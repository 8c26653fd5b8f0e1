/*
 * Tests the analyzers that turn MongoDB filters, update documents and whole replacement documents
 * into field-level touches and check them against granted actions, with no database involved.
 * FilterAnalyzer and UpdateAnalyzer parse BSON into touch sets, and RequireReadable or
 * RequireAuthorized then compare those touches with a Grants set. A failed check throws
 * DataAccessDeniedException carrying a DenyCode and the denied paths. Input the analyzers cannot
 * judge is refused at Analyze time, before any grant is consulted. ReplaceDiffPlanner compares a
 * stored document with a replacement and yields a guarded update, the paths it kept unchanged, and
 * a filter that pins the stored values. Every test uses OrderSchema from TestSchemas to expand
 * paths into their leaves.
 */
using MongoDB.Bson;
using ObvaRen.Data.Authorization.Analysis;
using Xunit;
using static ObvaRen.Data.Authorization.Tests.TestSchemas;

namespace ObvaRen.Data.Authorization.Tests;

public class AnalysisTests
{
    /// <summary>
    /// The shared schema lets the analyzers expand a container such as Ship into its leaves,
    /// Ship.City and Ship.Street.
    /// </summary>
    private static readonly ClassMapEntitySchema Schema = OrderSchema;

    /// <summary>
    /// BsonDocument.Parse only accepts documents, so the value is wrapped under key v and taken
    /// back out; for example "[1]" becomes "{ v: [1] }" and then the array [1]. Arrays and
    /// pipelines can be parsed this way.
    /// </summary>
    private static BsonValue Json(string json) => BsonDocument.Parse("{ v: " + json + " }")["v"];

    /// <summary>
    /// Reads a JSON array of array-filter documents; "[]" gives an empty sequence.
    /// </summary>
    private static IEnumerable<BsonDocument> Filters(string json) => Json(json).AsBsonArray.Select(v => v.AsBsonDocument);

    /// <summary>
    /// Flattens the touches to "Action:Path" strings, removes repeats and sorts them ordinally, so
    /// assertions depend neither on visit order nor on the same path being touched twice.
    /// </summary>
    private static string[] Touched(FieldTouchSet touches) =>
        touches.Select(t => t.Action + ":" + t.Path).Distinct().OrderBy(s => s, StringComparer.Ordinal).ToArray();

    [Fact]
    public void Filter_EveryExaminedFieldMustBeReadable()
    {
        // The filter covers equality on _id, a whole Ship subdocument, a $gt and an $elemMatch
        // inside $or. The first check passes without any grant on _id.
        var filter = BsonDocument.Parse(
            "{ _id: 1, Name: 'a', Ship: { City: 'c' }, $or: [ { Qty: { $gt: 1 } }, { Lines: { $elemMatch: { Sku: 'x' } } } ] }");

        // This check passes because both Ship leaves are granted, along with Lines.Sku, which is
        // reached through $elemMatch.
        FilterAnalyzer.Analyze(filter).RequireReadable(
            new Grants("Read:Name", "Read:Ship.City", "Read:Ship.Street", "Read:Qty", "Read:Lines.Sku"), Schema);

        // A whole-subdocument comparison reads every leaf of Ship, not only the one it names.
        var ex = Assert.Throws<DataAccessDeniedException>(() => FilterAnalyzer.Analyze(filter)
            .RequireReadable(new Grants("Read:Name", "Read:Ship.City", "Read:Qty"), Schema, "orders"));
        Assert.Equal(DenyCode.FieldNotPermitted, ex.Code);
        // The missing grants are Ship.Street, pulled in by the whole-subdocument match, and
        // Lines.Sku. They are sorted here because the exception does not fix their order.
        Assert.Equal(new[] { "Lines.Sku", "Ship.Street" }, ex.Fields.OrderBy(f => f, StringComparer.Ordinal));
    }

    /// <summary>
    /// Unknown top-level or field operators, $where, $text, and $expr inside $elemMatch give
    /// UnsupportedOperation. Mixing an operator key with a field key in one subdocument, an empty
    /// $and, and a $not whose value is not a document give InvalidPlan.
    /// </summary>
    [Theory]
    [InlineData("{ $foo: 1 }", DenyCode.UnsupportedOperation)]
    [InlineData("{ Name: { $foo: 1 } }", DenyCode.UnsupportedOperation)]
    [InlineData("{ $where: 'true' }", DenyCode.UnsupportedOperation)]
    [InlineData("{ $text: { $search: 'x' } }", DenyCode.UnsupportedOperation)]
    [InlineData("{ Lines: { $elemMatch: { $expr: { $eq: ['$Qty', 1] } } } }", DenyCode.UnsupportedOperation)]
    [InlineData("{ Ship: { $eq: 1, City: 'x' } }", DenyCode.InvalidPlan)]
    [InlineData("{ $and: [] }", DenyCode.InvalidPlan)]
    [InlineData("{ Name: { $not: 5 } }", DenyCode.InvalidPlan)]
    public void Filter_RefusesWhatItCannotAnalyze(string filter, DenyCode code)
    {
        // Analyze throws on its own, so refusal does not depend on any grant.
        var ex = Assert.Throws<DataAccessDeniedException>(() => FilterAnalyzer.Analyze(BsonDocument.Parse(filter)));
        Assert.Equal(code, ex.Code);
    }

    [Fact]
    public void Update_EveryWrittenFieldMustBeUpdatable()
    {
        // $set writes Name and the whole Ship subdocument, and $inc writes Qty.
        var update = Json("{ $set: { Name: 'n', Ship: { City: 'c' } }, $inc: { Qty: 1 } }");
        // Writing Ship whole needs Update on the container Ship as well as on both of its leaves.
        var all = new Grants("Update:Name", "Update:Ship", "Update:Ship.City", "Update:Ship.Street", "Update:Qty");
        UpdateAnalyzer.Analyze(update, null, Schema).RequireAuthorized(all, "orders");

        // Setting Ship whole overwrites Ship.Street too, so the container and all its leaves are required.
        var ex = Assert.Throws<DataAccessDeniedException>(() => UpdateAnalyzer.Analyze(update, null, Schema)
            .RequireAuthorized(new Grants("Update:Name", "Update:Ship.City", "Update:Qty"), "orders"));
        Assert.Equal(DenyCode.FieldNotPermitted, ex.Code);
        // Without grants on Ship and Ship.Street, both paths are reported. The granted Ship.City
        // is not reported.
        Assert.Equal(new[] { "Ship", "Ship.Street" }, ex.Fields.OrderBy(f => f, StringComparer.Ordinal));
    }

    [Fact]
    public void Update_ArrayFiltersUpsertAndPipelineRecordTheirTouches()
    {
        // The identifier l in Lines.$[l].Qty is bound by the array filter on l.Sku. The write
        // therefore lands on Lines.Qty, and the filter adds a read of Lines.Sku.
        var filtered = UpdateAnalyzer.Analyze(Json("{ $set: { 'Lines.$[l].Qty': 1 } }"), Filters("[ { 'l.Sku': 'x' } ]"), Schema);
        Assert.Equal(new[] { "Read:Lines.Sku", "Update:Lines.Qty" }, Touched(filtered.Touches));

        var upsert = UpdateAnalyzer.Analyze(Json("{ $setOnInsert: { Name: 'a' }, $set: { Note: 'n' } }"), null, Schema,
            new UpdateAnalyzerOptions { IsUpsert = true });
        // With IsUpsert, $setOnInsert gives only Create:Name, while $set gives both Create and
        // Update on Note, because the same $set applies to an inserted row and to an existing one.
        Assert.Equal(new[] { "Create:Name", "Create:Note", "Update:Note" }, Touched(upsert.Touches));

        // Pipelines are refused unless AllowPipelineUpdates is set. Inside the stage, the value
        // "$Secret" is a field reference, so it records a read of Secret next to the write to
        // Name.
        var pipeline = UpdateAnalyzer.Analyze(Json("[ { $set: { Name: '$Secret' } } ]"), null, Schema,
            new UpdateAnalyzerOptions { AllowPipelineUpdates = true });
        Assert.True(pipeline.IsPipeline);
        Assert.Equal(new[] { "Read:Secret", "Update:Name" }, Touched(pipeline.Touches));
    }

    /// <summary>
    /// $setOnInsert without upsert, a replacement-style document, operators mixed with plain
    /// fields, and an empty $set are each refused. So are array-filter mismatches: an identifier
    /// with no filter, a filter with no identifier, two identifiers in one filter, two filters for
    /// one identifier, or an identifier at the path root. $rename of an indexed path, $slice in
    /// $addToSet, a pipeline when not allowed, and a $project stage give UnsupportedOperation. A
    /// pipeline given array filters gives InvalidPlan.
    /// </summary>
    [Theory]
    [InlineData("{ $setOnInsert: { Name: 'a' } }", "[]", false, DenyCode.InvalidPlan)]
    [InlineData("{ $foo: { Name: 1 } }", "[]", false, DenyCode.UnsupportedOperation)]
    [InlineData("{ Name: 'a' }", "[]", false, DenyCode.InvalidPlan)]
    [InlineData("{ $set: { Name: 'a' }, Qty: 1 }", "[]", false, DenyCode.InvalidPlan)]
    [InlineData("{ $set: { } }", "[]", false, DenyCode.InvalidPlan)]
    [InlineData("{ $set: { 'Lines.$[l].Qty': 1 } }", "[]", false, DenyCode.InvalidPlan)]
    [InlineData("{ $set: { Name: 'a' } }", "[ { 'l.Qty': 1 } ]", false, DenyCode.InvalidPlan)]
    [InlineData("{ $set: { 'Lines.$[l].Qty': 1 } }", "[ { 'l.Qty': 1, 'm.Qty': 2 } ]", false, DenyCode.InvalidPlan)]
    [InlineData("{ $set: { 'Lines.$[l].Qty': 1 } }", "[ { 'l.Qty': 1 }, { 'l.Sku': 'x' } ]", false, DenyCode.InvalidPlan)]
    [InlineData("{ $set: { '$[l].Qty': 1 } }", "[ { 'l.Qty': 1 } ]", false, DenyCode.InvalidPlan)]
    [InlineData("{ $rename: { 'Lines.0.Qty': 'Qty' } }", "[]", false, DenyCode.UnsupportedOperation)]
    [InlineData("{ $addToSet: { Labels: { $each: ['a'], $slice: 1 } } }", "[]", false, DenyCode.UnsupportedOperation)]
    [InlineData("[ { $set: { Name: 'a' } } ]", "[]", false, DenyCode.UnsupportedOperation)]
    [InlineData("[ { $set: { Name: 'a' } } ]", "[ { 'l.Qty': 1 } ]", true, DenyCode.InvalidPlan)]
    [InlineData("[ { $project: { Name: 1 } } ]", "[]", true, DenyCode.UnsupportedOperation)]
    public void Update_RefusesMalformedOrDisallowedForms(string update, string arrayFilters, bool allowPipeline, DenyCode code)
    {
        var ex = Assert.Throws<DataAccessDeniedException>(() => UpdateAnalyzer.Analyze(Json(update), Filters(arrayFilters),
            Schema, new UpdateAnalyzerOptions { AllowPipelineUpdates = allowPipeline }));
        Assert.Equal(code, ex.Code);
    }

    /// <summary>
    /// The stored row has a tenant id, a Version counter, a nested Ship and a Payment with a _t
    /// discriminator. It has no State field.
    /// </summary>
    private const string Stored =
        "{ _id: 1, TenantId: 't1', Name: 'a', Secret: 's', Note: 'n', Qty: 1, Version: 3, " +
        "Ship: { City: 'X', Street: 'S' }, Labels: ['a'], Payment: { _t: 'CardPayment', Amount: 5 } }";

    /// <summary>
    /// Writer may update Name, Note, Qty, Ship.City, State and Payment.Amount, but not TenantId,
    /// Secret or Version.
    /// </summary>
    private static readonly Grants Writer =
        new("Update:Name", "Update:Note", "Update:Qty", "Update:Ship.City", "Update:State", "Update:Payment.Amount");

    [Fact]
    public void Replace_PlansOnlyPermittedDifferencesAndPinsTheirStoredValues()
    {
        // Compared with Stored, the replacement changes TenantId, Name, Secret, Ship.City and
        // Payment._t and adds State. It writes Qty as a long of equal value, adds Tree as null,
        // and leaves Note out.
        var replacement = BsonDocument.Parse(
            "{ _id: 1, TenantId: 't2', Name: 'b', Secret: 'changed', Qty: NumberLong(1), Version: 3, State: 'Closed', " +
            "Ship: { City: 'Y', Street: 'S' }, Labels: ['a'], Payment: { _t: 'Other', Amount: 5 }, Tree: null }");

        // VersionField names the counter whose stored value is pinned in the expected-state
        // filter.
        var plan = ReplaceDiffPlanner.Plan(BsonDocument.Parse(Stored), replacement, Schema, Writer,
            new ReplaceDiffOptions { VersionField = "Version" }, "orders");

        Assert.False(plan.IsNoOp);
        // Note is unset because the replacement drops it. Qty is absent because NumberLong(1)
        // equals the stored 1. Tree is absent because null against a missing field is not treated
        // as a change.
        Assert.Equal(BsonDocument.Parse("{ $set: { Name: 'b', 'Ship.City': 'Y', State: 'Closed' }, $unset: { Note: '' } }"), plan.Update);
        // Changes the writer may not make are kept at their stored values rather than rejected.
        // TenantId and Payment._t count as protected metadata, and Secret is simply not permitted.
        Assert.Equal(new[] { "TenantId:protected metadata", "Secret:not permitted", "Payment._t:protected metadata" },
            plan.Preserved.Select(p => p.RawPath + ":" + p.Reason));
        // Each planned path is pinned to its stored value, and State, absent in Stored, is pinned
        // with $exists false. Version 3 is added, so a row changed in between no longer matches.
        Assert.Equal(BsonDocument.Parse("{ Name: 'a', Note: 'n', 'Ship.City': 'X', State: { $exists: false }, Version: 3 }"),
            plan.ExpectedStateFilter);

        var acl = new BsonDocument("RolesAllowedToUpdate", "editor");
        // BuildFilter puts the row's _id, the caller's ACL filter and the expected state under a
        // single $and.
        Assert.Equal(new BsonDocument("$and", new BsonArray { new BsonDocument("_id", 1), acl, plan.ExpectedStateFilter }),
            plan.BuildFilter(acl));
        // An empty ACL filter is refused with ArgumentException, so the planned update always
        // carries an ACL condition.
        Assert.Throws<ArgumentException>(() => plan.BuildFilter(new BsonDocument()));
    }

    [Fact]
    public void Replace_UnchangedReplacementIsANoOp()
    {
        var replacement = BsonDocument.Parse(Stored);
        // Qty as the double 1.0 equals the stored 1. An empty State and a null Extra are default
        // values for fields Stored does not have, so none of the three counts as a difference.
        replacement["Qty"] = 1.0;
        replacement["State"] = "";
        replacement["Extra"] = BsonNull.Value;

        var plan = ReplaceDiffPlanner.Plan(BsonDocument.Parse(Stored), replacement, Schema, Writer, null, "orders");

        // With nothing to change there is also nothing to preserve or pin.
        Assert.True(plan.IsNoOp);
        Assert.Empty(plan.Preserved);
        Assert.Empty(plan.ExpectedStateFilter);
    }

    [Fact]
    public void Replace_ValueEqualityAndModelDefaults()
    {
        // Numbers compare by value across BSON number types, as with int 2 and decimal 2. A
        // different number, or a string holding the same digits, is not equal. A C# null equals
        // BsonNull.
        Assert.True(ReplaceDiffPlanner.ValuesEqual(new BsonInt32(2), new BsonDecimal128(2m)));
        Assert.False(ReplaceDiffPlanner.ValuesEqual(new BsonInt32(2), new BsonInt64(3)));
        Assert.False(ReplaceDiffPlanner.ValuesEqual(new BsonInt32(2), new BsonString("2")));
        Assert.True(ReplaceDiffPlanner.ValuesEqual(null!, BsonNull.Value));

        // Each type's default: null, false, zero in every number type, the empty string, the empty
        // ObjectId, DateTime.MinValue and the empty Guid.
        BsonValue[] defaults =
        {
            BsonNull.Value, false, 0, 0L, 0.0, new BsonDecimal128(0m), "", ObjectId.Empty,
            new BsonDateTime(DateTime.MinValue), new BsonBinaryData(Guid.Empty, GuidRepresentation.Standard),
        };
        // None of these counts as a default: a space, a Unix-epoch date, a new Guid, plain binary
        // data, or an empty array.
        BsonValue[] values =
        {
            true, 1, -1L, 0.5, new BsonDecimal128(1m), " ", ObjectId.GenerateNewId(), new BsonDateTime(DateTime.UnixEpoch),
            new BsonBinaryData(Guid.NewGuid(), GuidRepresentation.Standard), new BsonBinaryData(new byte[16]),
            new BsonArray(),
        };
        // The value's text is passed as the assertion message, so a failure names the value that
        // was misjudged.
        Assert.All(defaults, v => Assert.True(ReplaceDiffPlanner.IsDefaultValue(v), v.ToString()));
        Assert.All(values, v => Assert.False(ReplaceDiffPlanner.IsDefaultValue(v), v.ToString()));
    }
}
