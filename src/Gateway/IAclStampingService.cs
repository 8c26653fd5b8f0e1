using System.Threading;
using System.Threading.Tasks;

namespace ObvaRen.Data.Authorization.Gateway
{
    /// <summary>
    /// Stamps the document-level ACL id arrays onto a newly created entity and
    /// returns the updated entity. The caller passes no ACL fields; this
    /// service is the dedicated stamping seam that assigns them.
    /// </summary>
    public interface IAclStampingService
    {
        /// <summary>
        /// Creates <paramref name="entity"/> through the gateway's authorized
        /// create path and returns the stamped result. The caller passes no ACL
        /// fields; they are assigned here.
        /// </summary>
        Task<T> StampAsync<T>(T entity, ActorContext actor, string tenantId, CancellationToken ct)
            where T : class;

        /// <summary>
        /// Overload taking an <paramref name="allowNoAcl"/> flag; by default
        /// the flag is not used and the call is forwarded to
        /// <see cref="StampAsync{T}(T, ActorContext, string, CancellationToken)"/>.
        /// </summary>
        public Task<T> StampAsync<T>(T entity, ActorContext actor, string tenantId, bool allowNoAcl, CancellationToken ct)
            where T : class
        {
            // The default overload drops allowNoAcl; an implementation must override it for the
            // flag to have any effect.
            return StampAsync(entity, actor, tenantId, ct);
        }
    }
}
