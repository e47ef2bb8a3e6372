/*
 * Stores and retrieves company files in an R2 bucket through the AWS S3 client. Most keys are the
 * upper-cased company code, then an inbox or outbox segment, then the file name. Settings come
 * from a JSON value parsed once in the constructor, and one S3 client is built lazily from them
 * and released by Dispose. Most members build a key and make one S3 call, while MoveAsync chains
 * CopyAsync and DeleteAsync, and GetFileStream reads outbox files through ReadFileAsync before
 * streaming them. Error handling differs per member: some print and return false or null, one
 * reports to Exceptionless, one rethrows, and others let exceptions pass.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Delivery.Domain.ViewModels.FileManagements;
using valdaRia.Domain.Core.Models;
using Exceptionless;
using Newtonsoft.Json.Linq;
using System.IO.Compression;

namespace valdaRia.Core.Storage.Cloudflare.R2
{
    /// <summary>
    /// CloudFlareStorageService - tác vụ để tương tác với lưu trữ
    /// Lưu trữ [CompanyCode][/inbox hoặc outbox]/file
    /// </summary>
    public class CloudFlareStorageService : IStorageR2Service
    {
        /// <summary>
        /// Deserialized from the MasterType JSON in the constructor; supplies the keys, the R2
        /// endpoint URL and the bucket that nearly every member uses.
        /// </summary>
        private readonly CloudFlareStorageSetting cloudFlareStorageSetting;
        /// <summary>
        /// Supplies the company code for members that take no companyCode argument, such as the
        /// path-based WriteAsync, ReadFileAsync(StorageFileInfo) and GetFileStream.
        /// </summary>
        private readonly Company _company;
        /// <summary>
        /// Local path root that CreatePath replaces with the outbox segment, so that a local output
        /// path maps onto an object key.
        /// </summary>
        private readonly string outputPath;
        /// <summary>
        /// Null until S3Client is first read, and Dispose only disposes it if it was created.
        /// </summary>
        private AmazonS3Client? s3Client;

        public CloudFlareStorageService(MasterType cloudFlareStorageSetting, Company company, string outputPath)
        {
            // A malformed JSON value throws here, and JSON lacking a property leaves that setting
            // null.
            this.cloudFlareStorageSetting = JObject.Parse(cloudFlareStorageSetting.Value).ToObject<CloudFlareStorageSetting>();
            this._company = company;
            this.outputPath = outputPath;
        }

        public StorageProvider Type => StorageProvider.CloudFlareR2;
        /// <summary>
        /// The client is created on first use and reused afterwards; Dispose disposes it.
        /// </summary>
        private AmazonS3Client S3Client
        {
            get
            {
                if (s3Client is not null) return s3Client;
                var credentials = new BasicAWSCredentials(cloudFlareStorageSetting.AccessKey, cloudFlareStorageSetting.SecretKey);

                // Only ServiceURL is set, which points the S3 client at the R2 endpoint.
                var config = new AmazonS3Config
                {
                    ServiceURL = cloudFlareStorageSetting.R2Url,
                };
                return s3Client = new AmazonS3Client(credentials, config);
            }
        }

        /// <summary>
        /// Both prefixes are enum member names, so keys contain the literal segments inbox and
        /// outbox.
        /// </summary>
        public string InboxPath => StorageR2PreFix.inbox.ToString();
        public string OutboxPath => StorageR2PreFix.outbox.ToString();




        /// <summary>
        /// Copies within the one configured bucket. For example, company acme moving a.pdf from
        /// inbox to outbox uses source key ACME/inbox/a.pdf and destination key ACME/outbox/a.pdf.
        /// </summary>
        public async Task<bool> CopyAsync(string companyCode, StorageR2PreFix source, StorageR2PreFix destination, string fileName, bool overwrite = false)
        {
            try
            {
                var copyObjectRequest = new CopyObjectRequest
                {
                    SourceBucket = cloudFlareStorageSetting.R2Bucket,
                    SourceKey = $"{companyCode.ToUpper()}/{source}/{fileName}",
                    DestinationBucket = cloudFlareStorageSetting.R2Bucket,
                    DestinationKey = $"{companyCode.ToUpper()}/{destination}/{fileName}"
                };


                var response = await S3Client.CopyObjectAsync(copyObjectRequest);

                // Success is exactly HTTP 200. Only AmazonS3Exception is caught and turned into
                // false, and other exception types reach the caller.
                return response.HttpStatusCode == System.Net.HttpStatusCode.OK;
            }
            catch (AmazonS3Exception amazonS3Exception)
            {
                Console.WriteLine($"Error copying object: '{amazonS3Exception.Message}'");
            }

            return false;
        }

        public void Dispose()
        {
            s3Client?.Dispose();
        }


        /// <summary>
        /// Lists keys under COMPANY/prefix with no trailing slash, so a key such as ACME/inboxOld/x
        /// would also match. A single request is sent and no continuation token is followed, so at
        /// most one page of keys comes back.
        /// </summary>
        public async Task<List<StorageFileInfo>> GetFilesAsync(string companyCode, StorageR2PreFix preFix, CancellationToken cancellationToken = default)
        {
            var response = await S3Client.ListObjectsV2Async(new ListObjectsV2Request
            {
                BucketName = cloudFlareStorageSetting.R2Bucket,
                Prefix = companyCode.ToUpper() + "/" + preFix.ToString()
            }, cancellationToken);

            // A non-200 status yields an empty list instead of an error.
            if (response.HttpStatusCode != System.Net.HttpStatusCode.OK)
            {
                return new List<StorageFileInfo>();
            }
            // Zero-size objects are dropped, and each result is built from the full key and
            // carries the object size.
            return response.S3Objects.Where(it => it.Size > 0).Select(it => new StorageFileInfo(it.Key)
            {
                Length = it.Size,
            }).ToList();
        }

        /// <summary>
        /// In S3, a delete of a key that does not exist also answers 204, so true does not prove
        /// that the object existed.
        /// </summary>
        public async Task<bool> DeleteAsync(string companyCode, StorageR2PreFix preFix, string fileName, CancellationToken cancellationToken = default)
        {
            var response = await S3Client.DeleteObjectAsync(new DeleteObjectRequest
            {
                BucketName = cloudFlareStorageSetting.R2Bucket,
                Key = $"{companyCode.ToUpper()}/{preFix}/{fileName}"
            });
            // Exceptions are not caught here; S3 and R2 answer a delete with 204 No Content.
            return response.HttpStatusCode is System.Net.HttpStatusCode.OK or System.Net.HttpStatusCode.NoContent;
        }

        /// <summary>
        /// No inbox or outbox segment is added, so fileName must carry it itself. For example,
        /// outbox/a.pdf reads ACME/outbox/a.pdf.
        /// </summary>
        public async Task<StorageFileInfo?> ReadFileWithOutPreFixAsync(string companyCode, string fileName, CancellationToken cancellationToken = default)
        {
            var request = new GetObjectRequest
            {
                BucketName = cloudFlareStorageSetting.R2Bucket,
                Key = companyCode.ToUpper() + "/" + fileName
            };
            // GetObject sits outside the try, so a missing key or other S3 error here propagates.
            // Only S3 errors raised while copying the body return null.
            using var response = await S3Client.GetObjectAsync(request, cancellationToken);
            try
            {
                using var ms = new MemoryStream();
                // The whole object is buffered in memory before it is returned.
                await response.ResponseStream.CopyToAsync(ms, cancellationToken);
                // The path is the response key, or empty when the response carries none.
                var fileInfo = new StorageFileInfo(response.Key ?? "");
                var fileVal = ms.ToArray();
                fileInfo.Content = new Memory<byte>(fileVal);
                fileInfo.Length = fileVal.Length;
                return fileInfo;
            }
            catch (AmazonS3Exception amazonS3Exception)
            {
                Console.WriteLine($"Error read object: '{amazonS3Exception.Message}'");
            }
            return null;
        }

        /// <summary>
        /// Looks for the file by listing with the full key as prefix instead of fetching it, so
        /// only key and size come back and no content is downloaded.
        /// </summary>
        public async Task<StorageFileInfo?> GetFileAsync(string companyCode, StorageR2PreFix preFix, string fileName, CancellationToken cancellationToken = default)
        {
            try
            {
                var key = $"{companyCode.ToUpper()}/{preFix}/{fileName}";
                var response = await S3Client.ListObjectsV2Async(new ListObjectsV2Request
                {
                    BucketName = cloudFlareStorageSetting.R2Bucket,
                    Prefix = key
                }, cancellationToken);

                if (response.HttpStatusCode != System.Net.HttpStatusCode.OK)
                {
                    return null;
                }
                // Only the exact key counts; the prefix listing also returns longer names.
                return response.S3Objects.Where(it => it.Size > 0 && it.Key == key).Select(it => new StorageFileInfo(it.Key)
                {
                    Length = it.Size,
                }).FirstOrDefault();
            }
            catch (AmazonS3Exception amazonS3Exception)
            {
                Console.WriteLine($"Error get object: '{amazonS3Exception.Message}'");
            }
            return null;
        }

        public async Task<bool> CreateBucket(string companyCode)
        {
            try
            {
                var listBucketsResponse = await S3Client.ListBucketsAsync();
                // The bucket name is compared with case-sensitive Equals. Returns false both when
                // the bucket already exists and on an S3 error.
                if (listBucketsResponse != null && listBucketsResponse.Buckets.Any(c => c.BucketName.Equals(cloudFlareStorageSetting.R2Bucket)))
                {
                    return false;
                }
                // UseClientRegion has the SDK create the bucket in the client's region.
                var requestCreateBucket = new PutBucketRequest
                {
                    BucketName = cloudFlareStorageSetting.R2Bucket,
                    UseClientRegion = true,
                };
                var response = await S3Client.PutBucketAsync(requestCreateBucket);
                return response.HttpStatusCode == System.Net.HttpStatusCode.OK;
            }
            catch (AmazonS3Exception amazonS3Exception)
            {
                Console.WriteLine($"Error create bucket object: '{amazonS3Exception.Message}'");
                return false;
            }
        }

        /// <summary>
        /// With no company code, every bucket name is returned. With one, it is upper-cased and
        /// only a bucket with exactly that name is returned, so the array has zero or one entries.
        /// </summary>
        public async Task<string[]> ListBucketsAsync(string companyCode = "")
        {
            if (string.IsNullOrEmpty(companyCode))
            {
                var response = await S3Client.ListBucketsAsync();
                response.Buckets.ToList().ForEach(c =>
                {
                    Console.WriteLine(c.BucketName);
                });

                return response.Buckets.Select(c => c.BucketName).ToArray();

            }
            else
            {
                companyCode = companyCode.ToUpper();
                var response = await S3Client.ListBucketsAsync();
                response.Buckets.Where(c => c.BucketName.Equals(companyCode)).ToList().ForEach(c =>
                {
                    Console.WriteLine(c.BucketName);
                });

                return response.Buckets.Where(c => c.BucketName.Equals(companyCode)).Select(c => c.BucketName).ToArray();
            }
        }

        /// <summary>
        /// Lists the outbox of the company passed to the constructor.
        /// </summary>
        public async Task<List<StorageFileInfo>> GetFilesAsync(string path, CancellationToken cancellationToken = default)
        {
            return await GetFilesAsync(_company.CompanyCode, StorageR2PreFix.outbox, cancellationToken);
        }

        /// <summary>
        /// Writes the already-loaded Content to the local file moveTo, creating or truncating it,
        /// then deletes the remote object COMPANY/prefix/Name. Content must be filled first, for
        /// example by ReadFileAsync(StorageFileInfo).
        /// </summary>
        public async Task MoveAsync(StorageFileInfo file, string moveTo, bool overwrite)
        {
            using var fs = new FileStream(moveTo, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            await fs.WriteAsync(file.Content);
            // Contains matches anywhere in the path, so an outbox path whose file name contains
            // inbox would pick the inbox prefix.
            if (file.Path.Contains(StorageR2PreFix.inbox.ToString()))
            {
                await DeleteAsync(_company.CompanyCode, StorageR2PreFix.inbox, file.Name);
                return;
            }
            await DeleteAsync(_company.CompanyCode, StorageR2PreFix.outbox, file.Name);
        }

        /// <summary>
        /// If the copy fails, nothing is deleted. If the delete fails, the file exists under both
        /// prefixes and false is returned.
        /// </summary>
        public async Task<bool> MoveAsync(string companyCode, StorageR2PreFix source, StorageR2PreFix destination, string fileName, bool overwrite = false)
        {
            if (await CopyAsync(companyCode, source, destination, fileName, overwrite))
            {
                if (await DeleteAsync(companyCode, source, fileName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads COMPANY/fileInfo.Path into fileInfo, filling Content and Length. Any exception is
        /// reported to Exceptionless with the request and does not reach the caller.
        /// </summary>
        public async Task ReadFileAsync(StorageFileInfo fileInfo, Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var request = new GetObjectRequest
            {
                BucketName = cloudFlareStorageSetting.R2Bucket,
                Key = _company.CompanyCode.ToUpper() + "/" + fileInfo.Path,
            };
            // Normalize path separator for S3
            request.Key = request.Key.Replace('\\', '/');

            try
            {
                using var response = await S3Client.GetObjectAsync(request, cancellationToken);
                using var ms = new MemoryStream();
                await response.ResponseStream.CopyToAsync(ms, cancellationToken);
                var fileVal = ms.ToArray();
                fileInfo.Content = new Memory<byte>(fileVal);
                fileInfo.Length = fileVal.Length;
                LogReadFileSuccess(request, fileInfo);
            }
            catch (Exception ex)
            {
                // Length 0 marks the failed read, and Content keeps whatever it held before.
                fileInfo.Length = 0;
                ex.ToExceptionless()
                  .AddObject(request, nameof(request))
                  .Submit();
            }
        }

        /// <summary>
        /// The returned path is prefix/fileName without the company code, which is the form that
        /// ReadFileAsync(StorageFileInfo) prepends the company to.
        /// </summary>
        public async Task<StorageFileInfo?> ReadFileAsync(string companyCode, StorageR2PreFix preFix, string fileName, CancellationToken cancellationToken = default)
        {
            var fileInfo = new StorageFileInfo(preFix.ToString() + "/" + fileName);
            var request = new GetObjectRequest
            {
                BucketName = cloudFlareStorageSetting.R2Bucket,
                Key = NormalizePath($"{companyCode.ToUpper()}/{preFix}/{fileName}")
            };

            // As in ReadFileWithOutPreFixAsync, errors from GetObject propagate, and null comes
            // back only when copying the body raises an S3 error.
            using var response = await S3Client.GetObjectAsync(request, cancellationToken);
            try
            {
                using var ms = new MemoryStream();
                await response.ResponseStream.CopyToAsync(ms, cancellationToken);
                var fileVal = ms.ToArray();
                fileInfo.Content = new Memory<byte>(fileVal);
                fileInfo.Length = fileVal.Length;
            }
            catch (AmazonS3Exception amazonS3Exception)
            {
                Console.WriteLine($"Error read object: '{amazonS3Exception.Message}'");
                return null;
            }

            return fileInfo;
        }

        /// <summary>
        /// Logs successful file read operation using CreateFeatureUsage for better categorization
        /// </summary>
        private static void LogReadFileSuccess(GetObjectRequest request, StorageFileInfo fileInfo)
        {
            // Records a feature-usage event, not an error, carrying the bucket, key, file name and
            // length.
            ExceptionlessClient.Default
                .CreateFeatureUsage("Read File From R2")
                .AddObject(request.BucketName, "request.bucketName")
                .AddObject(request.Key, "request.key")
                .AddObject(fileInfo.Name, "fileInfo.name")
                .AddObject(fileInfo.Length, "fileInfo.length")
                .Submit();
        }

        /// <summary>
        /// Maps a local path to an outbox key through CreatePath. For example, outputPath C:\out
        /// and path C:\out\a.pdf become outbox/a.pdf, which is stored as ACME/outbox/a.pdf.
        /// </summary>
        public async Task WriteAsync(string path, ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var writePath = CreatePath(OutboxPath, path);
            try
            {
                using (var memoryStream = new MemoryStream())
                {
                    var request = new PutObjectRequest
                    {
                        BucketName = cloudFlareStorageSetting.R2Bucket,
                        AutoCloseStream = true,
                        Key = _company.CompanyCode.ToUpper() + "/" + writePath,
                        InputStream = memoryStream,
                        DisablePayloadSigning = true,
                    };

                    // The position must go back to 0 after writing, or the upload would start
                    // reading at the end of the stream and send an empty body.
                    await request.InputStream.WriteAsync(buffer, cancellationToken);
                    request.InputStream.Position = 0;

                    await S3Client.PutObjectAsync(request, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (AmazonS3Exception amazonS3Exception)
            {
                // The error is printed and rethrown, so the caller knows the file was not stored.
                Console.WriteLine($"Error write object: '{amazonS3Exception.Message}'");
                throw;
            }
        }

        /// <summary>
        /// Uploads to COMPANY/prefix/fileName, logs the key to Exceptionless, and returns whether
        /// the status was 200. S3 errors return false.
        /// </summary>
        public async Task<bool> WriteAsync(string companyCode, StorageR2PreFix preFix, string fileName, byte[] fileContent, CancellationToken cancellationToken = default)
        {
            try
            {
                // The company code is upper-cased, as in every other member.
                var key = $"{companyCode.ToUpper()}/{preFix}";
                // The stream wraps fileContent directly and starts at position 0, so no rewind is
                // needed before the put.
                using (var memoryStream = new MemoryStream(fileContent))
                {
                    var request = new PutObjectRequest()
                    {
                        BucketName = cloudFlareStorageSetting.R2Bucket,
                        Key = NormalizePath(key + "/" + fileName),
                        InputStream = memoryStream,
                        DisablePayloadSigning = true,
                    };

                    var response = await S3Client.PutObjectAsync(request);

                    ExceptionlessClient.Default.CreateLog("R2",
                        $"File {fileName} uploaded to {key}")
                        .AddObject(request.Key, "request.key")
                        .AddObject(request.BucketName, "request.bucketName")
                        .Submit();

                    return response.HttpStatusCode == System.Net.HttpStatusCode.OK;
                }
            }
            catch (AmazonS3Exception amazonS3Exception)
            {
                Console.WriteLine($"Error write object: '{amazonS3Exception.Message}'");
                return false;
            }

        }

        /// <summary>
        /// Uploads the local file at source to the outbox key that CreatePath derives from
        /// destination. The task is returned unawaited, so upload errors surface wherever it is
        /// awaited.
        /// </summary>
        public Task CopyAsync(string source, string destination, bool overwrite = false)
        {
            var writePath = CreatePath(OutboxPath, destination);
            var request = new PutObjectRequest
            {
                BucketName = cloudFlareStorageSetting.R2Bucket,
                AutoCloseStream = true,
                FilePath = source,
                DisablePayloadSigning = true,
                Key = _company.CompanyCode.ToUpper() + "/" + writePath,
            };

            return S3Client.PutObjectAsync(request);
        }

        /// <summary>
        /// Replaces every occurrence of outputPath, not just a leading one, then turns backslashes
        /// into slashes. A path without outputPath keeps its own text.
        /// </summary>
        private string CreatePath(string dir, string path)
        {
            return path.Replace(outputPath, dir).Replace('\\', '/');
        }

        /// <summary>
        /// Lists from a bucket named after the upper-cased company code, not the configured R2
        /// bucket, and returns at most 3 keys in the raw response.
        /// </summary>
        public async Task<ListObjectsV2Response> GetAllFileLists()
        {
            ListObjectsV2Request request = new ListObjectsV2Request
            {
                BucketName = _company.CompanyCode.ToUpper(),
                MaxKeys = 3,
            };
            return await S3Client.ListObjectsV2Async(request);
        }

        /// <summary>
        /// Reads each name from the current company's outbox and skips reads that return null. A
        /// single file is streamed as is, and any other count, including zero, is zipped.
        /// </summary>
        public async Task<PushStreamResult> GetFileStream(string[] data)
        {
            var files = new List<StorageFileInfo>();
            foreach (var fileName in data)
            {
                var file = await ReadFileAsync(_company.CompanyCode, StorageR2PreFix.outbox, fileName);
                if (file is not null)
                {
                    files.Add(file);
                }
            }

            if (files.Count == 1)
            {
                return new PushStreamResult(
                    async outputStream => await outputStream.WriteAsync(files.First().Content),
                    "application/octet-stream",
                    files.First().Name);
            }
            else
            {
                // The zip name is stamped with the current zoned time to the second, in
                // yyyyMMdd_HHmmss form.
                var zipFileName = $"Files_{ZonedDateTime.ZonedDateTimeHelper.Now:yyyyMMdd_HHmmss}.zip";
                return new PushStreamResult(
                    outputStream =>
                    {
                        // With leaveOpen false, outputStream is closed when the archive is
                        // disposed at the end of the callback. Entries are written synchronously,
                        // and a completed task is returned.
                        using var zip = new ZipArchive(outputStream, ZipArchiveMode.Update, false);
                        foreach (var item in files)
                        {
                            // Entry names come from each file's Name, so two files with the same
                            // name give duplicate entries.
                            var entry = zip.CreateEntry(item.Name);
                            using var ms = new MemoryStream(item.Content.ToArray());
                            using (var entryStream = entry.Open())
                            {
                                ms.CopyTo(entryStream);
                            }
                        }
                        return Task.CompletedTask;
                    },
                    "application/octet-stream",
                    zipFileName);
            }

        }

        /// <summary>
        /// Names go through ReadFileWithOutPreFixAsync, so each must include its inbox or outbox
        /// segment. Unlike GetFileStream, the files come back in memory instead of being streamed.
        /// </summary>
        public async Task<List<StorageFileInfo>> GetFileStreams(string[] data)
        {
            var files = new List<StorageFileInfo>();
            foreach (var fileName in data)
            {
                var file = await ReadFileWithOutPreFixAsync(_company.CompanyCode, fileName);
                if (file is not null)
                {
                    files.Add(file);
                }
            }
            return files;
        }

        /// <summary>
        /// Normalizes path separators to forward slash for S3/R2 compatibility.
        /// </summary>
        private static string NormalizePath(string path)
        {
            return path.Replace('\\', '/');
        }

        /// <summary>
        /// The key is path exactly as given, with no company code, prefix or separator
        /// normalization added. Returns true once the put completes and false on an S3 error.
        /// </summary>
        public async Task<bool> WriteFullPathAsync(string path, ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            try
            {
                using (var memoryStream = new MemoryStream())
                {
                    var request = new PutObjectRequest
                    {
                        BucketName = cloudFlareStorageSetting.R2Bucket,
                        AutoCloseStream = true,
                        Key = path,
                        InputStream = memoryStream,
                        DisablePayloadSigning = true,
                    };

                    // The rewind to 0 is needed for the same reason as in WriteAsync.
                    await request.InputStream.WriteAsync(buffer, cancellationToken);
                    request.InputStream.Position = 0;

                    await S3Client.PutObjectAsync(request, cancellationToken).ConfigureAwait(false);
                    return true;
                }
            }
            catch (AmazonS3Exception)
            {
                return false;
            }
        }
    }
}
