// Stand-in for the panel's SDK (not served by any registry): only the members the plug-in uses.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Results;

/// <summary>The end of an operation that hands a value back, or why it has none.</summary>
public sealed record ValueResult<T, TReason>(PanelOutcome Outcome, T? Value, TReason? Reason)
    where T : class
    where TReason : struct, Enum
{
    public static ValueResult<T, TReason> Done(T value) => new(PanelOutcome.Done, value, null);

    public static ValueResult<T, TReason> AlreadyDone(T value) => new(PanelOutcome.AlreadyDone, value, null);

    public static ValueResult<T, TReason> NotFound() => new(PanelOutcome.NotFound, null, null);

    public static ValueResult<T, TReason> Refused(TReason reason) => new(PanelOutcome.Refused, null, reason);

    public static ValueResult<T, TReason> NotSupported() => new(PanelOutcome.NotSupported, null, null);
}
