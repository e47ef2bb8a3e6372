/*
 * Adds calls that address R2 files by company code, prefix and file name, so callers pass names
 * instead of building keys. Through the IStorageService base, the same service also takes plain
 * paths.
 */
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Models.Enums;

namespace valdaRia.Core.Domain.Interfaces;

/// <summary>
/// The Cloudflare R2 members beyond <see cref="IStorageService"/>: files kept per company under the
/// inbox and outbox prefixes.
/// </summary>
public interface IStorageR2Service : IStorageService
{
    /// <summary>
    /// The tests expect false when the source file is missing, rather than an exception.
    /// </summary>
    Task<bool> CopyAsync(string companyCode, StorageR2PreFix source, StorageR2PreFix destination, string fileName, bool overwrite = false);

    Task<List<StorageFileInfo>> GetFilesAsync(string companyCode, StorageR2PreFix preFix, CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(string companyCode, StorageR2PreFix preFix, string fileName, CancellationToken cancellationToken = default);

    Task<StorageFileInfo?> GetFileAsync(string companyCode, StorageR2PreFix preFix, string fileName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes the stored file to a local path and removes it from storage, as the tests check.
    /// </summary>
    Task MoveAsync(StorageFileInfo file, string moveTo, bool overwrite);

    Task<bool> MoveAsync(string companyCode, StorageR2PreFix source, StorageR2PreFix destination, string fileName, bool overwrite = false);

    Task<StorageFileInfo?> ReadFileAsync(string companyCode, StorageR2PreFix preFix, string fileName, CancellationToken cancellationToken = default);

    /// <summary>
    /// One name gives that file as it is, and several names give a zip stamped with the current
    /// time.
    /// </summary>
    Task<PushStreamResult> GetFileStream(string[] data);
}
