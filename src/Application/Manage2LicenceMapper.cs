/*
 * Converts Manage2Licence records into the panel's LicenceDetails and maps Manage2 failures onto
 * panel refusal reasons, for use by the issue and read operations.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Licences;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain.Enums;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Application;

internal static class Manage2LicenceMapper
{
    private const string Operation = "read licence";

    public static LicenceDetails ToDetails(Manage2Licence licence)
    {
        ArgumentNullException.ThrowIfNull(licence);

        // The binding is the billable address, so a value that is not a public address is refused here rather than
        // carried forward into billing.
        if (!LicenceBinding.TryParse(licence.Ip, out var binding))
        {
            throw new Manage2ApiException(Manage2FailureKind.Unexpected, Operation,
                "the licence is bound to an address that is not a public IP address");
        }

        // An expired licence maps to Stopped and any other to Active, while the term end becomes
        // ExpiresAt.
        return new LicenceDetails(licence.LicenceId, licence.PackageId, binding,
            licence.Expired ? LicenceStatus.Stopped : LicenceStatus.Active)
        {
            ExpiresAt = licence.TermEnds
        };
    }

    public static bool IsBoundTo(Manage2Licence licence, LicenceBinding binding)
    {
        ArgumentNullException.ThrowIfNull(licence);
        ArgumentNullException.ThrowIfNull(binding);
        // An address that does not parse never counts as bound, so MoveAsync goes on to the
        // transfer path.
        return LicenceBinding.TryParse(licence.Ip, out var bound) && bound == binding;
    }

    /// <summary>
    /// Only AccessDenied is singled out; every other failure, and a null failure, becomes
    /// Unexpected.
    /// </summary>
    public static PanelRefusalReason ReasonOf(Manage2Failure? failure) =>
        failure == Manage2Failure.AccessDenied
            ? PanelRefusalReason.AuthenticationFailed
            : PanelRefusalReason.Unexpected;
}
