/*
 * Provides read-only panel operations over IManage2Api: listing sellable products, fetching one
 * licence by id, and testing the connection and reseller group. The first two turn a null Value
 * into a refusal through Manage2LicenceMapper.ReasonOf, while an empty result means nothing was
 * found. The connection test instead maps outcomes onto PanelConnectionOutcome values.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Licences;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain.Enums;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Application;

internal sealed class Manage2ReadOperations
{
    public async Task<ValueResult<IReadOnlyList<LicenceProduct>, PanelRefusalReason>> ListProductsAsync(
        IManage2Api api, CancellationToken ct)
    {
        var listed = await api.ListPackagesAsync(ct);
        var packages = listed.Value;
        if (packages is null)
        {
            return ValueResult<IReadOnlyList<LicenceProduct>, PanelRefusalReason>.Refused(
                Manage2LicenceMapper.ReasonOf(listed.Failure));
        }

        // Every product is offered with IP binding only, in line with issuing, which accepts only
        // IPv4 bindings.
        IReadOnlyList<LicenceBindingKind> bindings = [LicenceBindingKind.Ip];
        // Only sold packages are kept, and entries sharing an ordinally equal id collapse into one
        // product named after the first; two sold entries with id X, for example, give a single
        // product X.
        return ValueResult<IReadOnlyList<LicenceProduct>, PanelRefusalReason>.Done(packages
            .Where(Manage2Packages.IsSold)
            .GroupBy(package => package.Id, StringComparer.Ordinal)
            .Select(group => new LicenceProduct(group.Key, group.First().Name, bindings))
            .ToList());
    }

    public async Task<ValueResult<LicenceDetails, PanelRefusalReason>> GetAsync(
        IManage2Api api, string licenceId, CancellationToken ct)
    {
        // A blank id returns NotFound without calling the API.
        if (string.IsNullOrWhiteSpace(licenceId))
        {
            return ValueResult<LicenceDetails, PanelRefusalReason>.NotFound();
        }

        // Non-expired licences are read first, then expired ones, so a stopped licence still resolves to its details.
        foreach (var expired in new[] { false, true })
        {
            var read = await api.FindByIdAsync(licenceId, expired, ct);
            var licences = read.Value;
            if (licences is null)
            {
                // A failed read on either pass refuses at once, without trying the expired pass.
                return ValueResult<LicenceDetails, PanelRefusalReason>.Refused(Manage2LicenceMapper.ReasonOf(read.Failure));
            }

            if (licences.Count > 0)
            {
                // Only the first licence of a read is used.
                return ValueResult<LicenceDetails, PanelRefusalReason>.Done(Manage2LicenceMapper.ToDetails(licences[0]));
            }
        }

        return ValueResult<LicenceDetails, PanelRefusalReason>.NotFound();
    }

    public async Task<PanelConnectionTestResult> TestConnectionAsync(
        IManage2Api api, string? groupId, CancellationToken ct)
    {
        try
        {
            var listed = await api.ListGroupsAsync(ct);
            var groups = listed.Value;
            if (groups is null)
            {
                // Any failed group read, whatever its Failure, is reported as an authentication
                // failure.
                return PanelConnectionTestResult.Failed(PanelConnectionOutcome.AuthenticationFailed);
            }

            // A null groupId skips the reseller check; otherwise the id must match a listed group,
            // ignoring case.
            return groupId is not null && !groups.Any(group =>
                string.Equals(group.Id, groupId, StringComparison.OrdinalIgnoreCase))
                ? PanelConnectionTestResult.Failed(PanelConnectionOutcome.UnknownReseller)
                : PanelConnectionTestResult.Connected();
        }
        catch (Manage2ApiException)
        {
            // A Manage2ApiException thrown by the call is reported as Unreachable, which keeps it
            // apart from a null result above.
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.Unreachable);
        }
    }
}
