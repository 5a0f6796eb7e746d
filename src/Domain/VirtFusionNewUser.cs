namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

/// <summary>
/// What is asked of VirtFusion to open an account for a client.
/// When the record is printed, the name and the address are masked, so they
/// cannot reach a log as text.
/// </summary>
public sealed record VirtFusionNewUser(string Name, string Email, string RelationString)
{
    /// <inheritdoc />
    public override string ToString() =>
        "VirtFusionNewUser { RelationString = " + RelationString + ", Name = ***, Email = *** }";
}
