/*
 * Exposes cPanel licence operations (catalogue, issue, lookup, rebind, cancel, connection test) as
 * a hosting-panel plugin by routing each call through OnAccountAsync. That helper turns the server
 * connection into a Manage2Endpoint and, when that succeeds, builds a fresh Manage2ApiClient and
 * hands it to one of three shared helper objects for issuing, reading or cancelling. When no
 * endpoint can be built, the preset refusal passed in by the caller is returned and no request is
 * made. Suspend and unsuspend report NotSupported without contacting Manage2.
 */
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Licences;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Infrastructure;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Infrastructure.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Application;

public sealed class CpanelLicenseProvisioningProvider : ProvisioningProviderBase, ILicenceProviderPlugin, IProvisioningPlugin
{
    /// <summary>
    /// Passed to the base constructor as this plugin's identifier.
    /// </summary>
    public const string PluginId = "cpanellicense";

    private readonly IPanelTransport _transport;
    private readonly TimeProvider _time;
    private readonly Manage2IssueOperations _issue;
    private readonly Manage2ReadOperations _reads;
    private readonly Manage2CancelOperations _cancel;

    public CpanelLicenseProvisioningProvider(IConfiguration configuration, ILogger<CpanelLicenseProvisioningProvider> logger, IPanelTransport transport)
        : this(configuration, logger, transport, TimeProvider.System)
    {
    }

    /// <summary>
    /// Lets a caller supply a clock other than the system one; the clock reaches every
    /// Manage2ApiClient built in OnAccountAsync.
    /// </summary>
    internal CpanelLicenseProvisioningProvider(IConfiguration configuration, ILogger<CpanelLicenseProvisioningProvider> logger, IPanelTransport transport, TimeProvider time)
        : base(PluginId, configuration, logger)
    {
        _transport = transport;
        _time = time;
        // The helpers are created once and shared by every call on this provider; only issue and
        // cancel take the logger.
        _issue = new Manage2IssueOperations(logger);
        _reads = new Manage2ReadOperations();
        _cancel = new Manage2CancelOperations(logger);
    }

    public Task<ValueResult<IReadOnlyList<LicenceProduct>, PanelRefusalReason>> ListLicenceProductsAsync(LicenceCatalogContext context, CancellationToken ct)
        => OnAccountAsync(context.Server, ValueResult<IReadOnlyList<LicenceProduct>, PanelRefusalReason>.Refused(PanelRefusalReason.ApiError), (api, _) => _reads.ListProductsAsync(api, ct));

    public Task<ValueResult<LicenceDetails, PanelRefusalReason>> IssueLicenceAsync(LicenceIssueContext context, CancellationToken ct)
        => OnAccountAsync(context.Server, DeniedLicence(), (api, _) => _issue.IssueAsync(api, context, ct));

    /// <summary>
    /// The licence is looked up by the service's ProvisioningRef, the same value CancelLicenceAsync
    /// passes as the licence id.
    /// </summary>
    public Task<ValueResult<LicenceDetails, PanelRefusalReason>> GetLicenceAsync(PanelAccountContext context, CancellationToken ct)
        => OnAccountAsync(context.Server, DeniedLicence(), (api, _) => _reads.GetAsync(api, context.Service.ProvisioningRef, ct));

    public Task<ValueResult<LicenceDetails, PanelRefusalReason>> RebindLicenceAsync(LicenceRebindContext context, CancellationToken ct)
        => OnAccountAsync(context.Server, DeniedLicence(), (api, _) => _issue.RebindAsync(api, context, ct));

    /// <summary>
    /// Suspension has no Manage2 counterpart here, so both suspend and unsuspend answer
    /// NotSupported without building an endpoint.
    /// </summary>
    public Task<PanelActionResult> SuspendLicenceAsync(PanelSuspendContext context, CancellationToken ct)
        => Task.FromResult(PanelActionResult.NotSupported());

    public Task<PanelActionResult> UnsuspendLicenceAsync(PanelAccountContext context, CancellationToken ct)
        => Task.FromResult(PanelActionResult.NotSupported());

    public Task<PanelActionResult> CancelLicenceAsync(PanelTerminateContext context, CancellationToken ct)
        => OnAccountAsync(context.Server, PanelActionResult.Refused(PanelRefusalReason.ApiError), (api, _) => _cancel.CancelAsync(api, context.Service.ProvisioningRef, ct));

    /// <summary>
    /// Only the connection test uses the endpoint argument, passing its GroupId to the read helper.
    /// </summary>
    public Task<PanelConnectionTestResult> TestLicenceConnectionAsync(PanelTestConnectionContext context, CancellationToken ct)
        => OnAccountAsync(context.Server, PanelConnectionTestResult.Failed(PanelConnectionOutcome.PanelError), (api, endpoint) => _reads.TestConnectionAsync(api, endpoint.GroupId, ct));

    /// <summary>
    /// Fallback for the licence-returning operations when the server connection yields no endpoint.
    /// </summary>
    private static ValueResult<LicenceDetails, PanelRefusalReason> DeniedLicence()
        => ValueResult<LicenceDetails, PanelRefusalReason>.Refused(PanelRefusalReason.ApiError);

    private Task<TResult> OnAccountAsync<TResult>(
        PanelServerConnection server,
        TResult unusable,
        Func<IManage2Api, Manage2Endpoint, Task<TResult>> run)
    {
        Manage2Endpoint? endpoint = Manage2Endpoint.TryCreate(server);
        // A new client is built per call from the transport and default limits, so no client state
        // carries between operations; a null endpoint returns the caller's fallback as an
        // already-completed task.
        return endpoint is null ? Task.FromResult(unusable) : run(new Manage2ApiClient(_transport.CreateClient(), endpoint, _time, Logger, Manage2Limits.Default), endpoint);
    }
}
