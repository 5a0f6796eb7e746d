// Stand-in for the panel's SDK (not served by any registry): only the members the plug-in uses.
namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>What went wrong on the way to an answer, or with the answer itself.</summary>
public enum PluginHttpFault
{
    TimedOut,
    Unreachable,
    ContentTooLarge,
    RedirectToOtherHost,
}

/// <summary>A request that got no usable answer, and why.</summary>
public sealed class PluginHttpException(PluginHttpFault fault)
    : Exception($"The plug-in's HTTP request failed: {fault}.")
{
    public PluginHttpFault Fault { get; } = fault;
}

/// <summary>
/// Sends a plug-in's requests and reads their answers under a deadline kept by the given clock,
/// with the body bounded in size.
/// </summary>
public sealed class PluginHttp(TimeProvider time)
{
    /// <summary>Sends the request and gives the answer once its headers have arrived.</summary>
    public Task<HttpResponseMessage> SendAsync(
        HttpClient client, HttpRequestMessage request, TimeSpan deadline, CancellationToken ct) =>
        WithinAsync(deadline, ct, token => client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token));

    /// <summary>Reads the whole body, failing once it passes <paramref name="maxBytes"/>.</summary>
    public Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response, long maxBytes, TimeSpan deadline, CancellationToken ct) =>
        WithinAsync(deadline, ct, async token =>
        {
            if (response.Content.Headers.ContentLength > maxBytes)
            {
                throw new PluginHttpException(PluginHttpFault.ContentTooLarge);
            }

            await using Stream body = await response.Content.ReadAsStreamAsync(token);
            using var read = new MemoryStream();
            byte[] buffer = new byte[16 * 1024];
            int count;
            while ((count = await body.ReadAsync(buffer, token)) > 0)
            {
                if (read.Length + count > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.ContentTooLarge);
                }

                read.Write(buffer, 0, count);
            }

            return read.ToArray();
        });

    /// <summary>Fails when the answer came from another scheme, host or port than the base address, as after a redirect.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri baseAddress)
    {
        Uri? final = response.RequestMessage?.RequestUri;
        if (final is null ||
            !string.Equals(final.Scheme, baseAddress.Scheme, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(final.IdnHost, baseAddress.IdnHost, StringComparison.OrdinalIgnoreCase) ||
            final.Port != baseAddress.Port)
        {
            throw new PluginHttpException(PluginHttpFault.RedirectToOtherHost);
        }
    }

    /// <summary>
    /// Runs the step until the deadline passes on the clock; the caller's own cancellation is
    /// passed on as it is.
    /// </summary>
    private async Task<T> WithinAsync<T>(TimeSpan deadline, CancellationToken ct, Func<CancellationToken, Task<T>> step)
    {
        using var timeout = new CancellationTokenSource(deadline, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        try
        {
            return await step(linked.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The deadline, or the client's own timeout, ended the step.
            throw new PluginHttpException(PluginHttpFault.TimedOut);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            throw new PluginHttpException(PluginHttpFault.Unreachable);
        }
    }
}
