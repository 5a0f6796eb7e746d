namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

/// <summary>A password VirtFusion generated for a server's root user.</summary>
public sealed record VirtFusionGeneratedPassword(string Value);
