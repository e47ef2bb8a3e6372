/*
 * Picks the storage service for a company from its active storage-provider row in the database.
 * The S3 and Cloudflare R2 types get their own services. The AzureBlob type, any unmatched type,
 * and a company with no active row all fall back to the file share service.
 */
using valdaRia.Core.Domain.Constants;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Storage.AWSS3;
using valdaRia.Core.Storage.Cloudflare.R2;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.Models.Enums;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace valdaRia.Core.Storage;

public class StorageProviderFactory : IStorageProviderFactory
{
    private readonly ValdaRiaDbContext dbContext;
    private readonly IFileService fileService;

    public StorageProviderFactory(ValdaRiaDbContext valdaRiaDbContext)
    {
        dbContext = valdaRiaDbContext;
    }

    public async Task<IStorageService> CreateStorageProviderAsync(Company company, string outputPath)
    {
        IStorageService res;
        // The row is read without change tracking. With several active rows for one company, no
        // ordering decides which is used.
        CompanyStorageProvider? storageProvider = await dbContext.CompanyStorageProviders.AsNoTracking().FirstOrDefaultAsync(it => it.CompanyCode == company.CompanyCode && it.IsActive);

        if (storageProvider == null)
        {
            return new FileShareStorageService();
        }

        switch (storageProvider.StorageProviderType)
        {
            case StorageProvider.AmazonS3:
                res = new AmazonS3StroageService(storageProvider, outputPath);
                break;

            // The AzureBlob type is served by the file share implementation.
            case StorageProvider.AzureBlob:
                res = new FileShareStorageService();
                break;

            case StorageProvider.CloudflareR2:
                res = await CreateCloudFlareStorageProviderAsync(company, outputPath);
                break;

            default:
                res = new FileShareStorageService();
                break;
        }
        return res;
    }

    public async Task<IStorageService> CreateCloudFlareStorageProviderAsync(Company company, string outputPath)
    {
        // Looks up one fixed MasterType by id. The result is passed on as is, so it is null when
        // no row has that id.
        var masterType = await dbContext.MasterTypes.FirstOrDefaultAsync(c => c.Id == 10010);
        return new CloudFlareStorageService(masterType, company, outputPath);
    }
}
