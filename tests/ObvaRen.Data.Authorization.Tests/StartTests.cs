/*
 * Runs the authorization gateway two ways: through an AuthorizedExecutor built by hand from the
 * fixture's actor provider, resource registry, cached Mongo policy store and database resolver,
 * and through the gateway the fixture's runtime builds. Each test makes its own GatewayFixture, so
 * tenant and database are new, and calls GrantAsync first so an active policy version exists for
 * the clerk role.
 */
using MongoDB.Driver;
using ObvaRen.Data.Authorization.Gateway;
using ObvaRen.Data.Authorization.Tests.Support;
using Xunit;

namespace ObvaRen.Data.Authorization.Tests;

public class StartTests
{
    [Fact]
    public async Task ExecutorAssembledByHandFindsAllowedRowAndDeniesUnregisteredResource()
    {
        // Rows inserted straight into Orders skip the gateway, so the row ACL has to be written
        // here by hand for the clerk to see the row.
        var f = new GatewayFixture();
        await f.GrantAsync();
        await f.Orders.InsertOneAsync(new SalesOrder { Id = "o1", Title = "first", RolesAllowedToRead = new[] { GatewayFixture.Role } });
        // The sink is read back at the end to check that the allowed find and the denied find are
        // each recorded, in call order.
        var audit = new InMemoryAuditSink(10);
        var executor = new AuthorizedExecutor(f.Actors, f.Resources,
            new CachingPolicySnapshotProvider(new MongoPolicyStore(f.Database)),
            new MongoDatabaseResolver(GatewayFixture.Client, GatewayFixture.DatabaseName), audit: audit);

        var rows = await executor.ExecuteAuthorizedAsync(new FindOperation<SalesOrder>(resource: ResourceRef.For<SalesOrder>()));
        Assert.Equal("first", Assert.Single(rows).Title);

        var denied = await Assert.ThrowsAsync<DataAccessDeniedException>(() =>
            executor.ExecuteAuthorizedAsync(new FindBsonOperation("unregistered")));
        Assert.Equal(DenyCode.UnknownResource, denied.Code);
        Assert.Equal(new[] { "Allowed", "Denied:UnknownResource" }, audit.Entries.Select(e => e.Outcome));
    }

    [Fact]
    public async Task RuntimeInsertsAndFindsWithUnreadableFieldLeftOut()
    {
        var f = new GatewayFixture();
        // With "Secret" hidden, GrantAsync writes no field rule for Secret, so reads leave it out
        // and the row below has it as null.
        await f.GrantAsync(hidden: "Secret");
        var orders = ResourceRef.For<SalesOrder>();

        var inserted = await f.Gateway.ExecuteAuthorizedAsync(new InsertOneOperation<SalesOrder>(orders,
            new SalesOrder { Id = "o1", Title = "first", Amount = 5 }));
        var stored = await f.Orders.Find(o => o.Id == "o1").SingleAsync();
        // The entity set neither ACL nor CreatedBy; the insert stamped the clerk role from
        // FixedAclSettings and the actor id "u1".
        Assert.Equal(new[] { GatewayFixture.Role }, stored.RolesAllowedToRead);
        Assert.Equal("u1", stored.CreatedBy);

        var row = Assert.Single(await f.Gateway.ExecuteAuthorizedAsync(new FindOperation<SalesOrder>(resource: orders)));
        Assert.Equal(("first", 5), (row.Title, row.Amount));
        Assert.Null(row.Secret);
    }
}
