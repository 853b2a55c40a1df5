using System;
using System.Net;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Domain.Exceptions;

/// <summary>
/// A Manage2 request that could not be completed. <see cref="Kind"/> tells whether retrying is
/// sensible: the transport and throttling faults are transient, the others are not.
/// </summary>
public sealed class Manage2ApiException : Exception
{
    /// <summary>Builds an exception for a request that had no HTTP status to report.</summary>
    public Manage2ApiException(Manage2FailureKind kind, string operation, string problem)
        : base($"Manage2 {operation}: {problem}.")
    {
        // The message appends its own full stop, so the problem text should not end with one.
        Kind = kind;
    }

    /// <summary>Builds an exception for a request that failed with an HTTP status.</summary>
    public Manage2ApiException(
        Manage2FailureKind kind,
        string operation,
        HttpStatusCode httpStatus,
        string problem)
        : base($"Manage2 {operation} failed with HTTP {(int)httpStatus}: {problem}.")
    {
        // The status appears as its number, for example TooManyRequests becomes "HTTP 429".
        Kind = kind;
    }

    /// <summary>
    /// Set once by either constructor; callers decide whether to retry from this, not from the
    /// message text.
    /// </summary>
    public Manage2FailureKind Kind { get; }
}
