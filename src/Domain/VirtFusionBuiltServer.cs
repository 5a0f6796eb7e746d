namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

/// <summary>A server whose build VirtFusion accepted, with the root password it generated where it gave one back.</summary>
public sealed record VirtFusionBuiltServer(VirtFusionServer Server, VirtFusionGeneratedPassword? Password);
