/*
 * Deletes one or many stored documents outright, limited to the rows that both the caller's filter
 * and the authorization predicate match. Each constructor turns the caller's filter into a
 * BsonDocument once, either by rendering a typed filter or by deep-cloning a raw one. ExecuteAsync
 * first checks that the resource allows Delete and that every field the filter reads may be read.
 * It then merges the filter with the Delete authorization and a predicate chosen by SoftDelete,
 * and runs the delete through WriteSupport. The result is the driver's deleted count.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using ObvaRen.Data.Authorization.Acl;
using ObvaRen.Data.Authorization.Analysis;

namespace ObvaRen.Data.Authorization.Gateway
{
    /// <summary>Physical delete (not soft delete) of the rows matching the authorized filter.</summary>
    public sealed class DeleteOperation<T> : WriteOperationBase<long>
    {
        private readonly ResourceRef _resource;
        private readonly BsonDocument _filter;
        private readonly bool _many;

        public DeleteOperation(ResourceRef resource, FilterDefinition<T> filter, bool many = false)
        {
            _resource = resource ?? throw new ArgumentNullException(nameof(resource));
            _filter = WriteSupport.RenderFilter(filter);
            _many = many;
        }
        public DeleteOperation(ResourceRef resource, BsonDocument filter, bool many = false)
        {
            _resource = resource ?? throw new ArgumentNullException(nameof(resource));
            // The clone keeps later edits to the caller's document out of the stored filter. A
            // null filter becomes an empty document, so only the composed authorization and
            // soft-delete predicates limit the rows.
            _filter = filter is null ? new BsonDocument() : (BsonDocument)filter.DeepClone();
            _many = many;
        }
        public static DeleteOperation<BsonDocument> ByCollection(string collectionName, BsonDocument filter, bool many = false, string? tenantOverride = null)
        {
            // A blank or whitespace-only name is rejected here, before any ResourceRef is built.
            if (string.IsNullOrWhiteSpace(collectionName)) { throw new ArgumentException("A collection name is required.", nameof(collectionName)); }
            return new DeleteOperation<BsonDocument>(ResourceRef.ForCollection(collectionName, tenantOverride, false), filter, many);
        }
        public override ResourceRef Resource => _resource;
        public override DataAction Action => DataAction.Delete;
        public bool Many => _many;
        public SoftDeleteMode SoftDelete { get; set; }

        internal override async Task<long> ExecuteAsync(OperationContext context, CancellationToken cancellationToken)
        {
            context.Resource.RequireEntity(DataAction.Delete);
            WriteSupport.RequireFilterReadable(context, _filter);
            // SoftDelete is read at execution time, so setting it after construction still changes
            // which rows the predicate admits.
            BsonDocument predicate = WriteSupport.Compose(context, _filter, DataAction.Delete, WriteSupport.SoftDeletePredicate(context, SoftDelete));
            DeleteResult result = await WriteSupport.DeleteAsync(context, _many, predicate, cancellationToken).ConfigureAwait(false);
            // An unacknowledged write carries no count, so the result is 0 even when documents may
            // have been removed.
            return result.IsAcknowledged ? result.DeletedCount : 0;
        }
    }
}
