using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Enums;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.VirtFusion.Infrastructure.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Infrastructure;

/// <summary>
/// Performs the plugin's calls to the Control Server's API. Every one that does not obtain an
/// answer reports the cause through an exception; an answer the Control Server refuses for a
/// known reason becomes an <see cref="Domain.Enums.VirtFusionFailure"/>.
/// </summary>
internal sealed partial class VirtFusionSender
{
    private const string JsonMediaType = "application/json";

    private readonly HttpClient _client;
    private readonly PluginHttp _http;
    private readonly VirtFusionEndpoint _endpoint;
    private readonly ILogger _logger;
    private readonly VirtFusionLimits _limits;

    public VirtFusionSender(
        HttpClient http,
        VirtFusionEndpoint endpoint,
        ILogger logger,
        VirtFusionLimits limits,
        TimeProvider time)
    {
        _client = http;
        // The given TimeProvider goes to PluginHttp, which is handed the deadlines on every send
        // and read.
        _http = new PluginHttp(time);
        _endpoint = endpoint;
        _logger = logger;
        _limits = limits;
    }

    /// <summary>The Control Server the plugin is configured against, and only that one.</summary>
    public VirtFusionEndpoint Endpoint => _endpoint;

    /// <summary>
    /// Sends the call and reports whether the Control Server accepted it or refused it for a
    /// reason the plugin names. An answer on which nothing further can be decided is not
    /// translated into a failure; it reports why.
    /// </summary>
    public async Task<VirtFusionResult> SendAsync(VirtFusionCall call, CancellationToken ct)
        => (await ExchangeAsync(call, ct)).Failure is { } failure
            ? VirtFusionResult.Fail(failure)
            : VirtFusionResult.Accept();

    /// <summary>
    /// Sends the call and reads the Control Server's answer into <typeparamref name="TWire"/>. An
    /// answer that refuses for a reason the plugin names becomes a failure; the read failures
    /// above it are problems to report, not refusals.
    /// </summary>
    public async Task<VirtFusionResult<TWire>> SendAsync<TWire>(VirtFusionCall call, CancellationToken ct)
        where TWire : class
    {
        VirtFusionResult<VirtFusionReply> result = await ExchangeAsync(call, ct);

        // Value is set whenever Failure is null, so a refusal's body is never parsed as TWire.
        return result.Failure is { } refusal
            ? VirtFusionResult<TWire>.Fail(refusal)
            : VirtFusionResult<TWire>.Accept(Read<TWire>(call, result.Value!));
    }

    private static TWire Read<TWire>(VirtFusionCall call, VirtFusionReply reply) where TWire : class
    {
        try
        {
            // An answer that is the JSON literal null gives null here and is reported as empty. An
            // empty text throws JsonException instead.
            return JsonSerializer.Deserialize<TWire>(reply.Text, VirtFusionJson.Options)
                ?? throw new VirtFusionApiException(
                    VirtFusionApiFailureKind.Unexpected, call.Operation, reply.Status, "the answer is empty");
        }
        catch (JsonException)
        {
            // The JsonException is dropped; only the operation, status and a fixed reason are
            // reported.
            throw new VirtFusionApiException(
                VirtFusionApiFailureKind.Unexpected, call.Operation, reply.Status, "the answer is not the expected JSON");
        }
    }

    /// <summary>
    /// Names a fault of the transport, of a deadline or of the response itself as the usable
    /// error it is. A response that fails the checks made on it names nothing further; it is a
    /// problem to report, never a refusal to act on.
    /// </summary>
    private static VirtFusionApiException Translate(
        VirtFusionCall call,
        HttpStatusCode? status,
        PluginHttpException exception)
        => exception.Fault switch
        {
            PluginHttpFault.ContentTooLarge => Unexpected(call, status, "the answer is larger than the plugin reads"),
            PluginHttpFault.RedirectToOtherHost => Unexpected(call, status, "the answer did not come from the Control Server's address"),
            PluginHttpFault.TimedOut => new VirtFusionApiException(
                VirtFusionApiFailureKind.TimedOut, call.Operation, "the Control Server did not answer within the deadline"),
            PluginHttpFault.Unreachable => new VirtFusionApiException(
                VirtFusionApiFailureKind.Unreachable,
                call.Operation,
                "the Control Server could not be reached or its certificate was not accepted"),
            _ => throw new InvalidOperationException("Unknown HTTP fault."),
        };

