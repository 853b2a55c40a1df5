using System.Net.Http;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Infrastructure;

/// <summary>One Manage2 operation: the method it is sent with, the page that serves it, and the ordered name/value pairs it carries.</summary>
/// <param name="Method">The method the operation is sent with.</param>
/// <param name="Operation">The platform's own operation class, used for diagnostics.</param>
/// <param name="Path">The page the operation is served by.</param>
/// <param name="Parameters">The name/value pairs in the order they are sent.</param>
internal sealed record Manage2Call(HttpMethod Method, string Operation, string Path, IReadOnlyList<KeyValuePair<string, string>> Parameters)
{
    /// <summary>Builds a read, sent with GET.</summary>
    /// <param name="operation">The platform's own operation class.</param>
    /// <param name="path">The page the read is served by.</param>
    /// <param name="parameters">The pairs in the order they are sent.</param>
    /// <returns>The call.</returns>
    public static Manage2Call Read(string operation, string path, IReadOnlyList<KeyValuePair<string, string>> parameters) =>
        new(HttpMethod.Get, operation, path, parameters);

    /// <summary>Builds a change, sent with POST.</summary>
    /// <param name="operation">The platform's own operation class.</param>
    /// <param name="path">The page the change is served by.</param>
    /// <param name="parameters">The pairs in the order they are sent.</param>
    /// <returns>The call.</returns>
    public static Manage2Call Change(string operation, string path, IReadOnlyList<KeyValuePair<string, string>> parameters) =>
        new(HttpMethod.Post, operation, path, parameters);
}
