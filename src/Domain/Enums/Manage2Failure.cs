namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Domain.Enums;

/// <summary>Why a Manage2 call that was answered did not complete.</summary>
public enum Manage2Failure
{
    /// <summary>The credentials were refused (HTTP 401 or 403).</summary>
    AccessDenied,

    /// <summary>The platform answered but did not carry the call out.</summary>
    Rejected
}
