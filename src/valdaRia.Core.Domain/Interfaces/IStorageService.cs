/*
 * Sets out what each storage service offers, and the factory returns every service as this type.
 * Plain-path calls suit the file share. The company-and-prefix calls, the bucket calls and the
 * listing calls serve the cloud services. Disposing a service ends its use, which is why callers
 * wrap it in using.
 */
using Amazon.S3.Model;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Models.Enums;

namespace valdaRia.Core.Domain.Interfaces;

/// <summary>
/// What every storage provider offers; the factory hands each service out as this.
/// </summary>
public interface IStorageService : IDisposable
{
    StorageProvider Type { get; }

    string? InboxPath { get; }

    string? OutboxPath { get; }

    /// <summary>
    /// In the S3 and R2 tests the path argument is not used for the listing: S3 lists its inbox
    /// path and R2 lists the outbox.
    /// </summary>
    Task<List<StorageFileInfo>> GetFilesAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>
    /// The file share and S3 fill the caller's buffer; the R2 tests pass an empty buffer and read
    /// Content and Length instead.
    /// </summary>
    Task ReadFileAsync(StorageFileInfo fileInfo, Memory<byte> buffer, CancellationToken cancellationToken = default);

    Task WriteAsync(string path, ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default);

    Task CopyAsync(string source, string destination, bool overwrite = false);

    /// <summary>
    /// The tests expect true when the bucket is made and false when it already exists.
    /// </summary>
    Task<bool> CreateBucket(string companyCode);

    Task<string[]> ListBucketsAsync(string companyCode = "");

    Task<StorageFileInfo?> ReadFileWithOutPreFixAsync(string companyCode, string fileName, CancellationToken cancellationToken = default);

    Task<bool> WriteAsync(string companyCode, StorageR2PreFix preFix, string fileName, byte[] fileContent, CancellationToken cancellationToken = default);

    Task<bool> WriteFullPathAsync(string path, ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default);

    Task<List<StorageFileInfo>> GetFileStreams(string[] data);

    /// <summary>
    /// The R2 tests expect at most three keys back, in key order.
    /// </summary>
    Task<ListObjectsV2Response> GetAllFileLists();
}
