using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using System.Collections;
using System.Globalization;

namespace ObvaRen.Data.Authorization.Gateway
{
    /// <summary>
    /// Turns the library's legacy <c>FieldsUpdateAsync(fields)</c> dictionary into a BSON
    /// update, so an adapter body does not have to assemble one by hand.
    /// </summary>
    public static class LegacyFieldUpdate
    {
        /// <summary>
        /// Bounds recursion in ToBsonValue. With depth starting at 0, a value nested 33 levels deep
        /// is accepted and the next level throws.
        /// </summary>
        private const int MaxDepth = 32;

        /// <summary>
        /// Server-managed metadata keys that <see cref="TryToSetUpdate"/> drops when asked.
        /// </summary>
        private static readonly string[] ServerManaged =
        {
            "LastUpdateDate",
            "LastUpdatedBy",
            "TenantId"
        };

        /// <summary>Whether <paramref name="key"/> is empty, an operator, role-related or server-managed.</summary>
        public static bool IsLegacyRejectedKey(string key)
        {
            // The role check is a case-insensitive substring match, so "Roles", "userRole" and
            // "controller" are all flagged, not only exact names.
            return string.IsNullOrEmpty(key)
                || key[0] == '$'
                || key.IndexOf("role", StringComparison.OrdinalIgnoreCase) >= 0
                || ServerManaged.Any(s => string.Equals(s, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds <c>{ "$set": { field: value, ... } }</c>.
        /// </summary>
        /// <param name="dropServerManagedKeys">
        /// Pass <see langword="true"/> to drop every key <see cref="IsLegacyRejectedKey"/> flags
        /// instead of passing it on.
        /// </param>
        /// <exception cref="ArgumentNullException"><paramref name="fields"/> is null.</exception>
        /// <exception cref="ArgumentException">
        /// No field is left to set, or a surviving key is null or empty.
        /// </exception>
        public static BsonDocument ToSetUpdate(
            IDictionary<string, object?> fields,
            bool dropServerManagedKeys = false)
        {
            if (!TryToSetUpdate(fields, dropServerManagedKeys, out var update))
            {
                throw new ArgumentException(
                    "There is no field to update.",
                    nameof(fields));
            }
            return update!;
        }

        /// <summary>
        /// As <see cref="ToSetUpdate"/>, but reports an empty result instead of throwing. Returns
        /// <see langword="false"/> when no field is left to set.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="fields"/> is null.</exception>
        /// <exception cref="ArgumentException">
        /// A surviving key is null or empty. Nothing is silently dropped on that account.
        /// </exception>
        public static bool TryToSetUpdate(
            IDictionary<string, object?> fields,
            bool dropServerManagedKeys,
            out BsonDocument? update)
        {
            if (fields is null)
            {
                throw new ArgumentNullException(nameof(fields));
            }

            var set = new BsonDocument();
            foreach (var pair in fields)
            {
                // Flagged keys are skipped only when dropping is requested. Otherwise they pass
                // through into $set unchanged, and later authorization must deal with them.
                if (dropServerManagedKeys && IsLegacyRejectedKey(pair.Key))
                {
                    continue;
                }

                // Runs after the drop check. With dropping on, an empty key is silently skipped as
                // flagged; with dropping off, it throws here.
                if (string.IsNullOrEmpty(pair.Key))
                {
                    throw new ArgumentException("A field name must not be empty.", nameof(fields));
                }

                // A repeated key overwrites the earlier one, so the last value wins. Dictionary
                // keys are unique, so this only matters for custom IDictionary types.
                set[pair.Key] = ToBsonValue(pair.Value);
            }

            // Reached when the dictionary was empty or every key was dropped. The caller gets
            // false, not an empty $set.
            if (set.ElementCount == 0)
            {
                update = null;
                return false;
            }

            update = new BsonDocument("$set", set);
            return true;
        }

        /// <summary>
        /// Converts a plain value into a <see cref="BsonValue"/>. BSON values, strings, dictionaries,
        /// lists (recursively, so nested values are covered) and enums are handled directly; byte
        /// arrays and any other value fall back to BSON serialization. Null maps to
        /// <see cref="BsonNull"/>.
        /// </summary>
        /// <remarks>
        /// Nesting is bounded: a cycle in the value graph would otherwise recurse until the stack is gone.
        /// </remarks>
        public static BsonValue ToBsonValue(object? value)
        {
            return ToBsonValue(value, 0);
        }

        private static BsonValue ToBsonValue(object? value, int depth)
        {
            if (depth > MaxDepth)
            {
                throw new ArgumentException("The value is nested too deeply.");
            }
            if (value is null) return BsonNull.Value;
            // An existing BSON value is returned as the same instance, not copied.
            if (value is BsonValue existing) return existing;
            if (value is string text) return text;
            // Checked before IEnumerable, otherwise a byte array would become an array of numbers
            // instead of binary data.
            if (value is byte[]) return Serialize(value);

            // Checked before IEnumerable because a dictionary also enumerates. Keys become strings
            // using the invariant culture, so the output does not depend on the machine's locale.
            if (value is IDictionary dictionary)
            {
                var document = new BsonDocument();
                foreach (DictionaryEntry entry in dictionary)
                {
                    document[Convert.ToString(entry.Key, CultureInfo.InvariantCulture)!]
                        = ToBsonValue(entry.Value, depth + 1);
                }
                return document;
            }

            // Strings were handled earlier, so a string never becomes an array of characters here.
            if (value is IEnumerable enumerable)
            {
                var array = new BsonArray();
                foreach (var item in enumerable)
                {
                    array.Add(ToBsonValue(item, depth + 1));
                }
                return array;
            }

            var type = value.GetType();
            if (type.IsEnum)
            {
                var underlying = Enum.GetUnderlyingType(type);
                // Enums backed by long or ulong are stored as 64-bit values and all others as
                // 32-bit. For example, an int-backed enum member with value 3 is stored as Int32
                // 3.
                return underlying == typeof(long) || underlying == typeof(ulong)
                    ? Convert.ToInt64(value, CultureInfo.InvariantCulture)
                    : (BsonValue)Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }

            return Serialize(value);
        }

        /// <summary>
        /// Serializes a value through the configured serializer.
        /// </summary>
        private static BsonValue Serialize(object value)
        {
            // Serialize into a wrapper document; the value is taken back out afterwards.
            var wrapper = new BsonDocument();
            using (var writer = new BsonDocumentWriter(wrapper))
            {
                writer.WriteStartDocument();
                writer.WriteName("v");
                // The runtime type is used, not object, so the serializer registered for the
                // actual type is chosen.
                BsonSerializer.Serialize(writer, value.GetType(), value);
                writer.WriteEndDocument();
            }
            return wrapper["v"];
        }
    }
}
