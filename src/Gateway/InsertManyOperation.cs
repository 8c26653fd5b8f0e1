using ObvaRen.Data.Authorization.Analysis;
using MongoDB.Driver;

namespace ObvaRen.Data.Authorization.Gateway;

/// <summary>Inserts a batch of documents.</summary>
public sealed class InsertManyOperation<T> : WriteOperationBase<InsertOutcome> where T : class
{
    private readonly ResourceRef _resource;
    private readonly List<T> _entities;

    /// <summary>Stop at the first failure. Defaults to <see langword="true"/>.</summary>
    public bool Ordered { get; set; } = true;

    public InsertManyOperation(ResourceRef resource, IEnumerable<T> entities)
    {
        _resource = resource ?? throw new ArgumentNullException(nameof(resource));
        if (entities is null) throw new ArgumentNullException(nameof(entities));
        // The input is copied once, so the null scan and the insert see the same items even if the
        // source is lazy or changes later.
        _entities = entities.ToList();
        if (_entities.Any(e => e is null))
            throw new ArgumentException("The entity list must not contain null.", nameof(entities));
    }

    public override ResourceRef Resource => _resource;
    public override DataAction Action => DataAction.Create;

    /// <summary>
    /// Treat a batch whose only failures are duplicate-key errors as success;
    /// the duplicates are reported in <see cref="InsertOutcome.Failures"/>.
    /// Setting this makes the insert unordered.
    /// </summary>
    public bool IgnoreDuplicates { get; set; }

    /// <summary>
    /// Collect per-entity failures of a bulk insert instead of throwing:
    /// <see cref="InsertOutcome.Inserted"/> counts the rows that were
    /// actually written and <see cref="InsertOutcome.Failures"/> lists the
    /// rejected entities. Setting this makes the insert unordered.
    /// </summary>
    public bool CollectUnorderedFailures { get; set; }

    /// <summary>
    /// Passed to the preparation of each entity: require a grant for fields
    /// that receive default values.
    /// </summary>
    public bool RequireGrantForDefaultValues { get; set; }

    internal override async Task<InsertOutcome> ExecuteAsync(OperationContext context, CancellationToken cancellationToken)
    {
        context.Resource.RequireEntity(DataAction.Create);
        // An empty batch returns zero inserted without preparing anything or calling the server.
        // The entity check above still runs first.
        if (_entities.Count == 0) return new InsertOutcome(0, null);

        // Entities are prepared one at a time, in input order. A write error's Index therefore
        // points at the same position in the caller's list.
        var prepared = new List<T>(_entities.Count);
        foreach (var entity in _entities)
            prepared.Add(await InsertSupport.PrepareAsync(context, StampingService, Clock, entity,
                                                          RequireGrantForDefaultValues, cancellationToken)
                                              .ConfigureAwait(false));

        // Either failure-tolerant mode forces an unordered insert, so one rejected row does not
        // stop the rest. Ordered only takes effect when both are off.
        var passive = IgnoreDuplicates || CollectUnorderedFailures;
        var options = new InsertManyOptions { IsOrdered = Ordered && !passive };
        var collection = context.Collection<T>();
        try
        {
            if (context.Session is null)
                await collection.InsertManyAsync(prepared, options, cancellationToken).ConfigureAwait(false);
            else
                await collection.InsertManyAsync(context.Session, prepared, options, cancellationToken).ConfigureAwait(false);
            return new InsertOutcome(prepared.Count, null);
        }
        catch (MongoBulkWriteException ex) when (ex.WriteErrors.Count > 0 &&
                (CollectUnorderedFailures ||
                 (IgnoreDuplicates && ex.WriteErrors.All(w => w.Category == ServerErrorCategory.DuplicateKey))))
        {
            var failures = ex.WriteErrors.Select(w => new WriteFailure(w.Index, w.Code, w.Message)).ToList();
            // For example, 10 prepared entities with 2 write errors report 8 inserted and 2
            // failures.
            return new InsertOutcome(prepared.Count - failures.Count, failures);
        }
    }
}
