using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Infrastructure.Configuration;

/// <summary>
/// The one place that knows where the platform listens and how it is addressed.
///
/// <para>
/// The endpoint is fixed to the host (<c>manage2.cpanel.net</c>) on port 443. A
/// server whose host or port says otherwise is rejected rather than silently
/// replaced, so a mistyping never aims a call at another machine.
/// </para>
/// </summary>
public sealed class Manage2Endpoint
{
    private const string BasicScheme = "Basic";
    private const char CredentialSeparator = ':';
    private const string ArgumentSeparator = "&";
    private const string ValueSeparator = "=";
    private const string Host = "manage2.cpanel.net";
    private const int Port = 443;
    private static readonly Uri ApiAddress = new UriBuilder(Uri.UriSchemeHttps, Host, Port).Uri;
    private readonly string _credential;
    private Manage2Endpoint(string credential, string? groupId)
    {
        _credential = credential;
        GroupId = groupId;
    }

    /// <summary>Where every request is sent. Not configurable: see the class doc.</summary>
    public Uri BaseAddress { get; } = ApiAddress;

    /// <summary>The group to search, once the panel has been given one.</summary>
    public string? GroupId { get; }

    /// <summary>
    /// Returns the endpoint a server describes, or <c>null</c> when the stored
    /// values do not make one: the server is not the API address over SSL, or its
    /// credentials or group id are unusable.
    /// </summary>
    public static Manage2Endpoint? TryCreate(PanelServerConnection server)
    {
        ArgumentNullException.ThrowIfNull(server);

        // A server that matches the host but has SSL off is still rejected.
        if (!server.UseSsl || !IsApiServer(server)) return null;

        // A credential that holds a control character cannot become an
        // Authorization header, so it is not one.
        var username = server.Username?.Trim();
        var password = server.Password;
        // Basic splits the credential at the first colon, so the username may not hold one; the
        // password may, and it is not trimmed.
        if (string.IsNullOrEmpty(username) || username.Contains(CredentialSeparator) || username.Any(char.IsControl)) return null;
        if (string.IsNullOrEmpty(password) || password.Any(char.IsControl)) return null;

        // The account id, when present, is the group id and must be a valid one.
        var groupId = string.IsNullOrWhiteSpace(server.AccountId) ? null : server.AccountId.Trim();
        if (groupId is not null && !Manage2GroupIds.IsValid(groupId)) return null;

        // The Base64 of the UTF-8 "username:password" pair.
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}{CredentialSeparator}{password}"));
        return new Manage2Endpoint(encoded, groupId);
    }

    /// <summary>Builds the full address of one call.</summary>
    public Uri Resolve(string path, IEnumerable<KeyValuePair<string, string>> query)
    {
        // Path is expected without a leading slash; "a/b" becomes "/a/b". The query is replaced
        // whole.
        var builder = new UriBuilder(BaseAddress) { Path = $"/{path}", Query = Encode(query) };
        return builder.Uri;
    }

    /// <summary>
    /// Encodes arguments for a query string or an urlencoded body. A pair without a
    /// value is sent bare, the way the API takes a flag: <c>?ip</c>.
    /// </summary>
    public static string Encode(IEnumerable<KeyValuePair<string, string>> arguments) => string.Join(ArgumentSeparator,
        arguments.Select(pair => pair.Value.Length == 0 ? Uri.EscapeDataString(pair.Key) : $"{Uri.EscapeDataString(pair.Key)}{ValueSeparator}{Uri.EscapeDataString(pair.Value)}"));

    /// <summary>The credential, ready for the Authorization header this plugin sets.</summary>
    public AuthenticationHeaderValue Authorization() => new(BasicScheme, _credential);

    /// <summary>Keeps the key out of anything that ends up in a log.</summary>
    public override string ToString() => $"Manage2Endpoint {{ BaseAddress = {BaseAddress}, GroupId = {GroupId}, Credentials = *** }}";

    private static bool IsApiServer(PanelServerConnection server)
    {
        // The address is a constant, not configuration. A server whose Hostname says
        // otherwise was pointed somewhere else.
        return string.Equals(server.Hostname, Host, StringComparison.OrdinalIgnoreCase) && (!server.Port.HasValue || server.Port == Port);
    }

}
