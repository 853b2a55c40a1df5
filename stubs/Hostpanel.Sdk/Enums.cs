// Stands in for the Hostpanel plug-in SDK, which no registry serves: the enums its contracts speak in.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>Which way a plug-in call ended.</summary>
public enum PanelOutcome
{
    Done,
    AlreadyDone,
    NotFound,
    NotSupported,
    Refused
}

public enum PanelRefusalReason
{
    ApiError,
    UnsupportedAddressKind,
    AuthenticationFailed,
    Unresolved,
    ProductUnavailable,
    Unexpected,
    AmbiguousOutcome
}

public enum PanelConnectionOutcome
{
    PanelError,
    AuthenticationFailed,
    UnknownReseller,
    Unreachable
}

public enum LicenceStatus
{
    Active,
    Stopped
}

public enum LicenceBindingKind
{
    Ip
}

public enum PluginHttpFault
{
    TooLarge,
    UnexpectedHost,
    TimedOut,
    Unreachable
}
