/*
 * Wraps each licence operation as a Manage2Call (a GET read or a POST change naming a page and
 * ordered pairs), passes it to a shared Manage2Sender, and turns the decoded JSON root into a
 * Manage2Result. A send that yields no reply becomes a failure carrying the sender's reason, or
 * Rejected when it gives none. A reply whose status does not report success becomes Rejected with
 * a warning naming only the operation. There are two exceptions: the IP lookup returns an empty
 * list instead, and the single-licence read throws. The group identifier is taken from the
 * endpoint once at construction and is used only when adding licences.
 */
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain.Enums;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Infrastructure.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Infrastructure;

/// <summary>Reads and changes Manage2 licences through the parts that accept an external caller.</summary>
internal sealed class Manage2ApiClient : IManage2Api
{
    private readonly Manage2Sender _sender;
    /// <summary>
    /// Null when the endpoint names no group; added licences then carry no groupid pair.
    /// </summary>
    private readonly string? _groupId;
    private readonly ILogger _logger;

    /// <summary>Initialises a new instance.</summary>
    public Manage2ApiClient(HttpClient http, Manage2Endpoint endpoint, TimeProvider time, ILogger logger, Manage2Limits limits)
    {
        // The sender receives the HTTP client, endpoint, limits and clock, so this class only
        // builds calls and reads replies.
        _sender = new Manage2Sender(http, endpoint, logger, limits, time);
        _groupId = endpoint.GroupId;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<Manage2Result<IReadOnlyList<Manage2Package>>> ListPackagesAsync(CancellationToken ct)
    {
        var call = Manage2Call.Read("list packages", "XMLpackageInfo.cgi", [Flag("expand")]);
        var sent = await _sender.SendAsync(call, ct);

        // A null Value means the send produced no decoded reply; otherwise the pattern binds reply
        // for the code below.
        if (sent.Value is not { } reply)
        {
            return Manage2Result<IReadOnlyList<Manage2Package>>.Fail(FailureOf(sent));
        }

        // The status is checked before reading, so a reply that reports failure becomes Rejected
        // rather than being parsed as packages.
        return Manage2WireReader.Succeeded(reply.Root)
            ? Manage2Result<IReadOnlyList<Manage2Package>>.Accept(Manage2WireReader.ReadPackages(call.Operation, reply.Root))
            : Rejected<IReadOnlyList<Manage2Package>>(call);
    }

    /// <inheritdoc />
    public async Task<Manage2Result<IReadOnlyList<Manage2Group>>> ListGroupsAsync(CancellationToken ct)
    {
        var call = Manage2Call.Read("list groups", "XMLgroupInfo.cgi", [Flag("expand")]);
        var sent = await _sender.SendAsync(call, ct);

        if (sent.Value is not { } reply)
        {
            return Manage2Result<IReadOnlyList<Manage2Group>>.Fail(FailureOf(sent));
        }

        return Manage2WireReader.Succeeded(reply.Root)
            ? Manage2Result<IReadOnlyList<Manage2Group>>.Accept(Manage2WireReader.ReadGroups(call.Operation, reply.Root))
            : Rejected<IReadOnlyList<Manage2Group>>(call);
    }

    /// <inheritdoc />
    public async Task<Manage2Result<IReadOnlyList<Manage2Licence>>> FindByIpAsync(string ip, CancellationToken ct)
    {
        var call = Manage2Call.Read("find licences", "XMLRawlookup.cgi", [Pair("ip", ip), Pair("all", "1")]);
        var sent = await _sender.SendAsync(call, ct);

        if (sent.Value is not { } reply)
        {
            return Manage2Result<IReadOnlyList<Manage2Licence>>.Fail(FailureOf(sent));
        }

        // A miss carries only status 0, so an empty list says nothing was found rather than that anything failed.
        return Manage2Result<IReadOnlyList<Manage2Licence>>.Accept(
            Manage2WireReader.Succeeded(reply.Root) ? Manage2WireReader.ReadLookup(call.Operation, reply.Root) : []);
    }

    /// <inheritdoc />
    public async Task<Manage2Result<IReadOnlyList<Manage2Licence>>> FindByIdAsync(string licenceId, bool expired, CancellationToken ct)
    {
        var parameters = new List<KeyValuePair<string, string>> { Pair("liscid", licenceId) };

        // Without the switch no expired pair is sent, so the request carries only liscid.
        if (expired)
        {
            parameters.Add(Pair("expired", "1"));
        }

        var call = Manage2Call.Read("get licence", "XMLlicenseInfo.cgi", parameters);
        var sent = await _sender.SendAsync(call, ct);

        if (sent.Value is not { } reply)
        {
            return Manage2Result<IReadOnlyList<Manage2Licence>>.Fail(FailureOf(sent));
        }

        // The reply is confirmed against the identifier asked for.
        var licences = Manage2WireReader.ReadInfo(call.Operation, RequireSucceeded(call, reply.Root))
            .Where(licence => string.Equals(licence.LicenceId, licenceId, StringComparison.Ordinal))
            // An expired record is marked from the switch asked.
            .Select(licence => expired ? licence with { Expired = true } : licence)
            .ToList();

        // Records whose LicenceId does not match the one asked for exactly (ordinal,
        // case-sensitive) were dropped, so the list may be empty; asking for "A1" discards an "a1"
        // record.
        return Manage2Result<IReadOnlyList<Manage2Licence>>.Accept(licences);
    }

    /// <inheritdoc />
    public async Task<Manage2Result<string>> AddLicenceAsync(string ip, string packageId, string? notes, CancellationToken ct)
    {
        // The force and dryrun pairs are both sent as 0. Null notes go as an empty string, so the
        // external_notes pair is always present.
        var parameters = new List<KeyValuePair<string, string>>
        {
            Pair("ip", ip),
            Pair("packageid", packageId),
            Pair("external_notes", notes ?? string.Empty),
            Pair("force", "0"),
            Pair("dryrun", "0"),
        };

        // A configured group places the licence in that group at creation.
        if (_groupId is not null)
        {
            parameters.Add(Pair("groupid", _groupId));
        }

        var call = Manage2Call.Change("add licence", "XMLlicenseAdd.cgi", parameters);
        var sent = await _sender.SendAsync(call, ct);

        if (sent.Value is not { } reply)
        {
            return Manage2Result<string>.Fail(FailureOf(sent));
        }

        // On success, the new licence identifier read from the reply becomes the result value.
        return Manage2WireReader.Succeeded(reply.Root)
            ? Manage2Result<string>.Accept(Manage2WireReader.ReadAddedLicenceId(call.Operation, reply.Root))
            : Rejected<string>(call);
    }

    /// <inheritdoc />
    public async Task<Manage2Result> ExpireLicenceAsync(string licenceId, CancellationToken ct)
    {
        // The reason text and expcode are fixed here, so callers cannot supply their own.
        var call = Manage2Call.Change(
            "expire licence",
            "XMLlicenseExpire.cgi",
            [
                Pair("liscid", licenceId),
                Pair("reason", "Normal Cancellation - No Security Risk."),
                Pair("expcode", "normal"),
            ]);

        var sent = await _sender.SendAsync(call, ct);

        if (sent.Value is not { } reply)
        {
            return Manage2Result.Fail(FailureOf(sent));
        }

        // Only the flag is read; the message is not logged.
        if (Manage2WireReader.Expired(reply.Root))
        {
            // Success for this call is judged by the Expired flag, not by Succeeded as in the
            // other operations.
            return Manage2Result.Accept();
        }

        // Rejected<T> only builds generic results, so this non-generic failure is logged and built
        // inline with the same wording.
        _logger.LogWarning("Manage2 {Operation} was not carried out.", call.Operation);
        return Manage2Result.Fail(Manage2Failure.Rejected);
    }

    /// <inheritdoc />
    public async Task<Manage2Result> TransferLicenceAsync(string oldIp, string newIp, string packageId, CancellationToken ct)
    {
        // Both addresses and the package are sent; force and dryrun are 0, as in AddLicenceAsync.
        var call = Manage2Call.Change(
            "transfer licence",
            "XMLtransfer.cgi",
            [
                Pair("oldip", oldIp),
                Pair("newip", newIp),
                Pair("packageid", packageId),
                Pair("force", "0"),
                Pair("dryrun", "0"),
            ]);

        var sent = await _sender.SendAsync(call, ct);

        if (sent.Value is not { } reply)
        {
            return Manage2Result.Fail(FailureOf(sent));
        }

        if (Manage2WireReader.Succeeded(reply.Root))
        {
            return Manage2Result.Accept();
        }

        // The wording differs from the other rejections, but the result is the same Rejected
        // failure.
        _logger.LogWarning("Manage2 {Operation} did not report success.", call.Operation);
        return Manage2Result.Fail(Manage2Failure.Rejected);
    }

    private static KeyValuePair<string, string> Pair(string name, string value) => new(name, value);

    /// <summary>
    /// A flag is sent as a name with an empty value, so expand carries nothing after it.
    /// </summary>
    private static KeyValuePair<string, string> Flag(string name) => new(name, string.Empty);

    /// <summary>
    /// A failed send may carry no reason; Rejected is used then, so a failed result built here
    /// always holds a concrete failure.
    /// </summary>
    private static Manage2Failure FailureOf<T>(Manage2Result<T> sent)
        where T : class => sent.Failure ?? Manage2Failure.Rejected;

    /// <summary>
    /// This is an instance method because it logs. Only the operation name is logged, never the
    /// reply content.
    /// </summary>
    private Manage2Result<T> Rejected<T>(Manage2Call call)
        where T : class
    {
        _logger.LogWarning("Manage2 {Operation} was not carried out.", call.Operation);

        return Manage2Result<T>.Fail(Manage2Failure.Rejected);
    }

    /// <summary>
    /// Used only by FindByIdAsync. There, unlike the other reads, a reply without success throws
    /// Manage2ApiException of kind Unexpected instead of returning a failed result.
    /// </summary>
    private static JsonElement RequireSucceeded(Manage2Call call, JsonElement root) => Manage2WireReader.Succeeded(root)
        ? root
        : throw new Manage2ApiException(Manage2FailureKind.Unexpected, call.Operation, "the platform did not report success for a read");
}
