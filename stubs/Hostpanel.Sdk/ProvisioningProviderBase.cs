// Stand-in for the panel's SDK (not served by any registry): only the members the plug-in uses.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>What every provisioning plug-in the panel loads is built on: its settings and its log.</summary>
public abstract class ProvisioningProviderBase(string id, IConfiguration configuration, ILogger logger)
{
    /// <summary>The plug-in's stable identifier, as the panel knows it.</summary>
    public string Id { get; } = id;

    protected ILogger Logger { get; } = logger;

    /// <summary>The plug-in's setting of that name; empty when it is unset.</summary>
    protected string GetConfig(string key) => configuration[key] ?? string.Empty;
}
