using System;
using MongoDB.Bson;
using MongoDB.Driver;

namespace ObvaRen.Data.Authorization
{
    /// <summary>
    /// Collection names and timing knobs for the Mongo policy store. These names are the storage policy
    /// contract; do not rename them.
    /// </summary>
    public sealed class MongoPolicyStoreOptions
    {
        /// <summary>
        /// These defaults name the collections actually read and written; changing one points the
        /// store at a different, possibly empty, collection.
        /// </summary>
        public const string DefaultRulesCollectionName = "DataAccessPolicyRules";
        public const string DefaultVersionsCollectionName = "DataAccessPolicyVersions";
        public const string DefaultFieldClassesCollectionName = "DataAccessPolicyFieldClasses";
        public const string DefaultChangeLogCollectionName = "DataAccessPolicyChangeLogs";
        public const string DefaultFieldNotesCollectionName = "DataAccessPolicyFieldNotes";

        /// <summary>Rule documents collection (current effective rules). Default: <c>DataAccessPolicyRules</c>.</summary>
        public string RulesCollectionName { get; set; } = DefaultRulesCollectionName;

        /// <summary>Immutable version documents collection. Default: <c>DataAccessPolicyVersions</c>.</summary>
        public string VersionsCollectionName { get; set; } = DefaultVersionsCollectionName;

        /// <summary>Field classification companion collection. Default: <c>DataAccessPolicyFieldClasses</c>.</summary>
        public string FieldClassesCollectionName { get; set; } = DefaultFieldClassesCollectionName;

        /// <summary>Change-log metadata collection. Default: <c>DataAccessPolicyChangeLogs</c>.</summary>
        public string ChangeLogCollectionName { get; set; } = DefaultChangeLogCollectionName;

        /// <summary>Field sensitivity-note collection. Default: <c>DataAccessPolicyFieldNotes</c>.</summary>
        public string FieldNotesCollectionName { get; set; } = DefaultFieldNotesCollectionName;

        /// <summary>
        /// Authoritative wall-clock time source. <c>null</c> (the default) uses <see cref="SystemClock"/>.
        /// Inject the same instance as <see cref="CachingPolicySnapshotProvider"/> so both agree on time.
        /// </summary>
        public IClock Clock { get; set; }

        /// <summary>
        /// Minimum pause between collection document counts. Default: 30 seconds.
        /// </summary>
        public TimeSpan ContentCountInterval { get; set; } = TimeSpan.FromSeconds(30);
    }
}
