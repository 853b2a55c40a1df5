/*
 * Checks provider answers that need no Manage2 server: suspend and unsuspend are never supported,
 * and a server from which no endpoint forms gets each call's fallback. NoTransport fails the test
 * on any attempt to create a client.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Licences;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Application;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Tests;

public class ProviderWithoutManage2Tests
{
    private sealed class NoTransport : IPanelTransport
    {
        public HttpClient CreateClient() => throw new Xunit.Sdk.XunitException("No request may be sent.");
    }

    private static readonly ILicenceProviderPlugin Plugin = new CpanelLicenseProvisioningProvider(
        new ConfigurationBuilder().Build(), NullLogger<CpanelLicenseProvisioningProvider>.Instance, new NoTransport());

    private static readonly PanelService Service = new("1001");

    [Fact]
    public async Task SuspendAndUnsuspendAreNotSupported()
    {
        // These settings would form an endpoint, so the NotSupported answer comes from the
        // operation itself, not from a refused connection.
        var server = new PanelServerConnection { Hostname = "manage2.cpanel.net", UseSsl = true, Username = "u", Password = "p" };

        Assert.Equal(PanelOutcome.NotSupported, (await Plugin.SuspendLicenceAsync(new(server, Service), default)).Outcome);
        Assert.Equal(PanelOutcome.NotSupported, (await Plugin.UnsuspendLicenceAsync(new(server, Service), default)).Outcome);
    }

    [Fact]
    public async Task AServerThatFormsNoEndpointGetsEachFallbackWithNothingSent()
    {
        // UseSsl false keeps the endpoint from forming, as RuleTests shows, so every call stops
        // before a request: licence calls refuse with ApiError and the connection test fails with
        // PanelError.
        var server = new PanelServerConnection { Hostname = "manage2.cpanel.net", UseSsl = false, Username = "u", Password = "p" };
        var binding = JobTests.Ip("203.0.113.10");

        Assert.Equal(PanelRefusalReason.ApiError, (await Plugin.ListLicenceProductsAsync(new(server), default)).Reason);
        Assert.Equal(PanelRefusalReason.ApiError, (await Plugin.IssueLicenceAsync(new(server, binding, "1001", "svc-1"), default)).Reason);
        Assert.Equal(PanelRefusalReason.ApiError, (await Plugin.GetLicenceAsync(new(server, Service), default)).Reason);
        Assert.Equal(PanelRefusalReason.ApiError, (await Plugin.RebindLicenceAsync(new(server, Service, binding, "1001", "svc-1"), default)).Reason);
        Assert.Equal(PanelRefusalReason.ApiError, (await Plugin.CancelLicenceAsync(new(server, Service), default)).Reason);
        Assert.Equal(PanelConnectionOutcome.PanelError, (await Plugin.TestLicenceConnectionAsync(new(server), default)).Failure);
    }
}
