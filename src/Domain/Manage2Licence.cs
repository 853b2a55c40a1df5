using System;
using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Infrastructure;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Domain;

/// <summary>
/// The slice of a single Manage2 licence that CPanelLicense acts on. Deliberately small:
/// CPanelLicense does not set a licence's term or product, it only matches a licence to its
/// service and reads back whether it has expired.
/// </summary>
/// <param name="TermEnds">
/// The end of the licence term, or <c>null</c> when the licence carries none.
/// </param>
public sealed record Manage2Licence(
    [property: JsonPropertyName("licenceid")] string LicenceId,
    [property: JsonPropertyName("ip")] string Ip,
    [property: JsonPropertyName("packageid")] string PackageId,
    [property: JsonPropertyName("expired")] bool Expired,
    [property: JsonPropertyName("notes")] string Notes,
    [property: JsonPropertyName("term_ends")]
    [property: JsonConverter(typeof(Manage2TimestampConverter))]
    DateTimeOffset? TermEnds);
