namespace valdaRia.Core.Domain.Models.Enums;

/// <summary>
/// The kind of a storage service.
/// </summary>
public enum StorageProvider
{
    FileShare,
    Amazon,
    CloudFlareR2
}
