/*
 * Reads a Manage2 time given as whole Unix seconds, either a JSON number or a digit string, into a
 * DateTimeOffset at offset zero, and writes it back as whole seconds or null.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Infrastructure;

/// <summary>A time in whole Unix seconds, sent as a number or a digit string.</summary>
internal sealed class Manage2TimestampConverter : JsonConverter<DateTimeOffset?>
{
    public override DateTimeOffset? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.TokenType switch
    {
        JsonTokenType.Null => null,
        JsonTokenType.Number => DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64()),
        JsonTokenType.String when long.TryParse(reader.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) =>
            DateTimeOffset.FromUnixTimeSeconds(seconds),
        _ => throw new JsonException("A timestamp is whole Unix seconds.")
    };

    public override void Write(Utf8JsonWriter writer, DateTimeOffset? value, JsonSerializerOptions options)
    {
        if (value is { } time)
            writer.WriteNumberValue(time.ToUnixTimeSeconds());
        else
            writer.WriteNullValue();
    }
}
