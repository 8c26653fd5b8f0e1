using System;
using MongoDB.Bson;
using MongoDB.Driver;

namespace ObvaRen.Data.Authorization.Acl
{
    /// <summary>
    /// Soft-delete exclusion filters. An absent field never equals null, so excluding
    /// requires <c>{ field: { $ne: true } }</c> — it matches absent, false AND null.
    /// OnlyDeleted is <c>{ field: true }</c>.
    /// </summary>
    public static class SoftDeleteFilter
    {
        /// <summary>Default soft-delete field name.</summary>
        public const string DefaultFieldName = "IsMarkedToDelete";

        /// <summary>Mongo filter matching documents that are NOT marked to delete:
        /// <c>{ "&lt;field&gt;": { $ne: true } }</c>.</summary>
        public static BsonDocument ExcludeDeleted(string fieldName = DefaultFieldName)
            => new BsonDocument(CheckName(fieldName), new BsonDocument("$ne", true));

        /// <summary>Mongo filter matching soft-deleted documents: <c>{ "&lt;field&gt;": true }</c>.</summary>
        public static BsonDocument OnlyDeleted(string fieldName = DefaultFieldName)
            => new BsonDocument(CheckName(fieldName), true);

        /// <summary>Typed variant of <see cref="ExcludeDeleted(string)"/>.</summary>
        public static FilterDefinition<T> ExcludeDeleted<T>(string fieldName = DefaultFieldName)
            => AclFilter.ToFilterDefinition<T>(ExcludeDeleted(fieldName));

        /// <summary>Typed variant of <see cref="OnlyDeleted(string)"/>.</summary>
        public static FilterDefinition<T> OnlyDeleted<T>(string fieldName = DefaultFieldName)
            => AclFilter.ToFilterDefinition<T>(OnlyDeleted(fieldName));

        /// <summary>
        /// The name becomes a filter key. A leading '$' would be read as an operator, and a NUL
        /// character cannot appear in a BSON key.
        /// </summary>
        private static string CheckName(string fieldName)
        {
            if (string.IsNullOrWhiteSpace(fieldName) || fieldName[0] == '$' || fieldName.IndexOf('\0') >= 0)
                throw new ArgumentException("The soft-delete field name must be non-empty and must not start with '$'.", nameof(fieldName));
            return fieldName;
        }
    }
}
