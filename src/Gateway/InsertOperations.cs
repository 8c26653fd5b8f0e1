/*
 * Prepares a document before insert and then writes it. PrepareAsync checks that the resource
 * accepts Create and requires a grant for each leaf path the client supplied. When the resource
 * uses row ACLs, it has the stamping service stamp the document and rejects the insert if the
 * client's own ACL values differ from that stamp. It then empties discarded ACL data, sets trusted
 * insert metadata from one clock reading and resets untrusted protected values. InsertOneOperation
 * runs this preparation, inserts the result, using the context's session when one is present, and
 * returns the prepared object.
 */
using MongoDB.Bson;
using ObvaRen.Data.Authorization.Analysis;

namespace ObvaRen.Data.Authorization.Gateway
{
    /// <summary>Shared insert preparation: gate the supplied leaf paths, ACL-stamp the document when the resource uses
    /// row ACLs (rejecting client values that differ from the trusted stamp), then set the trusted insert metadata and
    /// reset untrusted protected values.</summary>
    internal static class InsertSupport
    {
        /// <summary>
        /// Throws on a null entity, so callers may treat a returned value as non-null.
        /// </summary>
        public static async Task<T?> PrepareAsync<T>(OperationContext ctx, IAclStampingService? stamper, IClock clock, T? entity, bool requireGrantForDefaults, CancellationToken ct) where T : class
        {
            if (entity is null) { throw new ArgumentNullException(nameof(entity)); }
            ResolvedResource resource = ctx.Resource;
            resource.RequireEntity(DataAction.Create);
            // clientDoc is captured before stamping, so it holds exactly what the client sent and
            // can be compared with the trusted stamp below.
            BsonDocument clientDoc = WriteSupport.ToBson(entity);
            // The strict flag is passed negated, so strict mode changes how supplied default
            // leaves are treated when grants are required.
            WriteSupport.RequireTouches(ctx, WriteSupport.SuppliedLeafTouches(clientDoc, resource.Schema, DataAction.Create, !requireGrantForDefaults));

            T doc = entity;
            if (WriteSupport.UsesRowAcl(ctx))
            {
                if (stamper is null) { throw new InvalidOperationException("No IAclStampingService was assigned by the executor; refusing to insert a row without trusted ACL metadata."); }
                // The stamper may return a different instance, so doc, not entity, is what gets
                // written and returned.
                doc = await stamper.StampAsync(entity, ctx.Actor, ctx.Resource.Key.TenantId, ct).ConfigureAwait(false);
                if (doc is null) { throw new InvalidOperationException("The ACL stamping service returned null."); }
                var stamp = WriteSupport.ReadStamp(WriteSupport.ToBson(doc));
                // Any conflicting client ACL value denies the whole insert with ProtectedMetadata
                // and names the conflicting paths; it is not silently overwritten.
                var conflicts = ObvaRen.Data.Authorization.Acl.TrustedAclStamper.FindClientConflicts(clientDoc, stamp);
                if (conflicts.Count > 0)
                { throw new DataAccessDeniedException(DenyCode.ProtectedMetadata, "Client-supplied document ACL values differ from the trusted result: " + string.Join(", ", conflicts) + ".", WriteSupport.ResourceName(ctx), conflicts); }
            }
            WriteSupport.EmptyDiscardedAcl(doc!, ctx);
            // One timestamp is read and reused, so the metadata that is set and the key list
            // passed to the reset come from the same values.
            DateTime now = clock.UtcNow;
            WriteSupport.SetTrustedInsertMetadata(doc!, ctx, now);
            WriteSupport.ResetUntrustedProtected(doc!, ctx, WriteSupport.TrustedInsertValues(ctx, now, true).Select(kv => kv.Key));
            return doc;
        }
    }

    /// <summary>INSERT ONE — <c>Create</c>. The document is prepared by <see cref="InsertSupport"/> and then inserted,
    /// inside the context's session when there is one.</summary>
    public sealed class InsertOneOperation<T> : WriteOperationBase<T> where T : class
    {
        private readonly ResourceRef _resource;
        private readonly T _entity;

        public InsertOneOperation(ResourceRef resource, T entity)
        {
            _resource = resource ?? throw new ArgumentNullException(nameof(resource));
            _entity = entity ?? throw new ArgumentNullException(nameof(entity));
        }

        public override ResourceRef Resource => _resource;
        public override DataAction Action => DataAction.Create;
        /// <summary>When true, a missing protected/default leaf also needs an explicit grant (strict mode).</summary>
        public bool RequireGrantForDefaultValues { get; set; }

        internal override async Task<T> ExecuteAsync(OperationContext context, CancellationToken cancellationToken)
        {
            // The null-forgiving operator holds because PrepareAsync throws rather than return
            // null for a null entity or a null stamp.
            T prepared = (await InsertSupport.PrepareAsync(context, StampingService, Clock, _entity, RequireGrantForDefaultValues, cancellationToken).ConfigureAwait(false))!;
            var collection = context.Collection<T>();
            // Inserting through the session keeps the write inside any transaction the context has
            // open.
            if (context.Session is null) { await collection.InsertOneAsync(prepared, null, cancellationToken).ConfigureAwait(false); }
            else { await collection.InsertOneAsync(context.Session, prepared, null, cancellationToken).ConfigureAwait(false); }
            return prepared;
        }
    }
}
