// Stands in for the Hostpanel plug-in SDK, which no registry serves: the bounded HTTP exchange it lends plug-ins.
using System.Net.Http;
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>Sends within a deadline and reads an answer within a byte budget, on the given clock.</summary>
public sealed class PluginHttp(TimeProvider time)
{
    private const int ChunkBytes = 81920;

    public Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, TimeSpan deadline, CancellationToken ct) =>
        WithinAsync(deadline, ct, token => client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token));

    /// <summary>The body's bytes; more than <paramref name="maxBytes"/> is TooLarge, never a cut body.</summary>
    public Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maxBytes, TimeSpan deadline, CancellationToken ct)
    {
        if (response.Content.Headers.ContentLength > maxBytes)
        {
            throw new PluginHttpException(PluginHttpFault.TooLarge);
        }

        return WithinAsync(deadline, ct, async token =>
        {
            await using var stream = await response.Content.ReadAsStreamAsync(token);
            using var body = new MemoryStream();
            var buffer = new byte[ChunkBytes];
            int read;
            while ((read = await stream.ReadAsync(buffer, token)) > 0)
            {
                if (body.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.TooLarge);
                }

                body.Write(buffer, 0, read);
            }

            return body.ToArray();
        });
    }

    /// <summary>Refuses an answer to a request whose final URI is not at the expected scheme, host and port.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri expected)
    {
        var answered = response.RequestMessage?.RequestUri;
        if (answered is not { IsAbsoluteUri: true }
            || Uri.Compare(answered, expected, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
        {
            throw new PluginHttpException(PluginHttpFault.UnexpectedHost);
        }
    }

    /// <summary>The caller's own cancellation passes through as it is; the deadline's becomes TimedOut.</summary>
    private async Task<T> WithinAsync<T>(TimeSpan deadline, CancellationToken ct, Func<CancellationToken, Task<T>> work)
    {
        using var timeout = new CancellationTokenSource(deadline, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        try
        {
            return await work(linked.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.TimedOut);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            throw new PluginHttpException(PluginHttpFault.Unreachable);
        }
    }
}

public sealed class PluginHttpException(PluginHttpFault fault) : Exception($"The HTTP exchange failed: {fault}.")
{
    public PluginHttpFault Fault { get; } = fault;
}
