/*
 * Drives Manage2ApiClient through a handler that returns a scripted answer, to check how each
 * unusable answer is classified. Refused credentials come back as an AccessDenied result, while
 * redirects, throttling, server errors, bodies that are not a JSON object or are too large,
 * answers from another host and unreachable servers throw Manage2ApiException with a kind and a
 * message naming the problem.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain.Enums;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Infrastructure;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Tests;

/// <summary>What the sender makes of answers that no working Manage2 gives.</summary>
public class SenderTests
{
    /// <summary>
    /// Returns whatever the scripted function builds for each request, with no network involved.
    /// </summary>
    private sealed class Answer(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => Task.FromResult(answer(request));
    }

    /// <summary>
    /// The second limit is 64 so that the "too large" body, 64 padding characters plus its JSON,
    /// exceeds it; the endpoint comes from JobTests.Server.
    /// </summary>
    private static Manage2ApiClient Client(Func<HttpRequestMessage, HttpResponseMessage> answer) => new(
        new HttpClient(new Answer(answer)), Manage2Endpoint.TryCreate(JobTests.Server)!, TimeProvider.System,
        NullLogger.Instance, new Manage2Limits(TimeSpan.FromSeconds(5), 64));

    /// <summary>
    /// RequestMessage is set from the request sent, since the client checks where an answer came
    /// from; the "other host" row sets a different one.
    /// </summary>
    private static HttpResponseMessage Respond(HttpRequestMessage request, HttpStatusCode status, string body) =>
        new(status) { RequestMessage = request, Content = new StringContent(body, Encoding.UTF8) };

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized)]
    [InlineData(HttpStatusCode.Forbidden)]
    public async Task RefusedCredentialsAreAnAccessDeniedResult(HttpStatusCode status)
    {
        // Both 401 and 403 give a result carrying AccessDenied, not an exception.
        var listed = await Client(request => Respond(request, status, "denied")).ListGroupsAsync(default);

        Assert.Equal(Manage2Failure.AccessDenied, listed.Failure);
    }

    [Theory]
    [InlineData("redirect", Manage2FailureKind.Unexpected, "redirect")]
    [InlineData("rate limit", Manage2FailureKind.RateLimited, "HTTP 429")]
    [InlineData("server error", Manage2FailureKind.ServerError, "HTTP 500")]
    [InlineData("not JSON", Manage2FailureKind.Unexpected, "not JSON")]
    [InlineData("not an object", Manage2FailureKind.Unexpected, "not a JSON object")]
    [InlineData("too large", Manage2FailureKind.Unexpected, "larger than the plugin reads")]
    [InlineData("other host", Manage2FailureKind.Unexpected, "did not come from the platform's address")]
    [InlineData("no connection", Manage2FailureKind.Unreachable, "could not be reached")]
    public async Task AnAnswerThePluginCannotUseThrows(string answer, Manage2FailureKind kind, string problem)
    {
        // The redirect body throws on any read, so the redirect must be classified from its status
        // alone; the last arm throws HttpRequestException, which the client reports as
        // Unreachable.
        var client = Client(request => answer switch
        {
            "redirect" => new HttpResponseMessage(HttpStatusCode.Found) { RequestMessage = request, Content = new StreamContent(new UnreadableStream()) },
            "rate limit" => Respond(request, HttpStatusCode.TooManyRequests, "{}"),
            "server error" => Respond(request, HttpStatusCode.InternalServerError, "{}"),
            "not JSON" => Respond(request, HttpStatusCode.OK, "<html>"),
            "not an object" => Respond(request, HttpStatusCode.OK, "[1]"),
            "too large" => Respond(request, HttpStatusCode.OK, $"{{\"status\": 1, \"pad\": \"{new string('x', 64)}\"}}"),
            "other host" => Respond(new HttpRequestMessage(HttpMethod.Get, "https://manage2.example.net/XMLgroupInfo.cgi"), HttpStatusCode.OK, "{}"),
            _ => throw new HttpRequestException("connection refused")
        });

        var thrown = await Assert.ThrowsAsync<Manage2ApiException>(() => client.ListGroupsAsync(default));

        Assert.Equal(kind, thrown.Kind);
        // Only a fragment of the message is checked, so the wording around it may change.
        Assert.Contains(problem, thrown.Message);
    }

    /// <summary>A body that fails any read, so a path that reads it cannot pass.</summary>
    private sealed class UnreadableStream : MemoryStream
    {
        /// <summary>
        /// Both the array read here and the Memory-based asynchronous read below throw.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => throw new InvalidOperationException("The body was read.");

        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) => throw new InvalidOperationException("The body was read.");
    }
}
