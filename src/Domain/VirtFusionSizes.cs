namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

/// <summary>The powers of 1024 VirtFusion's API counts memory and storage in, under the decimal names they go by there.</summary>
public static class VirtFusionSizes
{
    /// <summary>One megabyte, as the API counts it.</summary>
    public const long BytesPerMb = 1_048_576;

    /// <summary>One gigabyte, as the API counts it.</summary>
    public const long BytesPerGb = 1_073_741_824;

    /// <summary>The count in bytes of a stated number of megabytes, which is what the API is sent.</summary>
    public static long? MemoryBytes(int? megabytes) =>
        megabytes is not null and >= 0 ? megabytes.Value * BytesPerMb : null;

    /// <summary>The count in bytes of a stated number of gigabytes, which is what the API is sent.</summary>
    public static long? StorageBytes(int? gigabytes) =>
        gigabytes is not null and >= 0 ? gigabytes.Value * BytesPerGb : null;
}
