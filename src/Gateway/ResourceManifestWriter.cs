/*
 * Serializes a ResourceManifest to JSON text with a fixed shape: two-space indentation, "\n" line
 * endings, invariant culture and a hand-written property order, so equal manifests always produce
 * the same string. Each resource property is written even when null, a null repo is omitted, and
 * null collections become empty arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace ObvaRen.Data.Authorization.Gateway
{
    /// <summary>
    /// Writes the canonical manifest file. Serialization is hand-ordered and
    /// culture-invariant so the committed file and its freshness check compare byte for
    /// byte, with no field-ordering or culture ambiguity in between.
    /// </summary>
    public static class ResourceManifestWriter
    {
        /// <summary>Serializes the manifest, ending with a single newline.</summary>
        public static string ToJson(ResourceManifest manifest)
        {
            if (manifest == null)
            {
                throw new ArgumentNullException(nameof(manifest));
            }

            // The invariant culture and a fixed newline keep the output independent of the
            // machine's locale and platform line ending.
            var sb = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\n" };
            var w = new JsonTextWriter(sb) { Formatting = Formatting.Indented, Indentation = 2, IndentChar = ' ' };

            using (w)
            {
                w.WriteStartObject();
                w.WritePropertyName("manifestVersion"); w.WriteValue(manifest.ManifestVersion);
                if (manifest.Repo != null) { w.WritePropertyName("repo"); w.WriteValue(manifest.Repo); }
                w.WritePropertyName("resources");
                w.WriteStartArray();
                // A null resource list still writes the "resources" key, with an empty array.
                foreach (ManifestResource r in manifest.Resources ?? new List<ManifestResource>())
                {
                    w.WriteStartObject();
                    w.WritePropertyName("entityKey"); w.WriteValue(r.EntityKey);
                    w.WritePropertyName("policyScope"); w.WriteValue(r.PolicyScope);
                    w.WritePropertyName("collectionName"); w.WriteValue(r.CollectionName);
                    // Null strings are written as JSON null, so every key appears in each entry.
                    w.WritePropertyName("clrType"); w.WriteValue(r.ClrType);
                    w.WritePropertyName("softDeleteField"); w.WriteValue(r.SoftDeleteField);
                    w.WritePropertyName("hasRowAcl"); w.WriteValue(r.HasRowAcl);
                    w.WritePropertyName("isControlResource"); w.WriteValue(r.IsControlResource);
                    WriteStrings(w, "aliases", r.Aliases);
                    WriteStrings(w, "sharedWith", r.SharedWith);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WritePropertyName("capabilities");
                w.WriteStartArray();
                foreach (string cap in manifest.CapabilityJson ?? new List<string>())
                {
                    // Each capability string is parsed and written again through the same writer,
                    // so its original whitespace is dropped and it takes the file's indentation; a
                    // string that is not valid JSON throws here.
                    Newtonsoft.Json.Linq.JToken.Parse(cap).WriteTo(w);
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }

            // The indented JSON ends at its closing brace, so the single trailing newline is
            // appended here, after the writer is closed.
            return sb.ToString() + '\n';
        }

        private static void WriteStrings(JsonWriter w, string name, System.Collections.Generic.IList<string> values)
        {
            w.WritePropertyName(name);
            w.WriteStartArray();
            // A null list still writes the key, with an empty array.
            if (values != null)
            {
                foreach (string v in values)
                {
                    w.WriteValue(v);
                }
            }

            w.WriteEndArray();
        }
    }
}
