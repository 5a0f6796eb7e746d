namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

/// <summary>A server build template, reduced to what the product records: which one it is.</summary>
/// <param name="Id">VirtFusion's own identifier, given to a server at build.</param>
/// <param name="Name">What the template is called.</param>
public sealed record VirtFusionTemplate(int Id, string Name)
{
    /// <summary>The reference the product records for it.</summary>
    public string ImageId => VirtFusionReferences.Format(Id);
}
