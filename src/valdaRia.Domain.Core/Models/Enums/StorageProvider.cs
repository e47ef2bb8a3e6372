namespace valdaRia.Domain.Core.Models.Enums;

/// <summary>
/// The provider column of a company's storage row.
/// </summary>
public enum StorageProvider
{
    AmazonS3,
    AzureBlob,
    CloudflareR2
}
