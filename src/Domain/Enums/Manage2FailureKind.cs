namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Domain.Enums;

/// <summary>The kind of a Manage2 request that could not be completed.</summary>
public enum Manage2FailureKind
{
    /// <summary>An answer the plugin cannot use.</summary>
    Unexpected,

    /// <summary>No answer within the deadline.</summary>
    TimedOut,

    /// <summary>No connection to the platform.</summary>
    Unreachable,

    /// <summary>The platform asked the caller to slow down (HTTP 429).</summary>
    RateLimited,

    /// <summary>The platform failed (HTTP 5xx).</summary>
    ServerError
}
