namespace ObvaRen.Data.Authorization.Gateway
{
    /// <summary>
    /// The data changed between this caller reading it and writing it, and the write says so honestly.
    /// </summary>
    public class DataAccessConflictException : InvalidOperationException
    {
        /// <summary>
        /// The caller-facing text should come from SafeMessage; the message passed in here may
        /// contain internal detail.
        /// </summary>
        public DataAccessConflictException(
            string message,
            string? resource = null,
            Exception? innerException = null)
            : base(message, innerException)
        {
            Resource = resource;
        }

        /// <summary>The collection the conflicting write targeted, when one is involved. May be null.</summary>
        public string? Resource { get; }

        /// <summary>The safe message. Use this at a trust boundary rather than <see cref="Exception.Message"/>.</summary>
        public string SafeMessage => "The data was changed concurrently. Retry the operation.";
    }
}
