/*
 * Turns each ACL maintenance request into an AclMaintenanceOperation that carries this service's
 * clock, runs it through the gateway's authorized execution, and returns its outcome.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ObvaRen.Data.Authorization.Gateway
{
    internal sealed class AclMaintenanceService : IAclMaintenance
    {
        private readonly IDataAccessGateway _gateway;
        private readonly IClock _clock;

        public AclMaintenanceService(IDataAccessGateway gateway, IClock? clock = null)
        {
            _gateway = gateway ?? throw new System.ArgumentNullException(nameof(gateway));
            _clock = clock ?? SystemClock.Instance;
        }

        public async Task<AclMaintenanceOutcome> ApplyAsync(AclMaintenanceRequest request, CancellationToken ct = default)
        {
            // Construction validates the request, so bad input throws ArgumentException before the
            // gateway runs; the clock is read only when StampLastUpdate is set.
            var operation = new AclMaintenanceOperation(request) { Clock = _clock };
            return await _gateway.ExecuteAuthorizedAsync(operation, ct).ConfigureAwait(false);
        }
    }
}
