using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Infrastructure;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Domain;

/// <summary>The slice of a Manage2 package CPanelLicense resolves a configured name to.</summary>
/// <param name="ProductType">
/// Manage2's product classification: 1 is the cPanel/WHM control panel.
/// <c>null</c> when the package carries none.
/// </param>
public sealed record Manage2Package(
    [property: JsonPropertyName("id")]
    [property: JsonConverter(typeof(Manage2PackageIdConverter))]
    string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("type")]
    [property: JsonConverter(typeof(Manage2NumberConverter))]
    int? ProductType,
    [property: JsonPropertyName("valid")] bool Valid);