    /// <summary>
    /// Status is null when the fault came before any response, and the error then carries none.
    /// </summary>
    private static VirtFusionApiException Unexpected(VirtFusionCall call, HttpStatusCode? status, string problem)
        => status is { } given
            ? new VirtFusionApiException(VirtFusionApiFailureKind.Unexpected, call.Operation, given, problem)
            : new VirtFusionApiException(VirtFusionApiFailureKind.Unexpected, call.Operation, problem);

    private void RequireOwnAnswer(VirtFusionCall call, HttpResponseMessage response)
    {
        HttpStatusCode status = response.StatusCode;

        // Any status from 300 to 399 is refused, so a redirect's body is never read as the answer.
        if (status is >= HttpStatusCode.MultipleChoices and < HttpStatusCode.BadRequest)
        {
            throw new VirtFusionApiException(
                VirtFusionApiFailureKind.Unexpected, call.Operation, response.StatusCode,
                "the Control Server answered with a redirect");
        }

        // Runs after the status check, so a 3xx is always reported as a redirect, whatever host
        // sent it.
        PluginHttp.EnsureFinalHost(response, _endpoint.BaseAddress);
    }

    /// <summary>
    /// Carries the call to the Control Server and judges the answer. A failing HTTP status is a
    /// refusal or an unknown answer; the reason the Control Server gave decides which. Every
    /// fault of the transport or of the response itself surfaces as the exception naming it
    /// instead.
    /// </summary>
    private async Task<VirtFusionResult<VirtFusionReply>> ExchangeAsync(VirtFusionCall call, CancellationToken ct)
    {
        using HttpRequestMessage message = BuildMessage(call);

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(_client, message, _limits.Deadline, ct);
        }
        catch (PluginHttpException exception)
        {
            // No response exists yet, so the error carries no status.
            throw Translate(call, null, exception);
        }

        // The response is disposed on every path, including when a check or the read throws.
        using (response)
        {
            try
            {
                // The checks run before the body is read, so a refused answer's body is never
                // downloaded.
                RequireOwnAnswer(call, response);

                // Reading is bounded by both size and deadline. An oversized body becomes an
                // Unexpected error carrying the status.
                byte[] raw = await _http.ReadBoundedAsync(response, _limits.MaxBodyBytes, _limits.Deadline, ct);
                // Always decoded as UTF-8, whatever charset the response declares; invalid bytes
                // become replacement characters, not an error.
                string text = Encoding.UTF8.GetString(raw);

                return Classify(call, response, text);
            }
            catch (PluginHttpException exception)
            {
                // A fault while reading keeps the status already received.
                throw Translate(call, response.StatusCode, exception);
            }
        }
    }

    private VirtFusionResult<VirtFusionReply> Classify(VirtFusionCall call, HttpResponseMessage response, string text)
    {
        if (response.IsSuccessStatusCode)
        {
            return VirtFusionResult<VirtFusionReply>.Accept(new VirtFusionReply(response.StatusCode, text));
        }

        // Status and error form decide together whether the answer is a known refusal.
        bool vendorError = IsVendorError(text);

        if (VirtFusionErrors.Classify(response.StatusCode, vendorError) is { } failure)
        {
            // Only the operation and numeric status are logged, never the body.
            _logger.LogWarning(
                "VirtFusion {Operation} was refused (HTTP {Status}).",
                call.Operation,
                (int)response.StatusCode);

            return VirtFusionResult<VirtFusionReply>.Fail(failure);
        }

        // A failing status without a known reason is thrown, with its kind chosen from the status
        // alone.
        throw new VirtFusionApiException(
            VirtFusionErrors.KindOf(response.StatusCode), call.Operation, response.StatusCode, "unexpected answer");
    }

    private HttpRequestMessage BuildMessage(VirtFusionCall call)
    {
        var message = new HttpRequestMessage(call.Method, _endpoint.Resolve(call.Path, call.Query));
        // Authorization is set on each message, not on the shared HttpClient.
        message.Headers.Authorization = _endpoint.Authorization();
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaType));

        // Only calls built with a body get content; GET, DELETE and body-less POST send none.
        if (call.Body is not null)
        {
            message.Content = new StringContent(call.Body, Encoding.UTF8, JsonMediaType);
        }

        return message;
    }
}
