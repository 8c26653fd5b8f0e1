using ObvaRen.Data.Authorization.Analysis;

namespace ObvaRen.Data.Authorization.Gateway
{
    /// <summary>
    /// Base for write operations, carrying the time source and the ACL stamper the executor assigns.
    /// </summary>
    public abstract class WriteOperationBase<TResult> : DataAccessOperation<TResult>, IRequiresStamping
    {
        /// <summary>
        /// Internal so that only this assembly can define write operations.
        /// </summary>
        internal WriteOperationBase()
        {
        }

        /// <summary>The time source used for trusted timestamps.</summary>
        internal IClock Clock { get; set; } = SystemClock.Instance;

        /// <summary>
        /// The ACL stamping service the executor assigns before running
        /// this operation. Internal rather than public: clients do not construct a stamper, and an
        /// operation run without one leaves it null, which is
        /// only valid where no ACL stamping would run.
        /// </summary>
        internal IAclStampingService? StampingService { get; set; }

        /// <summary>
        /// The explicit interface setter lets the executor assign the stamper without making the
        /// property public.
        /// </summary>
        IAclStampingService IRequiresStamping.StampingService { set => StampingService = value; }
    }
}
