using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Application.Interfaces;

/// <summary>The Manage2 calls the operation classes make; a failed call comes back as a result, not a throw.</summary>
internal interface IManage2Api
{
    /// <summary>Lists the reseller's packages.</summary>
    Task<Manage2Result<IReadOnlyList<Manage2Package>>> ListPackagesAsync(CancellationToken ct);

    /// <summary>Lists the reseller's groups.</summary>
    Task<Manage2Result<IReadOnlyList<Manage2Group>>> ListGroupsAsync(CancellationToken ct);

    /// <summary>Lists every licence held at an address, live and expired; none is an empty list.</summary>
    Task<Manage2Result<IReadOnlyList<Manage2Licence>>> FindByIpAsync(string ip, CancellationToken ct);

    /// <summary>Finds a licence by id: the live one, or with <paramref name="expired"/> the expired one.</summary>
    Task<Manage2Result<IReadOnlyList<Manage2Licence>>> FindByIdAsync(string licenceId, bool expired, CancellationToken ct);

    /// <summary>Orders a licence for an address and returns its id.</summary>
    Task<Manage2Result<string>> AddLicenceAsync(string ip, string packageId, string? notes, CancellationToken ct);

    /// <summary>Expires a live licence.</summary>
    Task<Manage2Result> ExpireLicenceAsync(string licenceId, CancellationToken ct);

    /// <summary>Moves the live licence of a package from one address to another.</summary>
    Task<Manage2Result> TransferLicenceAsync(string oldIp, string newIp, string packageId, CancellationToken ct);
}
