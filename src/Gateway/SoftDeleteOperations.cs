using MongoDB.Bson;
using MongoDB.Driver;
using ObvaRen.Data.Authorization.Acl;
using ObvaRen.Data.Authorization.Analysis;

namespace ObvaRen.Data.Authorization.Gateway
{
    /// <summary>Shared soft-delete / restore execution. Soft delete is an UPDATE that sets the resource's soft-delete
    /// field to <c>true</c>; restore sets it back to <c>false</c>. A resource without a soft-delete field uses
    /// <see cref="WriteFields.DefaultSoftDeleteField"/>.</summary>
    internal static class SoftDeleteSupport
    {
        public static async Task<UpdateOutcome> RunAsync(OperationContext ctx, IClock clock, BsonDocument callerFilter, bool many, bool restore, CancellationToken ct)
        {
            DataAction action = restore ? DataAction.Restore : DataAction.Delete;
            ctx.Resource.RequireEntity(action);
            // A resource that declares no soft-delete field of its own uses the default one.
            string field = WriteSupport.SoftDeleteField(ctx) ?? WriteFields.DefaultSoftDeleteField;
            // Checked before composing, so the caller cannot probe unreadable fields through which
            // rows get flipped.
            WriteSupport.RequireFilterReadable(ctx, callerFilter);
            // Restore finds soft-deleted rows (marker == true); delete finds only live rows. Both then flip the marker.
            BsonDocument marker = restore ? SoftDeleteFilter.OnlyDeleted(field) : SoftDeleteFilter.ExcludeDeleted(field);
            // Composing with the action means delete and restore are each authorized under their
            // own rights.
            BsonDocument finalFilter = WriteSupport.Compose(ctx, callerFilter, action, marker);
            // Delete writes true and restore writes false; together with the marker filter, rows
            // already in the target state are never matched.
            BsonDocument update = new BsonDocument(field, !restore);
            var set = new BsonDocument("$set", update);
            // The last-update stamp is added to the same $set so the marker change and its
            // timestamp land in one update.
            WriteSupport.AddLastUpdateStamp(set, ctx, clock.UtcNow);
            // Runs as a plain update with no upsert, so a filter that matches nothing never
            // creates a row.
            return WriteSupport.ToOutcome(await WriteSupport.UpdateAsync(ctx, many, finalFilter, set, null, false, ct).ConfigureAwait(false));
        }
    }

    /// <summary>SOFT DELETE — an update that marks the soft-delete field of the matching live rows as deleted.</summary>
    public sealed class SoftDeleteOperation<T> : WriteOperationBase<UpdateOutcome>
    {
        private readonly ResourceRef _resource;
        private readonly BsonDocument _filter;
        private readonly bool _many;

        public SoftDeleteOperation(ResourceRef resource, FilterDefinition<T> filter, bool many = false)
        { _resource = resource ?? throw new ArgumentNullException(nameof(resource)); _filter = WriteSupport.RenderFilter(filter); _many = many; }
        public SoftDeleteOperation(ResourceRef resource, BsonDocument filter, bool many = false)
        { _resource = resource ?? throw new ArgumentNullException(nameof(resource)); _filter = filter is null ? new BsonDocument() : (BsonDocument)filter.DeepClone(); _many = many; }

        public override ResourceRef Resource => _resource;
        public override DataAction Action => DataAction.Delete;
        public bool Many => _many;

        internal override Task<UpdateOutcome> ExecuteAsync(OperationContext context, CancellationToken cancellationToken)
            => SoftDeleteSupport.RunAsync(context, Clock, _filter, _many, false, cancellationToken);
    }

    // --------------------------------------------------------------------------------------- restore -----------

    /// <summary>RESTORE — an update that sets the soft-delete marker back to false, matching only rows that are
    /// currently soft-deleted.</summary>
    public sealed class RestoreOperation<T> : WriteOperationBase<UpdateOutcome>
    {
        private readonly ResourceRef _resource;
        private readonly BsonDocument _filter;
        private readonly bool _many;

        public RestoreOperation(ResourceRef resource, FilterDefinition<T> filter, bool many = false)
        { _resource = resource ?? throw new ArgumentNullException(nameof(resource)); _filter = WriteSupport.RenderFilter(filter); _many = many; }
        public RestoreOperation(ResourceRef resource, BsonDocument filter, bool many = false)
        { _resource = resource ?? throw new ArgumentNullException(nameof(resource)); _filter = filter is null ? new BsonDocument() : (BsonDocument)filter.DeepClone(); _many = many; }

        public override ResourceRef Resource => _resource;
        public override DataAction Action => DataAction.Restore;
        public bool Many => _many;

        internal override Task<UpdateOutcome> ExecuteAsync(OperationContext context, CancellationToken cancellationToken)
            => SoftDeleteSupport.RunAsync(context, Clock, _filter, _many, true, cancellationToken);
    }
}
