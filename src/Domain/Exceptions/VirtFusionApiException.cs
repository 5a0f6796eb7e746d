/*
 * Exception for VirtFusion API failures that keeps a failure kind next to a message built from the
 * problem text, optionally with an operation name and a numeric HTTP status.
 */
using System;
using System.Net;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Enums;

#nullable enable

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Exceptions;

public sealed class VirtFusionApiException : Exception
{
    public VirtFusionApiException(VirtFusionApiFailureKind kind, string problem)
        : base($"VirtFusion: {problem}.")
    {
        Kind = kind;
    }

    public VirtFusionApiException(VirtFusionApiFailureKind kind, string operation, string problem)
        : base($"VirtFusion {operation}: {problem}.")
    {
        Kind = kind;
    }

    /// <summary>
    /// Casting the status to int puts its number in the message, so NotFound reads "HTTP 404".
    /// </summary>
    public VirtFusionApiException(
        VirtFusionApiFailureKind kind,
        string operation,
        HttpStatusCode httpStatus,
        string problem)
        : base($"VirtFusion {operation} failed with HTTP {(int)httpStatus}: {problem}.")
    {
        Kind = kind;
    }

    public VirtFusionApiFailureKind Kind { get; }
}
