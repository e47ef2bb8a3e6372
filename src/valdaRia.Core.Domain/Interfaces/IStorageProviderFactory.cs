/*
 * Contract for building a company's storage service, given the local output path it should write
 * under.
 */
using valdaRia.Domain.Core.Models;

namespace valdaRia.Core.Domain.Interfaces;

public interface IStorageProviderFactory
{
    Task<IStorageService> CreateStorageProviderAsync(Company company, string outputPath);

    Task<IStorageService> CreateCloudFlareStorageProviderAsync(Company company, string outputPath);
}
