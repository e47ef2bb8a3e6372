/*
 * Stores and fetches files in an Amazon S3 bucket through the storage-service interface, with
 * settings parsed from the company provider's JSON connection string. One client is created on
 * first use, shared by every call, and released by Dispose. Listing and reading work under the
 * configured inbox prefix and fill a buffer the caller supplies. Writes and copies map a local
 * output path onto the outbox prefix through CreatePath, and a second write overload keys objects
 * by company code and prefix. MoveAsync saves file.Content, which ReadFileAsync sets, to a local
 * file and then deletes the object from the bucket.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Delivery.Domain.ViewModels.FileManagements;
using valdaRia.Domain.Core.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using static valdaRia.Core.Domain.Constants.E_InvoiceConstant;

namespace valdaRia.Core.Storage.AWSS3;

public sealed class AmazonS3StroageService(CompanyStorageProvider companyStorageProvider, string outputPath)
    : IStorageService
{
    #region Fields

    /// <summary>
    /// Parsed once at construction, so a connection string that is not valid JSON throws here and
    /// the service is never built.
    /// </summary>
    private readonly AmazonS3StorageSetting amazonS3StorageSetting = JObject.Parse(companyStorageProvider.ConnectionString).ToObject<AmazonS3StorageSetting>();

    /// <summary>
    /// The local root that CreatePath swaps for a bucket prefix.
    /// </summary>
    private readonly string outputPath = outputPath;

    /// <summary>
    /// Stays null until AwsClient is first read, so Dispose has nothing to release if no call was
    /// made.
    /// </summary>
    private AmazonS3Client awsClient;

    #endregion

    #region Properties

    public StorageProvider Type => StorageProvider.Amazon;

    public string InboxPath => amazonS3StorageSetting.InboxPath;

    public string OutboxPath => amazonS3StorageSetting.OutboxPath;

    /// <summary>
    /// Builds the client on first access from the stored key pair and falls back to the
    /// ap-southeast-1 region when Region is null.
    /// </summary>
    private AmazonS3Client AwsClient =>
        this.awsClient ??= new AmazonS3Client(
            amazonS3StorageSetting.AccessKey,
            amazonS3StorageSetting.SecretKey,
            RegionEndpoint.GetBySystemName(amazonS3StorageSetting.Region ?? "ap-southeast-1"));
    
    #endregion


    public async Task<List<StorageFileInfo>> GetFilesAsync(string path, CancellationToken cancellationToken = default)
    {
        ListObjectsV2Response response = await AwsClient.ListObjectsV2Async(new ListObjectsV2Request
        {
            BucketName = amazonS3StorageSetting.BucketName,
            Prefix = amazonS3StorageSetting.InboxPath
        }, cancellationToken);

        // A non-OK status gives an empty list rather than an exception, and zero-length objects
        // are left out.
        return response.HttpStatusCode != HttpStatusCode.OK
            ? []
            : response.S3Objects.Where(it => it.Size > 0).Select(it => new StorageFileInfo(it.Key) { Length = it.Size }).ToList();
    }

    public async Task ReadFileAsync(StorageFileInfo fileInfo, Memory<byte> buffer,
        CancellationToken cancellationToken = default)
    {
        using var response = await AwsClient.GetObjectAsync(amazonS3StorageSetting.BucketName, fileInfo.Path, cancellationToken);

        int total = 0;
        int read;
        // A single ReadAsync may return fewer bytes than asked, so the loop runs until the buffer
        // is full or the stream ends. For example, a 10-byte buffer with reads of 4 and then 6
        // bytes ends with total at 10.
        while (total < buffer.Length
            && (read = await response.ResponseStream.ReadAsync(buffer.Slice(total), cancellationToken)) > 0)
        {
            total += read;
        }

        // The whole buffer is stored even if the stream ended early, so it should be sized from
        // the Length that GetFilesAsync reports.
        fileInfo.Content = buffer;
    }

    public void Dispose()
    {
        this.awsClient?.Dispose();
    }

    public async Task MoveAsync(StorageFileInfo file, string moveTo, bool overwrite)
    {
        // FileMode.Create creates the local file or truncates an existing one.
        using var fs = new FileStream(moveTo, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);

        await fs.WriteAsync(file.Content);

        // The delete runs only after the local write has finished, so a failed write leaves the
        // object in the bucket.
        await AwsClient.DeleteObjectAsync(amazonS3StorageSetting.BucketName, file.Path);
    }

    public async Task WriteAsync(string path, ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // With outputPath "C:\out" and OutboxPath "outbox", the path "C:\out\a\b.xml" becomes the
        // key "outbox/a/b.xml".
        var writePath = CreatePath(OutboxPath, path);

        using var stream = new MemoryStream();

        var request = new PutObjectRequest
        {
            BucketName = amazonS3StorageSetting.BucketName,
            AutoCloseStream = true,
            InputStream = stream,
            Key = writePath
        };

        await request.InputStream.WriteAsync(buffer, cancellationToken);

        // The write leaves the position at the end of the stream, so it is rewound here; otherwise
        // the upload would read no bytes.
        stream.Position = 0;

        await this.AwsClient.PutObjectAsync(request, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    public async Task CopyAsync(string source, string destination, bool overwrite = false)
    {
        var writePath = CreatePath(OutboxPath, destination);

        // FilePath makes the SDK read the upload from the local file at source instead of from a
        // stream.
        var request = new PutObjectRequest
        {
            BucketName = amazonS3StorageSetting.BucketName,
            AutoCloseStream = true,
            FilePath = source,
            Key = writePath
        };

        await this.AwsClient.PutObjectAsync(request).ConfigureAwait(continueOnCapturedContext: false);
    }

    private string CreatePath(string dir, string path)
    {
        // Replace changes every occurrence of outputPath, not only a leading one, and backslashes
        // become the forward slashes that S3 keys use.
        return path.Replace(outputPath, dir).Replace('\\', '/');
    }

    public async Task<bool> CreateBucket(string companyCode)
    {
        return false;
    }

    public async Task<string[]> ListBucketsAsync(string companyCode = "")
    {
        return [];
    }

    public async Task<StorageFileInfo> ReadFileWithOutPreFixAsync(string companyCode, string fileName,
    CancellationToken cancellationToken = default)
    {
        return null;
    }

    public async Task<bool> WriteAsync(string companyCode, StorageR2PreFix preFix, string fileName, byte[] fileContent, CancellationToken cancellationToken = default)
    {
        try
        {
            // The key becomes the uppercased company code followed by the prefix name, e.g.
            // "ACME/inbox", so each company's files stay apart.
            var path = $"{companyCode.ToUpper()}/{preFix}";

            using var memoryStream = new MemoryStream(fileContent);

            var putObjectRequest = new PutObjectRequest
            {
                BucketName = amazonS3StorageSetting.BucketName,
                Key = path + "/" + fileName,
                InputStream = memoryStream,
                DisablePayloadSigning = true,
            };

            var putObjectResponse = await AwsClient.PutObjectAsync(putObjectRequest, cancellationToken);

            // Any status other than 200 is reported as false.
            if (putObjectResponse.HttpStatusCode == HttpStatusCode.OK) return true;
            else return false;
        }
        catch (AmazonS3Exception ex)
        {
            Console.WriteLine($"Error write object: '{ex.Message}'");

            return false;
        }
    }

    public async Task<bool> WriteFullPathAsync(string path, ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        return false;
    }

    public async Task<PushStreamResult> GetFileStream(FileManagerDirectoryContent data)
    {
        return null;
    }

    public async Task<List<StorageFileInfo>> GetFileStreams(string[] data)
    {
        return null;
    }

    public async Task<ListObjectsV2Response> GetAllFileLists()
    {
        return null;
    }
}
