// Stands in for the Hostpanel plug-in SDK, which no registry serves: the result of a call that yields a value.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Results;

/// <summary>A value on Done and AlreadyDone, a reason on Refused, neither on NotFound.</summary>
public sealed record ValueResult<TValue, TReason>(PanelOutcome Outcome, TValue? Value, TReason? Reason)
    where TReason : struct, Enum
{
    public static ValueResult<TValue, TReason> Done(TValue value) => new(PanelOutcome.Done, value, null);

    public static ValueResult<TValue, TReason> AlreadyDone(TValue value) => new(PanelOutcome.AlreadyDone, value, null);

    public static ValueResult<TValue, TReason> NotFound() => new(PanelOutcome.NotFound, default, null);

    public static ValueResult<TValue, TReason> Refused(TReason reason) => new(PanelOutcome.Refused, default, reason);
}
