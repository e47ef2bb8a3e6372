/*
 * Checks which service kind the factory returns for each company row. It also checks that rows of
 * other companies are ignored and that the S3 paths come from the row's JSON.
 */
using valdaRia.Core.Domain.Models.Enums;
using ProviderType = valdaRia.Domain.Core.Models.Enums.StorageProvider;

namespace valdaRia.Core.Storage.Tests;

public class StorageProviderFactoryTests
{
    /// <summary>
    /// AzureBlob, an inactive row and an enum value with no name all fall back to the file share.
    /// </summary>
    [Theory]
    [InlineData(ProviderType.AmazonS3, true, StorageProvider.Amazon)]
    [InlineData(ProviderType.CloudflareR2, true, StorageProvider.CloudFlareR2)]
    [InlineData(ProviderType.AzureBlob, true, StorageProvider.FileShare)]
    [InlineData(ProviderType.AmazonS3, false, StorageProvider.FileShare)]
    [InlineData((ProviderType)99, true, StorageProvider.FileShare)]
    public async Task PicksTheServiceFromTheCompanysActiveRow(ProviderType type, bool isActive, StorageProvider expected)
    {
        using var storage = await Given.StorageAsync("PICK", "/out", "r2-storage", Given.Row("PICK", type, isActive));

        Assert.Equal(expected, storage.Type);
    }

    [Fact]
    public async Task UsesTheFileShareWithoutARowOfTheCompanysOwn()
    {
        // A row for another company is not used, even when it is active.
        using var storage = await Given.StorageAsync("MINE", "/out", "r2-storage", Given.Row("OTHER", ProviderType.AmazonS3));

        Assert.Equal(StorageProvider.FileShare, storage.Type);
    }

    [Fact]
    public async Task BuildsAmazonS3FromTheRowsConnectionString()
    {
        // The inbox path comes from the connection string JSON, while the outbox keeps Row's
        // default.
        using var storage = await Given.StorageAsync("S3", "/out", "r2-storage", Given.Row("S3", ProviderType.AmazonS3, inboxPath: "in/s3"));

        Assert.Equal(("in/s3", "outbox"), (storage.InboxPath, storage.OutboxPath));
    }
}
