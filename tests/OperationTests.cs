/*
 * Drives Manage2IssueOperations and Manage2CancelOperations against FakeApi, whose answers are
 * queued per call, to reach paths the in-memory server never takes: an order that fails yet shows
 * up, a failed recheck, denied access, a move that never shows, and failed expiries. Each queue
 * holds exactly the lookups a path should make, in the order it makes them.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Licences;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Application;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Tests;

/// <summary>The issue and cancel rules on answers the stand-in never gives.</summary>
public class OperationTests
{
    /// <summary>
    /// Lookups dequeue one answer per call, so a path making more lookups than queued throws
    /// InvalidOperationException and fails; ListGroupsAsync always throws, so no tested path may
    /// call it. Orders and expiries fail with Rejected unless a test sets them, and a transfer is
    /// always accepted.
    /// </summary>
    private sealed class FakeApi : IManage2Api
    {
        public Queue<Manage2Result<IReadOnlyList<Manage2Licence>>> ByIp { get; } = new();
        public Queue<Manage2Result<IReadOnlyList<Manage2Licence>>> ById { get; } = new();
        public Manage2Result<IReadOnlyList<Manage2Package>> Packages { get; set; } = Manage2Result<IReadOnlyList<Manage2Package>>.Accept([]);
        public Manage2Result<string> Added { get; set; } = Manage2Result<string>.Fail(Manage2Failure.Rejected);
        public Manage2Result Expired { get; set; } = Manage2Result.Fail(Manage2Failure.Rejected);

        public Task<Manage2Result<IReadOnlyList<Manage2Package>>> ListPackagesAsync(CancellationToken ct) => Task.FromResult(Packages);
        public Task<Manage2Result<IReadOnlyList<Manage2Group>>> ListGroupsAsync(CancellationToken ct) => throw new NotSupportedException();
        public Task<Manage2Result<IReadOnlyList<Manage2Licence>>> FindByIpAsync(string ip, CancellationToken ct) => Task.FromResult(ByIp.Dequeue());
        public Task<Manage2Result<IReadOnlyList<Manage2Licence>>> FindByIdAsync(string licenceId, bool expired, CancellationToken ct) => Task.FromResult(ById.Dequeue());
        public Task<Manage2Result<string>> AddLicenceAsync(string ip, string packageId, string? notes, CancellationToken ct) => Task.FromResult(Added);
        public Task<Manage2Result> ExpireLicenceAsync(string licenceId, CancellationToken ct) => Task.FromResult(Expired);
        public Task<Manage2Result> TransferLicenceAsync(string oldIp, string newIp, string packageId, CancellationToken ct) => Task.FromResult(Manage2Result.Accept());
    }

    private static readonly LicenceBinding Address = JobTests.Ip("203.0.113.5");
    /// <summary>
    /// The licence held at Address, with id 7001, package 1001 and reference svc-1.
    /// </summary>
    private static readonly Manage2Licence Held = new("7001", "203.0.113.5", "1001", false, "svc-1", null);
    /// <summary>
    /// A successful lookup that found nothing; Unread below is a lookup that failed.
    /// </summary>
    private static readonly Manage2Result<IReadOnlyList<Manage2Licence>> None = Manage2Result<IReadOnlyList<Manage2Licence>>.Accept([]);
    private static readonly Manage2Result<IReadOnlyList<Manage2Licence>> Unread = Manage2Result<IReadOnlyList<Manage2Licence>>.Fail(Manage2Failure.Rejected);

    private static Manage2Result<IReadOnlyList<Manage2Licence>> Listed(params Manage2Licence[] licences) => Manage2Result<IReadOnlyList<Manage2Licence>>.Accept(licences);

    private static Task<ValueResult<LicenceDetails, PanelRefusalReason>> IssueAsync(FakeApi api) =>
        new Manage2IssueOperations(NullLogger.Instance).IssueAsync(api, new LicenceIssueContext(JobTests.Server, Address, "1001", "svc-1"), default);

    /// <summary>
    /// The first address lookup finds nothing, the order fails with the default Rejected, and the
    /// second lookup finds Held, so the failed order counts as having taken effect.
    /// </summary>
    [Fact]
    public async Task AFailedOrderWhoseLicenceShowsAfterwardsIsAlreadyDone()
    {
        var api = new FakeApi();
        api.ByIp.Enqueue(None);
        api.ByIp.Enqueue(Listed(Held));

        Assert.Equal(PanelOutcome.AlreadyDone, (await IssueAsync(api)).Outcome);
    }

    /// <summary>
    /// After a failed order and a failed recheck the cause comes from the package list: 1001 listed
    /// but not valid, and 01001, which matches it by number, listed as another product type, give
    /// ProductUnavailable; an unreadable list gives Unexpected.
    /// </summary>
    [Theory]
    [InlineData(true, PanelRefusalReason.ProductUnavailable)]
    [InlineData(false, PanelRefusalReason.Unexpected)]
    public async Task AFailedOrderWithNoLicenceIsDiagnosedFromThePackages(bool packagesRead, PanelRefusalReason reason)
    {
        var api = new FakeApi();
        api.ByIp.Enqueue(None);
        api.ByIp.Enqueue(Unread);
        api.Packages = packagesRead
            ? Manage2Result<IReadOnlyList<Manage2Package>>.Accept([new Manage2Package("1001", "Retired", 1, false), new Manage2Package("01001", "Other product", 2, true)])
            : Manage2Result<IReadOnlyList<Manage2Package>>.Fail(Manage2Failure.Rejected);

        Assert.Equal(reason, (await IssueAsync(api)).Reason);
    }

    [Fact]
    public async Task AnOrderRefusedForAccessIsAuthenticationFailed()
    {
        // Only one address lookup is queued, so an AccessDenied order must end as
        // AuthenticationFailed without the recheck a Rejected order gets.
        var api = new FakeApi { Added = Manage2Result<string>.Fail(Manage2Failure.AccessDenied) };
        api.ByIp.Enqueue(None);

        Assert.Equal(PanelRefusalReason.AuthenticationFailed, (await IssueAsync(api)).Reason);
    }

    [Fact]
    public async Task AMoveThatDoesNotShowAtTheNewAddressIsUnexpected()
    {
        // The id lookup finds Held and every address lookup answers empty, so although the
        // transfer is accepted the licence never shows at the new address and the move ends
        // Unexpected instead of Done.
        var api = new FakeApi();
        api.ById.Enqueue(Listed(Held));
        api.ByIp.Enqueue(None);
        api.ByIp.Enqueue(None);

        var moved = await new Manage2IssueOperations(NullLogger.Instance).RebindAsync(
            api, new LicenceRebindContext(JobTests.Server, new PanelService("7001"), JobTests.Ip("203.0.113.6"), "1001", "svc-1"), default);

        Assert.Equal(PanelRefusalReason.Unexpected, moved.Reason);
    }

    /// <summary>
    /// A Rejected expiry whose recheck finds nothing is AlreadyDone; one whose recheck still finds
    /// the live licence is AmbiguousOutcome; AccessDenied queues no recheck and gives
    /// AuthenticationFailed.
    /// </summary>
    public static TheoryData<Manage2Failure, Manage2Result<IReadOnlyList<Manage2Licence>>?, PanelOutcome, PanelRefusalReason?> Expiries => new()
    {
        { Manage2Failure.Rejected, None, PanelOutcome.AlreadyDone, null },
        { Manage2Failure.Rejected, Listed(Held), PanelOutcome.Refused, PanelRefusalReason.AmbiguousOutcome },
        { Manage2Failure.AccessDenied, null, PanelOutcome.Refused, PanelRefusalReason.AuthenticationFailed },
    };

    [Theory]
    [MemberData(nameof(Expiries))]
    public async Task AFailedExpiryIsRecheckedUnlessAccessWasDenied(
        Manage2Failure failure, Manage2Result<IReadOnlyList<Manage2Licence>>? recheck, PanelOutcome outcome, PanelRefusalReason? reason)
    {
        var api = new FakeApi { Expired = Manage2Result.Fail(failure) };
        // The first id lookup finds the live licence to expire; the recheck is queued only for
        // rows that expect one.
        api.ById.Enqueue(Listed(Held));
        if (recheck is not null)
            api.ById.Enqueue(recheck);

        var cancelled = await new Manage2CancelOperations(NullLogger.Instance).CancelAsync(api, "7001", default);

        Assert.Equal((outcome, reason), (cancelled.Outcome, cancelled.Reason));
        // An empty queue shows the path made exactly the id lookups queued, neither skipping the
        // recheck nor adding one.
        Assert.Empty(api.ById);
    }
}
