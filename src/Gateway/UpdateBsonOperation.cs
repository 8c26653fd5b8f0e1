using MongoDB.Bson;
using MongoDB.Driver;
using ObvaRen.Data.Authorization.Analysis;
using ObvaRen.Data.Authorization.Compat;

namespace ObvaRen.Data.Authorization.Gateway
{
    /// <summary>
    /// Updates documents through a raw BSON update. Update pipelines are refused outright,
    /// since an aggregation-pipeline update can compute a value no per-field check ever saw.
    /// </summary>
    public sealed class UpdateBsonOperation : WriteOperationBase<UpdateOutcome>
    {
        private readonly ResourceRef _resource;
        private readonly BsonDocument _filter;
        private readonly BsonValue _update;
        private readonly IReadOnlyList<BsonDocument> _arrayFilters;
        private readonly bool _many;

        /// <summary>
        /// Wraps a raw BSON update for authorization.
        /// </summary>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="update"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// <paramref name="collectionName"/> is null, empty or whitespace.
        /// </exception>
        public UpdateBsonOperation(
            string collectionName,
            BsonDocument filter,
            BsonDocument update,
            bool many = false,
            IEnumerable<BsonDocument>? arrayFilters = null,
            string? tenantOverride = null)
        {
            // Checked before anything else so a bad name fails without cloning the filter or
            // update.
            if (string.IsNullOrWhiteSpace(collectionName))
            {
                throw new ArgumentException("A collection name is required.", nameof(collectionName));
            }
            ArgumentNullException.ThrowIfNull(update);

            // The tenant override is bound into the resource here, at construction, and cannot
            // change afterwards.
            _resource = ResourceRef.ForCollection(collectionName, tenantOverride);
            // A null filter becomes an empty document, which matches every row before scoping is
            // applied. The deep clone means later changes to the caller's document never reach the
            // authorized copy.
            _filter = filter is null ? new BsonDocument() : (BsonDocument)filter.DeepClone();
            // Cloned so the update that is checked is the same one that runs, even if the caller
            // keeps mutating its instance.
            _update = update.DeepClone();
            _many = many;
            // Array filters are copied for the same reason as the filter and update.
            _arrayFilters = UpdateSupport.CloneFilters(arrayFilters);
        }

        /// <summary>
        /// Wraps any driver <see cref="UpdateDefinition{TDocument}"/> for authorization.
        /// Accepts only a pipeline-free update definition rendered as a BSON document.
        /// </summary>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="update"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// <paramref name="collectionName"/> is null, empty or whitespace.
        /// </exception>
        /// <exception cref="AnalysisDenyException">
        /// The update definition is an update pipeline.
        /// </exception>
        public UpdateBsonOperation(
            string collectionName,
            BsonDocument? filter,
            UpdateDefinition<BsonDocument> update,
            bool many = false,
            IEnumerable<BsonDocument>? arrayFilters = null,
            string? tenantOverride = null)
            : this(
                collectionName,
                filter,
                RenderBsonUpdate(update),
                many,
                arrayFilters,
                tenantOverride)
        {
        }

        private static BsonDocument RenderBsonUpdate(UpdateDefinition<BsonDocument> update)
        {
            ArgumentNullException.ThrowIfNull(update);
            // BsonDocumentSerializer.Instance renders exactly as the default serializer would, but without the
            // registry lookup / dynamic-serializer probe on every call.
            var rendered = CAnalysisCompat.RenderUpdate(update, MongoDB.Bson.Serialization.Serializers.BsonDocumentSerializer.Instance);
            // A pipeline renders as an array rather than a document. Any non-document result is
            // denied, so a computed value never skips field checks.
            if (!rendered.IsBsonDocument)
            {
                throw AnalysisDeny.Unsupported(
                    "Update pipelines are not permitted.");
            }
            return rendered.AsBsonDocument;
        }

        /// <summary>
        /// Sets the given fields to the given values.
        /// </summary>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="fields"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// <paramref name="fields"/> leaves no field to set or holds an empty key, or
        /// <paramref name="collectionName"/> is null, empty or whitespace.
        /// </exception>
        /// <remarks>
        /// When <paramref name="dropServerManagedKeys"/> is true, keys that
        /// <see cref="LegacyFieldUpdate.IsLegacyRejectedKey"/> flags are removed instead of being
        /// passed on.
        /// </remarks>
        public static UpdateBsonOperation SetFields(
            string collectionName,
            BsonDocument filter,
            IDictionary<string, object?> fields,
            bool many = false,
            bool dropServerManagedKeys = false,
            string? tenantOverride = null)
        {
            // Rejected or dropped keys are decided in LegacyFieldUpdate. An empty result throws
            // before any operation is built.
            return new UpdateBsonOperation(
                collectionName,
                filter,
                LegacyFieldUpdate.ToSetUpdate(fields, dropServerManagedKeys),
                many,
                tenantOverride: tenantOverride);
        }

        public override ResourceRef Resource => _resource;

        public override DataAction Action => DataAction.Update;

        /// <summary>Whether to update every match (<c>UpdateMany</c>) or the first (<c>UpdateOne</c>).</summary>
        public bool Many => _many;

        /// <summary>
        /// How the filter treats soft-deleted rows.
        /// </summary>
        public SoftDeleteMode SoftDelete { get; set; }

        /// <summary>
        /// Whether to stamp <c>LastUpdateDate</c> and <c>LastUpdatedBy</c>.
        /// </summary>
        public bool StampLastUpdate { get; set; }

        /// <summary>
        /// The soft-delete and stamp settings are read when the operation runs, not when it is
        /// built, so setting them after construction still takes effect.
        /// </summary>
        internal override Task<UpdateOutcome> ExecuteAsync(
            OperationContext context,
            CancellationToken cancellationToken)
        {
            return UpdateSupport.RunAsync(
                context,
                Clock,
                _filter,
                _update,
                _arrayFilters,
                _many,
                SoftDelete,
                StampLastUpdate,
                cancellationToken);
        }
    }
}
