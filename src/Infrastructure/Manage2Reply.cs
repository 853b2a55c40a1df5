using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Infrastructure;

/// <summary>The decoded body of a reply the sender accepted.</summary>
/// <param name="Root">The root element of the reply.</param>
internal sealed record Manage2Reply(JsonElement Root);
