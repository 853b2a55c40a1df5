/*
 * Runs each plug-in call end to end through CpanelLicenseProvisioningProvider against the
 * in-memory Manage2 server that WebApplicationFactory hosts, so requests and credentials go
 * through server code but nothing leaves the process. Each test gets a new class instance and so a
 * new server with no licences; the helpers issue a licence first and later calls act on it. Server
 * and Ip are also used by the other test classes.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Licences;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Application;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Infrastructure;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Tests;

/// <summary>Each job through the provider as the host joins it, against a fresh Manage2 stand-in.</summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// These values must form an endpoint under the rules RuleTests checks; the G200 and
    /// wrong-password cases below rely on this account and password being the ones the server
    /// accepts.
    /// </summary>
    public static readonly PanelServerConnection Server = new()
    {
        Hostname = "manage2.cpanel.net", Port = 443, UseSsl = true, Username = "reseller", Password = "stand-in-password", AccountId = "G100"
    };

    /// <summary>
    /// Hands the provider the factory's in-memory client, so requests reach the server without
    /// sockets or TLS.
    /// </summary>
    private sealed class StandInTransport(WebApplicationFactory<Program> manage2) : IPanelTransport
    {
        public HttpClient CreateClient() => manage2.Server.CreateClient();
    }

    /// <summary>
    /// xUnit builds a new instance per test, so each test starts with a fresh server and no
    /// licences; Dispose below shuts it down.
    /// </summary>
    private readonly WebApplicationFactory<Program> _manage2 = new();
    private readonly ILicenceProviderPlugin _plugin;

    /// <summary>
    /// An empty configuration leaves the provider on its own defaults.
    /// </summary>
    public JobTests() => _plugin = new CpanelLicenseProvisioningProvider(
        new ConfigurationBuilder().Build(), NullLogger<CpanelLicenseProvisioningProvider>.Instance, new StandInTransport(_manage2));

    public void Dispose() => _manage2.Dispose();

    internal static LicenceBinding Ip(string text) => LicenceBinding.TryParse(text, out var binding) ? binding : throw new ArgumentException(text);

    /// <summary>
    /// Defaults to product 1001 and reference svc-1; tests change one argument to reach a specific
    /// rule.
    /// </summary>
    private Task<ValueResult<LicenceDetails, PanelRefusalReason>> IssueAsync(string ip, string product = "1001", string reference = "svc-1") =>
        _plugin.IssueLicenceAsync(new(Server, Ip(ip), product, reference), default);

    /// <summary>
    /// Dereferences Value, so a failed issue surfaces as a NullReferenceException in the test that
    /// needed the id.
    /// </summary>
    private async Task<string> IssuedIdAsync(string ip) => (await IssueAsync(ip)).Value!.LicenceId;

    [Fact]
    public async Task ProductsAreTheSoldCpanelPackagesOnceEachForIpBinding()
    {
        var products = (await _plugin.ListLicenceProductsAsync(new(Server), default)).Value!;

        // The expected list is exact and ordered: an extra, missing or reordered product fails,
        // and each product may bind by IP only.
        Assert.Equal(["1001", "1002"], products.Select(product => product.Id));
        Assert.All(products, product => Assert.Equal([LicenceBindingKind.Ip], product.Bindings));
    }

    [Fact]
    public async Task IssueOrdersReusesOrRefuses()
    {
        var issued = await IssueAsync("203.0.113.5");
        Assert.Equal(PanelOutcome.Done, issued.Outcome);
        // A new licence comes back Active on the requested address and product, with whatever id
        // the server assigned.
        Assert.Equal(new LicenceDetails(issued.Value!.LicenceId, "1001", Ip("203.0.113.5"), LicenceStatus.Active), issued.Value);

        var again = await IssueAsync("203.0.113.5");
        // Issuing again for the same address and reference is idempotent: AlreadyDone with the
        // first licence's id. Then a different reference on the held address is Unresolved, an
        // IPv6 address is UnsupportedAddressKind, and an unsold product is ProductUnavailable.
        Assert.Equal((PanelOutcome.AlreadyDone, issued.Value.LicenceId), (again.Outcome, again.Value!.LicenceId));
        Assert.Equal(PanelRefusalReason.Unresolved, (await IssueAsync("203.0.113.5", reference: "svc-2")).Reason);
        Assert.Equal(PanelRefusalReason.UnsupportedAddressKind, (await IssueAsync("2001:db8::5")).Reason);
        Assert.Equal(PanelRefusalReason.ProductUnavailable, (await IssueAsync("203.0.113.9", product: "1003")).Reason);
    }

    [Fact]
    public async Task AnOrderWithoutNotesIsAdded()
    {
        // Calls the API client directly with null notes, past the provider, to show an order
        // without notes is still accepted.
        var client = new Manage2ApiClient(_manage2.CreateClient(), Manage2Endpoint.TryCreate(Server)!, TimeProvider.System, NullLogger.Instance, Manage2Limits.Default);

        Assert.NotNull((await client.AddLicenceAsync("203.0.113.8", "1001", null, default)).Value);
    }

    [Fact]
    public async Task GetReadsLiveThenExpiredLicences()
    {
        var id = await IssuedIdAsync("203.0.113.5");
        Task<ValueResult<LicenceDetails, PanelRefusalReason>> Get(string licenceId) => _plugin.GetLicenceAsync(new(Server, new(licenceId)), default);

        Assert.Equal(LicenceStatus.Active, (await Get(id)).Value!.Status);
        await _plugin.CancelLicenceAsync(new(Server, new(id)), default);
        // A cancelled licence still reads, now as Stopped, so a get also finds expired licences;
        // Get runs twice because the tuple needs both parts.
        Assert.Equal((PanelOutcome.Done, LicenceStatus.Stopped), ((await Get(id)).Outcome, (await Get(id)).Value!.Status));
        // A blank id and an id the server never issued both give NotFound.
        Assert.Equal(PanelOutcome.NotFound, (await Get(" ")).Outcome);
        Assert.Equal(PanelOutcome.NotFound, (await Get("99999")).Outcome);
    }

    [Fact]
    public async Task RebindMovesOnceAndNeverOntoALiveLicence()
    {
        var id = await IssuedIdAsync("203.0.113.5");
        Task<ValueResult<LicenceDetails, PanelRefusalReason>> Rebind(string ip) =>
            _plugin.RebindLicenceAsync(new(Server, new(id), Ip(ip), "1001", "svc-1"), default);

        // The move keeps the licence id and changes only the bound address; repeating it is
        // AlreadyDone, and moving onto an address where another reference holds a live licence is
        // Unresolved.
        var moved = await Rebind("203.0.113.6");
        Assert.Equal((PanelOutcome.Done, id, "203.0.113.6"), (moved.Outcome, moved.Value!.LicenceId, moved.Value.Binding.Value));
        Assert.Equal(PanelOutcome.AlreadyDone, (await Rebind("203.0.113.6")).Outcome);
        await IssueAsync("203.0.113.7", reference: "svc-7");
        Assert.Equal(PanelRefusalReason.Unresolved, (await Rebind("203.0.113.7")).Reason);
    }

    [Fact]
    public async Task CancelExpiresOnce()
    {
        var service = new PanelService(await IssuedIdAsync("203.0.113.5"));

        // The second call finds the licence already expired and reports AlreadyDone instead of
        // failing.
        Assert.Equal(PanelOutcome.Done, (await _plugin.CancelLicenceAsync(new(Server, service), default)).Outcome);
        Assert.Equal(PanelOutcome.AlreadyDone, (await _plugin.CancelLicenceAsync(new(Server, service), default)).Outcome);
    }

    [Fact]
    public async Task TestConnectionChecksCredentialsAndReseller()
    {
        Task<PanelConnectionTestResult> Test(PanelServerConnection server) => _plugin.TestLicenceConnectionAsync(new(server), default);

        // A null Failure means the credentials and the reseller account both checked out; another
        // AccountId gives UnknownReseller and a wrong password AuthenticationFailed.
        Assert.Null((await Test(Server)).Failure);
        Assert.Equal(PanelConnectionOutcome.UnknownReseller, (await Test(Server with { AccountId = "G200" })).Failure);
        Assert.Equal(PanelConnectionOutcome.AuthenticationFailed, (await Test(Server with { Password = "wrong" })).Failure);
    }
}
