/*
 * Converts nullable DateTime JSON values to and from "MM/dd/yyyy HH:mm:ss" strings in invariant
 * culture, reading null or empty strings as null and falling back to general parsing when the
 * exact format fails.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Globalization;

namespace wsShared.Helpers;

public class CustomDateTimeConverter : JsonConverter<DateTime?>
{
    private const string DateFormat = "MM/dd/yyyy HH:mm:ss";

    public override DateTime? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        // A non-string token such as a number makes GetString throw instead of returning null.
        var dateString = reader.GetString();
        if (string.IsNullOrEmpty(dateString))
        {
            return null;
        }

        // Try parsing with the custom format first
        if (DateTime.TryParseExact(dateString, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
        {
            return result;
        }

        // Fallback: try parsing as ISO 8601 or other standard formats
        if (DateTime.TryParse(dateString, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result))
        {
            return result;
        }

        throw new JsonException($"Unable to convert \"{dateString}\" to DateTime. Expected format: {DateFormat}");
    }

    public override void Write(
        Utf8JsonWriter writer,
        DateTime? value,
        JsonSerializerOptions options)
    {
        if (value.HasValue)
        {
            // Writing drops fractional seconds and any time-zone marker that RoundtripKind kept on
            // read.
            writer.WriteStringValue(value.Value.ToString(DateFormat, CultureInfo.InvariantCulture));
        }
        else
        {
            writer.WriteNullValue();
        }
    }
}
