namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Enums;

/// <summary>The power actions VirtFusion queues for a server.</summary>
public enum VirtFusionPowerAction
{
    Boot,
    Shutdown,
    PowerOff,
    Restart,
}
