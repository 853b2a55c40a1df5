// Stands in for the Hostpanel plug-in SDK, which no registry serves: the provisioning contracts, contexts and results.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>Marks a plug-in that the host provisions services through.</summary>
public interface IProvisioningPlugin
{
}

/// <summary>The host's outbound HTTP: every client a plug-in sends with comes from here.</summary>
public interface IPanelTransport
{
    HttpClient CreateClient();
}

/// <summary>A server as the panel's administrator stored it.</summary>
public sealed record PanelServerConnection
{
    public string? Hostname { get; init; }

    public int? Port { get; init; }

    public bool UseSsl { get; init; }

    public string? Username { get; init; }

    public string? Password { get; init; }

    public string? AccountId { get; init; }
}

/// <summary>A service the panel sold; ProvisioningRef is what the plug-in gave it back.</summary>
public sealed record PanelService(string ProvisioningRef);

public sealed record PanelAccountContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelSuspendContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelTerminateContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelTestConnectionContext(PanelServerConnection Server);

public sealed record PanelActionResult(PanelOutcome Outcome, PanelRefusalReason? Reason)
{
    public static PanelActionResult Done() => new(PanelOutcome.Done, null);

    public static PanelActionResult AlreadyDone() => new(PanelOutcome.AlreadyDone, null);

    public static PanelActionResult NotSupported() => new(PanelOutcome.NotSupported, null);

    public static PanelActionResult Refused(PanelRefusalReason reason) => new(PanelOutcome.Refused, reason);
}

/// <summary>A connection test: no failure means connected.</summary>
public sealed record PanelConnectionTestResult(PanelConnectionOutcome? Failure)
{
    public static PanelConnectionTestResult Connected() => new((PanelConnectionOutcome?)null);

    public static PanelConnectionTestResult Failed(PanelConnectionOutcome outcome) => new(outcome);
}
