/*
 * Issues and rebinds IPv4-bound licences through an IManage2Api, returning licence details or a
 * panel refusal reason. Issuing first looks up the address. If a licence is live there, Resolve
 * accepts it as already done only when its package and notes match. Otherwise a new licence is
 * added, and an add that fails for any reason other than access denial goes to DiagnoseAsync,
 * which reads the address and package list again to choose a reason. Rebinding reads the licence
 * by its provisioning reference. If that returns nothing, FindEarlierMoveAsync checks whether a
 * matching licence already sits at the new address; otherwise MoveAsync transfers the licence and
 * reads the new address back to confirm it. Notes built from the context reference are what mark a
 * licence as this request's own.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Licences;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain.Enums;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain.Exceptions;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Sockets;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Application;

internal sealed class Manage2IssueOperations
{
    private readonly ILogger _logger;

    public Manage2IssueOperations(ILogger logger)
    {
        _logger = logger;
    }

    public async Task<ValueResult<LicenceDetails, PanelRefusalReason>> IssueAsync(
        IManage2Api api, LicenceIssueContext context, CancellationToken ct)
    {
        // Only IPv4 bindings go further, so anything else is refused before any API call is made.
        if (!TryReadIpv4(context.Binding, out var ip))
        {
            return Refuse(PanelRefusalReason.UnsupportedAddressKind);
        }

        var notes = Manage2Notes.For(context.Reference);
        // A null Value means the lookup itself failed, unlike an empty list, which means no
        // licences at the address; Failure then picks the refusal.
        var found = await api.FindByIpAsync(ip, ct);
        var held = found.Value;
        if (held is null)
        {
            return Refuse(Manage2LicenceMapper.ReasonOf(found.Failure));
        }

        // Any live licence on the address blocks a fresh order, and Resolve decides whether it is
        // this request's own licence or a different one.
        if (held.Any(licence => !licence.Expired))
        {
            return Resolve(held, context.ProductId, notes);
        }

        var added = await api.AddLicenceAsync(ip, context.ProductId, notes, ct);
        var licenceId = added.Value;
        if (licenceId is not null)
        {
            // The result is built locally from the order's inputs rather than read back, so
            // Expired is false and there is no term end.
            var issued = new Manage2Licence(licenceId, ip, context.ProductId, false, notes, null);
            return ValueResult<LicenceDetails, PanelRefusalReason>.Done(Manage2LicenceMapper.ToDetails(issued));
        }

        // Access denial is reported directly; any other outcome, including a null id with no
        // Failure set, is diagnosed by reading state again.
        return added.Failure == Manage2Failure.AccessDenied
            ? Refuse(PanelRefusalReason.AuthenticationFailed)
            : await DiagnoseAsync(api, context, notes, ct);
    }

    public async Task<ValueResult<LicenceDetails, PanelRefusalReason>> RebindAsync(
        IManage2Api api, LicenceRebindContext context, CancellationToken ct)
    {
        if (!TryReadIpv4(context.Binding, out var ip))
        {
            return Refuse(PanelRefusalReason.UnsupportedAddressKind);
        }

        // Without a provisioning reference there is nothing to look up, so the result is NotFound
        // rather than a refusal.
        if (string.IsNullOrWhiteSpace(context.Service.ProvisioningRef))
        {
            return ValueResult<LicenceDetails, PanelRefusalReason>.NotFound();
        }

        // The false flag is the non-expired read that GetAsync also makes first, so an expired
        // licence is not found here.
        var found = await api.FindByIdAsync(context.Service.ProvisioningRef, false, ct);
        var held = found.Value;
        if (held is null)
        {
            return Refuse(Manage2LicenceMapper.ReasonOf(found.Failure));
        }

        // An empty read is passed to FindEarlierMoveAsync, which treats a matching licence already
        // at the new address as done; otherwise only the first licence returned is moved.
        return held.Count == 0
            ? await FindEarlierMoveAsync(api, context, ct)
            : await MoveAsync(api, context, held[0], ct);
    }

    /// <summary>
    /// Succeeds only for an Ip-kind binding whose value reparses to an equal binding and is IPv4;
    /// an IPv6 value, for example, fails the AddressFamily check, and ip stays empty whenever false
    /// is returned.
    /// </summary>
    internal static bool TryReadIpv4(LicenceBinding binding, out string ip)
    {
        ip = string.Empty;
        if (binding.Kind != LicenceBindingKind.Ip
            || !LicenceBinding.TryParse(binding.Value, out var parsed)
            || parsed != binding
            || !IPAddress.TryParse(parsed.Value, out var address)
            || address.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        ip = parsed.Value;
        return true;
    }

    private static ValueResult<LicenceDetails, PanelRefusalReason> Refuse(PanelRefusalReason reason) =>
        ValueResult<LicenceDetails, PanelRefusalReason>.Refused(reason);

    private static ValueResult<LicenceDetails, PanelRefusalReason> Resolve(
        IReadOnlyList<Manage2Licence> held, string productId, string notes)
    {
        // A live licence counts as this request's own only if the package matches under Same and
        // the notes match ordinally.
        var current = held.FirstOrDefault(licence =>
            !licence.Expired
            && Manage2PackageIds.Same(licence.PackageId, productId)
            && string.Equals(licence.Notes, notes, StringComparison.Ordinal));
        // The record is copied with productId as its package id, so the details carry the
        // requested form of the id rather than the form Same matched.
        return current is not null
            ? ValueResult<LicenceDetails, PanelRefusalReason>.AlreadyDone(
                Manage2LicenceMapper.ToDetails(current with { PackageId = productId }))
            : Refuse(PanelRefusalReason.Unresolved);
    }

    /// <summary>
    /// Runs after a failed add: a live licence now at the address is judged by Resolve; otherwise
    /// the package list decides between ProductUnavailable and Unexpected.
    /// </summary>
    private async Task<ValueResult<LicenceDetails, PanelRefusalReason>> DiagnoseAsync(
        IManage2Api api, LicenceIssueContext context, string notes, CancellationToken ct)
    {
        _logger.LogWarning("The licence order was not carried out by Manage2.");
        // A failed lookup here gives null, which is not refused but falls through to the package
        // check.
        var held = (await api.FindByIpAsync(context.Binding.Value, ct)).Value;
        if (held is not null && held.Any(licence => !licence.Expired))
        {
            return Resolve(held, context.ProductId, notes);
        }

        var packages = (await api.ListPackagesAsync(ct)).Value;
        // ProductUnavailable is chosen only when the list was read and no sold package matches; a
        // failed list read gives Unexpected.
        return packages is not null && !packages.Any(package =>
                Manage2Packages.IsSold(package) && Manage2PackageIds.Same(package.Id, context.ProductId))
            ? Refuse(PanelRefusalReason.ProductUnavailable)
            : Refuse(PanelRefusalReason.Unexpected);
    }

    private async Task<ValueResult<LicenceDetails, PanelRefusalReason>> MoveAsync(
        IManage2Api api, LicenceRebindContext context, Manage2Licence licence, CancellationToken ct)
    {
        // A licence already bound to the target address needs no move and is reported as
        // AlreadyDone.
        if (Manage2LicenceMapper.IsBoundTo(licence, context.Binding))
        {
            return ValueResult<LicenceDetails, PanelRefusalReason>.AlreadyDone(Manage2LicenceMapper.ToDetails(licence));
        }

        var found = await api.FindByIpAsync(context.Binding.Value, ct);
        var held = found.Value;
        if (held is null)
        {
            return Refuse(Manage2LicenceMapper.ReasonOf(found.Failure));
        }

        // Any live licence at the target, even one with the same package, stops the move as
        // Unresolved.
        if (held.Any(other => !other.Expired))
        {
            return Refuse(PanelRefusalReason.Unresolved);
        }

        // Only AccessDenied from the transfer is acted on; every other outcome is judged by
        // reading the target address afterwards.
        var moved = await api.TransferLicenceAsync(licence.Ip, context.Binding.Value, licence.PackageId, ct);
        if (moved.Failure == Manage2Failure.AccessDenied)
        {
            return Refuse(PanelRefusalReason.AuthenticationFailed);
        }

        // A failed read-back and the absence of a live licence with the same package both end as
        // Unexpected.
        var after = (await api.FindByIpAsync(context.Binding.Value, ct)).Value;
        var shifted = after?.FirstOrDefault(other =>
            !other.Expired && Manage2PackageIds.Same(other.PackageId, licence.PackageId));
        if (shifted is null)
        {
            _logger.LogWarning("The licence move did not show at the new address.");
            return Refuse(PanelRefusalReason.Unexpected);
        }

        return ValueResult<LicenceDetails, PanelRefusalReason>.Done(Manage2LicenceMapper.ToDetails(shifted));
    }

    private static async Task<ValueResult<LicenceDetails, PanelRefusalReason>> FindEarlierMoveAsync(
        IManage2Api api, LicenceRebindContext context, CancellationToken ct)
    {
        // The match uses this context's product id and notes, because the provisioning reference
        // no longer finds the licence.
        var notes = Manage2Notes.For(context.Reference);
        var found = await api.FindByIpAsync(context.Binding.Value, ct);
        var held = found.Value;
        if (held is null)
        {
            return Refuse(Manage2LicenceMapper.ReasonOf(found.Failure));
        }

        var current = held.FirstOrDefault(licence =>
            !licence.Expired
            && Manage2PackageIds.Same(licence.PackageId, context.ProductId)
            && string.Equals(licence.Notes, notes, StringComparison.Ordinal));
        return current is null
            ? ValueResult<LicenceDetails, PanelRefusalReason>.NotFound()
            : ValueResult<LicenceDetails, PanelRefusalReason>.AlreadyDone(Manage2LicenceMapper.ToDetails(current with
            {
                PackageId = context.ProductId
            }));
    }
}
