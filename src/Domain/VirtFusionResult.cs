using System;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

/// <summary>
/// The answer to a question asked of VirtFusion that carries no value back —
/// whether it was accepted, or why it was not.
/// </summary>
public sealed record VirtFusionResult(VirtFusionFailure? Failure)
{
    /// <summary>A question VirtFusion accepted.</summary>
    public static VirtFusionResult Accept() => new((VirtFusionFailure?)null);

    /// <summary>A question VirtFusion did not accept, and why.</summary>
    public static VirtFusionResult Fail(VirtFusionFailure failure) => new(failure);
}

/// <summary>
/// The answer to a question asked of VirtFusion that carries a value back.
/// </summary>
public sealed class VirtFusionResult<T>
    where T : class
{
    /// <summary>
    /// This is kept nullable so that Fail can store null. Value turns that into an exception rather
    /// than handing null out.
    /// </summary>
    private readonly T? _value;

    /// <summary>
    /// The constructor is private, so Accept and Fail are the only ways in. The class constraint
    /// lets null stand for "no value".
    /// </summary>
    private VirtFusionResult(T? value, VirtFusionFailure? failure)
    {
        _value = value;
        Failure = failure;
    }

    /// <summary>Why there is no value, or <c>null</c> where there is one.</summary>
    public VirtFusionFailure? Failure { get; }

    /// <summary>What VirtFusion gave back. Only where there is no failure.</summary>
    public T Value =>
        _value
        ?? throw new InvalidOperationException("A refused answer has no value.");

    /// <summary>A question VirtFusion accepted.</summary>
    public static VirtFusionResult<T> Accept(T value) => new(value, null);

    /// <summary>A question VirtFusion did not accept, and why.</summary>
    public static VirtFusionResult<T> Fail(VirtFusionFailure failure) => new(null, failure);
}
