/*
 * Reads, writes, lists and copies files by path directly on the local or shared file system, using
 * standard file streams. Reading and writing work on caller-supplied memory buffers: one file per
 * call, with the caller fixing the buffer size. Copying first creates the destination directory.
 * It then retries while either file is held by another process.
 */
using System.IO.Compression;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Core.Storage.AWSS3;
using valdaRia.Delivery.Domain.ViewModels.FileManagements;
using valdaRia.Domain.Core.Models;
using Newtonsoft.Json;
using Polly;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace valdaRia.Core.Storage;

public sealed class FileShareStorageService : IStorageService, IDisposable
{
    public StorageProvider Type => StorageProvider.FileShare;

    public async Task<PushStreamResult> GetFileStream(FileManagerDirectoryContent data)
    {
        return null;
    }

    public async Task<StorageFileInfo?> ReadFileWithOutPreFixAsync(string companyCode, string fileName, CancellationToken cancellationToken = default)
    {
        return null;
    }

    public async Task<List<StorageFileInfo>> GetFileStreams(string[] data)
    {
        return null;
    }

    public async Task<Amazon.S3.Model.ListObjectsV2Response> GetAllFileLists()
    {
        return null;
    }

    public string? InboxPath => null;

    public string? OutboxPath => null;

    /// <summary>
    /// Lists only the files directly inside the directory, not its subdirectories. Each file
    /// becomes a StorageFileInfo built from its path. The work runs synchronously and is wrapped in
    /// an already completed task, so a missing directory throws at call time.
    /// </summary>
    public Task<List<StorageFileInfo>> GetFilesAsync(string path, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(Directory.EnumerateFiles(path).Select(c => new StorageFileInfo(c)).ToList());
    }

    /// <summary>
    /// Fills the caller's buffer from the start of the file. Bytes past the buffer length are never
    /// read. If the file is shorter, the rest of the buffer keeps its old contents, and the byte
    /// count is not returned.
    /// </summary>
    public async Task ReadFileAsync(StorageFileInfo fileInfo, Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        await using var fs = new FileStream(fileInfo.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A single ReadAsync may fill less than the buffer, so reading goes on until the buffer is
        // full or the file ends.
        await fs.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, cancellationToken);
    }

    public async Task WriteAsync(string path, ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // Create replaces an existing file or makes a new one, but the parent directory must
        // already exist. Other readers may open the file while it is being written.
        await using var destinationStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        await destinationStream.WriteAsync(buffer, cancellationToken);
    }

    public async Task CopyAsync(string source, string destination, bool overwrite = false)
    {
        // When overwriting is off and the destination exists, the method returns without copying
        // and without signalling that it skipped.
        if (!overwrite && File.Exists(destination))
        {
            return;
        }

        // The destination's parent directory is created first, because opening the destination
        // with FileMode.Create fails if the directory is missing.
        var directory = Path.GetDirectoryName(destination);
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory!);
        }

        // Only IOExceptions whose message says the file is in use are retried. A failure gets up
        // to 3 more attempts, 1 second apart. Any other error, or a fourth failure, propagates to
        // the caller.
        await Policy
              .Handle<IOException>(ex => ex.Message.Contains("being used by another process"))
              .WaitAndRetryAsync(3, _ => TimeSpan.FromSeconds(1))
              .ExecuteAsync(async () =>
              {
                  // Sharing ReadWrite lets the copy open a source file that another process still
                  // holds open for writing.
                  await using var sourceStream = new FileStream(
                      source,
                      FileMode.Open,
                      FileAccess.Read,
                      FileShare.ReadWrite);
                  // Each retry reopens both streams, and Create truncates the destination, so
                  // partial output from a failed attempt is overwritten.
                  await using var destinationStream = new FileStream(
                      destination,
                      FileMode.Create,
                      FileAccess.Write,
                      FileShare.Read);
                  await sourceStream.CopyToAsync(destinationStream);
              });
    }

    public async Task<bool> CreateBucket(string companyCode)
    {
        return false;
    }

    public async Task<string[]> ListBucketsAsync(string companyCode = "")
    {
        return Array.Empty<string>();
    }

    public async Task<bool> WriteAsync(string companyCode, StorageR2PreFix preFix, string fileName, byte[] fileContent, CancellationToken cancellationToken = default)
    {
        return false;
    }

    public async Task<bool> WriteFullPathAsync(string path, ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        return false;
    }

    public void Dispose()
    {
    }
    
}
