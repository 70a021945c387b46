using System.Text;
using System.Text.Json;

namespace PropertyTools.Utilities
{
    /// <summary>
    /// Recursively writes a <see cref="JsonElement"/> with object properties sorted by ordinal name.
    /// Number, string and boolean leaves are preserved verbatim.
    /// </summary>
    internal static class CanonicalJsonWriter
    {
        /// <summary>
        /// Returns the UTF-8 encoded canonical representation as a .NET string.
        /// The caller can re-encode the result using <see cref="Encoding.UTF8"/>
        /// to obtain the same bytes that were passed to <see cref="Utf8JsonWriter"/>.
        /// </summary>
        public static string Canonicalize(JsonElement element)
        {
            using MemoryStream buffer = new MemoryStream();
            using Utf8JsonWriter writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = false, SkipValidation = false });
            // The same element always produces the same output, whatever property order it came
            // with, so the text can be compared or hashed.
            WriteCanonical(element, writer);
            writer.Flush();
            // Flush is required before reading the buffer, otherwise bytes still held by the
            // writer are lost.
            return Encoding.UTF8.GetString(buffer.ToArray());
        }

        public static void WriteCanonical(JsonElement element, Utf8JsonWriter writer)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    writer.WriteStartObject();
                    // Ordinal comparison keeps the order independent of culture. Duplicate names
                    // are kept and, since OrderBy is stable, stay in their original relative
                    // order.
                    foreach (JsonProperty property in element.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                    {
                        writer.WritePropertyName(property.Name);
                        WriteCanonical(property.Value, writer);
                    }

                    writer.WriteEndObject();
                    break;
                case JsonValueKind.Array:
                    writer.WriteStartArray();
                    // Array order is meaningful and is never sorted.
                    foreach (JsonElement child in element.EnumerateArray())
                    {
                        WriteCanonical(child, writer);
                    }

                    writer.WriteEndArray();
                    break;
                default:
                    // Leaves are copied as they are, so 1.0 and 1 stay different texts.
                    element.WriteTo(writer);
                    break;
            }
        }
    }
}
