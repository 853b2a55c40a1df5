using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain.Enums;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Infrastructure.Configuration;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Infrastructure;

/// <summary>
/// Carries <see cref="Manage2Call"/>s to manage2.cpanel.net and turns the answer
/// into a <see cref="Manage2Reply"/> or a failure.
///
/// <para>
/// The transport itself is shared: <see cref="PluginHttp" /> sends the request
/// within a deadline, reads the answer with a byte budget and raises one shared
/// exception shape this class translates back. The deadline is the budget for the
/// whole exchange, the body read included. A redirect is refused, and so is an
/// answer from any host other than the platform's. An answer larger than the
/// budget is an error, never delivered truncated: the JSON parser below cannot
/// tell it from a complete one.
/// </para>
/// </summary>
internal sealed class Manage2Sender(
    HttpClient http,
    Manage2Endpoint endpoint,
    ILogger logger,
    Manage2Limits limits,
    TimeProvider time)
{
    private const string JsonMediaType = "application/json";

    private const string FormMediaType = "application/x-www-form-urlencoded";

    private readonly HttpClient _client = http;
    private readonly PluginHttp _http = new(time);
    private readonly Manage2Endpoint _endpoint = endpoint;
    private readonly ILogger _logger = logger;
    private readonly Manage2Limits _limits = limits;

    /// <summary>Sends one call and returns the answer the reader works on.</summary>
    public async Task<Manage2Result<Manage2Reply>> SendAsync(Manage2Call call, CancellationToken ct)
    {
        // Disposed when SendAsync returns, whether the exchange succeeded or threw.
        using var message = BuildMessage(call);
        HttpResponseMessage response;
        try
        {
            // No answer exists yet, so a transport fault here is translated without a status.
            response = await _http.SendAsync(_client, message, _limits.Deadline, ct);
        }
        catch (PluginHttpException exception)
        {
            throw Translate(call, null, exception);
        }

        // The response is disposed on every path, including the throws from RequireApiAnswer and
        // Classify below.
        using (response)
        {
            try
            {
                // The status and the answering host are checked before the body is read.
                RequireApiAnswer(call, response);
                // The body is decoded as UTF-8 whatever charset the answer declares.
                var bytes = await _http.ReadBoundedAsync(response, _limits.MaxBodyBytes, _limits.Deadline, ct);
                return Classify(call, response,
                    Encoding.UTF8.GetString(bytes));
            }
            catch (PluginHttpException exception)
            {
                // An answer exists here, so a size or host refusal carries its status.
                throw Translate(call, response.StatusCode, exception);
            }
        }
    }

    /// <summary>Turns a transport fault into the plugin's exception.</summary>
    private static Manage2ApiException Translate(Manage2Call call, HttpStatusCode? status, PluginHttpException exception) => exception.Fault switch
    {
        PluginHttpFault.TooLarge => Refuse(call, status, "the answer is larger than the plugin reads"),
        PluginHttpFault.UnexpectedHost => Refuse(call, status, "the answer did not come from the platform's address"),
        PluginHttpFault.TimedOut => new Manage2ApiException(Manage2FailureKind.TimedOut, call.Operation, "the platform did not answer within the deadline"),
        PluginHttpFault.Unreachable => new Manage2ApiException(
            Manage2FailureKind.Unreachable, call.Operation, "the platform could not be reached"),
        _ => throw new InvalidOperationException("Unknown HTTP fault.")
    };

    /// <summary>
    /// The status is attached only when an answer arrived; a fault during the send has none to
    /// give.
    /// </summary>
    private static Manage2ApiException Refuse(Manage2Call call, HttpStatusCode? status, string problem) => status is { } known
        ? new Manage2ApiException(Manage2FailureKind.Unexpected, call.Operation, known, problem)
        : new Manage2ApiException(Manage2FailureKind.Unexpected, call.Operation, problem);

    /// <summary>
    /// Rejects an answer that cannot be from the platform's API before its body is
    /// read: a redirect, or an answer from another host.
    /// </summary>
    private void RequireApiAnswer(Manage2Call call, HttpResponseMessage response)
    {
        var code = response.StatusCode;
        // Any status from 300 to 399 inclusive is refused, and its body is never read.
        if (code >= HttpStatusCode.MultipleChoices && code < HttpStatusCode.BadRequest)
            throw new Manage2ApiException(
                Manage2FailureKind.Unexpected, call.Operation, response.StatusCode, "the platform answered with a redirect");
        // The answering host is compared with the fixed BaseAddress, not with anything from
        // configuration.
        PluginHttp.EnsureFinalHost(response, _endpoint.BaseAddress);
    }

    /// <summary>
    /// Decides what an answer that came back means. A 401 or 403 is a verdict, not
    /// an error, and an answer nobody asked for is an error rather than the bytes of
    /// whatever service answered it.
    /// </summary>
    private Manage2Result<Manage2Reply> Classify(Manage2Call call, HttpResponseMessage response, string text)
    {
        // Only a 2xx is parsed; its body must then be a JSON object.
        if (response.IsSuccessStatusCode)
            return Manage2Result<Manage2Reply>.Accept(Parse(call, response.StatusCode, text));

        // A refusal is returned to the caller rather than thrown, and only the operation and
        // status are logged, never the body.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            _logger.LogWarning("Manage2 {Operation} was refused (HTTP {Status}).",
                call.Operation, (int)response.StatusCode);
            return Manage2Result<Manage2Reply>.Fail(Manage2Failure.AccessDenied);
        }

        // Every other status throws, and the body that was read is not carried in the exception.
        throw new Manage2ApiException(
            KindOf(response.StatusCode), call.Operation, response.StatusCode, "unexpected answer");
    }

    /// <summary>
    /// 429 gives RateLimited, 500 and above gives ServerError, and anything else, such as 404,
    /// gives Unexpected.
    /// </summary>
    private static Manage2FailureKind KindOf(HttpStatusCode status) => status switch
    {
        HttpStatusCode.TooManyRequests => Manage2FailureKind.RateLimited,
        >= HttpStatusCode.InternalServerError => Manage2FailureKind.ServerError,
        _ => Manage2FailureKind.Unexpected
    };

    private static Manage2Reply Parse(Manage2Call call, HttpStatusCode status, string text)
    {
        try
        {
            // An empty body throws JsonException here and so is reported as "not JSON".
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new Manage2ApiException(Manage2FailureKind.Unexpected, call.Operation, status,
                    "the answer is not a JSON object");
            // The document is disposed at the end of the using block, so the root is cloned to
            // outlive it.
            return new Manage2Reply(document.RootElement.Clone());
        }
        catch (JsonException)
        {
            // The Manage2ApiException for a non-object root is not a JsonException, so it passes
            // through unchanged.
            throw new Manage2ApiException(Manage2FailureKind.Unexpected, call.Operation, status,
                "the answer is not JSON");
        }
    }

    private HttpRequestMessage BuildMessage(Manage2Call call)
    {
        // output=json is appended after the caller's parameters on every call; a caller's own
        // "output" would also be sent.
        var arguments = call.Parameters.Append(new KeyValuePair<string, string>(OutputArgument, JsonOutput)).ToList();
        var isGet = call.Method == HttpMethod.Get;
        // GET carries the arguments in the query; every other method gets an empty query and a
        // form body.
        var query = isGet ? arguments : [];

        var message = new HttpRequestMessage(call.Method, _endpoint.Resolve(call.Path, query));
        // Set on each message rather than on the shared HttpClient.
        message.Headers.Authorization = _endpoint.Authorization();
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaType));
        if (!isGet)
            message.Content = new StringContent(
                Manage2Endpoint.Encode(arguments), Encoding.UTF8, FormMediaType);
        return message;
    }
    private const string OutputArgument = "output";

    private const string JsonOutput = "json";
}
