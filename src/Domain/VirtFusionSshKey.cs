namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

/// <summary>A public key as VirtFusion holds it for a user, reduced to what the plugin deletes with.</summary>
/// <param name="Id">VirtFusion's own identifier for the key, which is what deleting it names.</param>
/// <param name="PublicKey">The key itself.</param>
public sealed record VirtFusionSshKey(int Id, string PublicKey)
{
    /// <summary>Whether this is the key the plugin generated for a service, so that deleting it does not take out another the user uploaded.</summary>
    /// <param name="publicKey">The public key the panel generated and recorded against the service.</param>
    public bool Holds(string publicKey) =>
        string.Equals(PublicKey.Trim(), publicKey.Trim(), StringComparison.Ordinal);
}
