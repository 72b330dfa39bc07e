using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarroRo.Core.Bedolaga;

/// <summary>Parses JSON dates as UTC once at the boundary; serialises as UTC round-trip format.</summary>
public sealed class UtcDateTimeOffsetConverter : JsonConverter<DateTimeOffset?>
{
    public override DateTimeOffset? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;
        var raw = reader.GetString();
        // AssumeUniversal treats a value with no offset as UTC, and AdjustToUniversal converts any
        // offset to zero, so every parsed date has a zero offset.
        if (!DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
            throw new JsonException("Invalid date: " + raw);
        return parsed;
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset? value, JsonSerializerOptions options)
    {
        // The "O" round-trip format keeps fractions of a second and the offset, so Read gets the
        // same instant back.
        if (value is null) writer.WriteNullValue();
        else writer.WriteStringValue(value.Value.ToString("O", CultureInfo.InvariantCulture));
    }
}
