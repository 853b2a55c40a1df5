/*
 * Cancels a Manage2 licence by expiring it, reporting AlreadyDone whenever the licence is blank or
 * no longer found among unexpired licences. A failed expire call other than AccessDenied is
 * followed by a second lookup, since the licence may have been expired anyway.
 */
using System.Collections.Generic;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Application;

internal sealed class Manage2CancelOperations
{
    private readonly ILogger _logger;

    public Manage2CancelOperations(ILogger logger)
    {
        _logger = logger;
    }

    public async Task<PanelActionResult> CancelAsync(IManage2Api api, string licenceId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(licenceId))
        {
            return PanelActionResult.AlreadyDone();
        }

        var inspected = await api.FindByIdAsync(licenceId, expired: false, ct);
        var candidates = inspected.Value;
        // A null list means the lookup itself failed, unlike an empty list, which means no active
        // licence matches.
        if (candidates is null)
        {
            return PanelActionResult.Refused(Manage2LicenceMapper.ReasonOf(inspected.Failure));
        }

        if (candidates.Count == 0)
        {
            return PanelActionResult.AlreadyDone();
        }

        var expired = await api.ExpireLicenceAsync(licenceId, ct);
        if (expired.Succeeded)
        {
            return PanelActionResult.Done();
        }

        // AccessDenied is reported as an authentication failure directly; any other failure is
        // checked again before answering.
        return expired.Failure == Manage2Failure.AccessDenied
            ? PanelActionResult.Refused(PanelRefusalReason.AuthenticationFailed)
            : await SettleAsync(api, licenceId, ct);
    }

    private async Task<PanelActionResult> SettleAsync(IManage2Api api, string licenceId, CancellationToken ct)
    {
        var confirmed = await api.FindByIdAsync(licenceId, expired: false, ct);
        // Only a successful lookup with zero active matches counts as done; a failed lookup or a
        // still-listed licence yields AmbiguousOutcome.
        if (confirmed.Value is { Count: 0 })
        {
            return PanelActionResult.AlreadyDone();
        }

        _logger.LogWarning("The licence was not expired by Manage2 and is still active.");
        return PanelActionResult.Refused(PanelRefusalReason.AmbiguousOutcome);
    }
}
