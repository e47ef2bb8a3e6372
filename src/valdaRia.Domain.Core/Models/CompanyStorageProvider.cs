using valdaRia.Domain.Core.Models.Enums;

namespace valdaRia.Domain.Core.Models;

/// <summary>
/// A company's storage row; for Amazon S3, <see cref="ConnectionString"/> holds the JSON of the
/// S3 settings.
/// </summary>
public class CompanyStorageProvider
{
    public int Id { get; set; }

    public string CompanyCode { get; set; } = "";

    public bool IsActive { get; set; }

    public StorageProvider StorageProviderType { get; set; }

    public string ConnectionString { get; set; } = "";
}
