/*
 * Reads a Manage2 whole number that may arrive as a JSON number or as a string of plain digits
 * into int?, and always writes it back as a JSON number or null.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Infrastructure;

/// <summary>A whole number, sent as a number or a digits-only string.</summary>
internal sealed class Manage2NumberConverter : JsonConverter<int?>
{
    public override int? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.TokenType switch
    {
        JsonTokenType.Null => null,
        JsonTokenType.Number => reader.GetInt32(),
        JsonTokenType.String when int.TryParse(reader.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out var number) => number,
        _ => throw new JsonException("A number is sent as a number or a string of digits.")
    };

    public override void Write(Utf8JsonWriter writer, int? value, JsonSerializerOptions options)
    {
        if (value is { } number)
            writer.WriteNumberValue(number);
        else
            writer.WriteNullValue();
    }
}
