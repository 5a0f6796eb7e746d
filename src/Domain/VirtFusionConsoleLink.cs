namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

/// <summary>A signed sign-in link to a server's own panel, and when it stops working where VirtFusion says.</summary>
public sealed record VirtFusionConsoleLink(Uri Address, DateTimeOffset? ExpiresAt);
