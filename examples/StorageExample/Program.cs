// The caller's part: a SQLite database with three companies, then each company's storage from the
// factory. Run through stubs/s3/run.sh, which serves S3 and R2 on this machine.
using System.IO.Compression;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Core.Storage;
using valdaRia.Domain.Core.Models;
using ProviderType = valdaRia.Domain.Core.Models.Enums.StorageProvider;

// The R2 settings below use this endpoint as their R2Url, so the example stops here before it
// creates anything.
var endpoint = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3")
    ?? throw new InvalidOperationException("Run this through stubs/s3/run.sh");
// A new folder each run holds the database, one output folder per company and the downloaded zip.
var work = Directory.CreateTempSubdirectory("storage-example").FullName;

var options = new DbContextOptionsBuilder<ValdaRiaDbContext>().UseSqlite($"Data Source={work}/app.db").Options;
using var db = new ValdaRiaDbContext(options);
db.Database.EnsureCreated();
db.CompanyStorageProviders.Add(new CompanyStorageProvider
{
    CompanyCode = "GLOBEX", IsActive = true, StorageProviderType = ProviderType.AmazonS3,
    ConnectionString = JsonConvert.SerializeObject(new { BucketName = "storage", AccessKey = "S3RVER", SecretKey = "S3RVER",
        InboxPath = "GLOBEX/inbox", OutboxPath = "outbox", Region = "us-east-1" })
});
// This row has no connection string because R2 takes its settings from master row 10010.
db.CompanyStorageProviders.Add(new CompanyStorageProvider { CompanyCode = "ACME", IsActive = true, StorageProviderType = ProviderType.CloudflareR2 });
db.MasterTypes.Add(new MasterType
{
    Id = 10010,
    Value = JsonConvert.SerializeObject(new { AccessKey = "S3RVER", SecretKey = "S3RVER", R2Url = endpoint, R2Bucket = "r2-storage" })
});
db.SaveChanges();

var factory = new StorageProviderFactory(db);
// FILECO has no storage row, so the factory gives it the file share.
foreach (var code in new[] { "FILECO", "GLOBEX", "ACME" })
{
    var outputPath = Directory.CreateDirectory(Path.Combine(work, code)).FullName;
    using var storage = await factory.CreateStorageProviderAsync(new Company { CompanyCode = code }, outputPath);
    Console.WriteLine($"== {code}: {storage.Type}");
    var a = Encoding.UTF8.GetBytes($"<invoice company=\"{code}\" no=\"1\"/>");
    var b = Encoding.UTF8.GetBytes($"<invoice company=\"{code}\" no=\"2\"/>");
    switch (storage)
    {
        case IStorageR2Service r2:
            await r2.WriteAsync(Path.Combine(outputPath, "a.xml"), a);
            await r2.WriteAsync(Path.Combine(outputPath, "b.xml"), b);
            // On R2 the path argument is ignored and the listing is the outbox.
            foreach (var file in await r2.GetFilesAsync(outputPath)) Console.WriteLine($"stored {file.Path}{(file.Length > 0 ? $" ({file.Length} bytes)" : "")}");
            var read = await r2.ReadFileAsync(code, StorageR2PreFix.outbox, "a.xml");
            Console.WriteLine($"read {read!.Path}: {Encoding.UTF8.GetString(read.Content.Span)}");
            // With two names the download is a zip named "Files_yyyyMMdd_HHmmss.zip". With one
            // name it would be that file itself.
            var download = await r2.GetFileStream(["a.xml", "b.xml"]);
            var zipPath = Path.Combine(work, download.FileDownloadName);
            // The block disposes the file stream, so the zip is complete on disk before OpenRead
            // opens it.
            await using (var zipFile = new FileStream(zipPath, FileMode.Create, FileAccess.ReadWrite))
            {
                await download.WriteToAsync(zipFile);
            }
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                Console.WriteLine($"downloaded {download.FileDownloadName}: {string.Join(", ", zip.Entries.Select(e => $"{e.Name} ({e.Length} bytes)"))}");
            }
            break;
        case { Type: StorageProvider.Amazon }:
            // S3 ignores the path on listing and lists the row's inbox path, so these writes go to
            // the inbox.
            await storage.WriteAsync(code, StorageR2PreFix.inbox, "a.xml", a);
            await storage.WriteAsync(code, StorageR2PreFix.inbox, "b.xml", b);
            await PrintFilesAndReadFirst(storage, outputPath);
            break;
        default:
            await storage.WriteAsync(Path.Combine(outputPath, "a.xml"), a);
            await storage.WriteAsync(Path.Combine(outputPath, "b.xml"), b);
            await PrintFilesAndReadFirst(storage, outputPath);
            break;
    }
}

// The files are sorted by path, so the first one read is a.xml. With no files, files[0] throws.
static async Task PrintFilesAndReadFirst(IStorageService storage, string path)
{
    var files = (await storage.GetFilesAsync(path)).OrderBy(f => f.Path).ToList();
    foreach (var file in files) Console.WriteLine($"stored {file.Path}{(file.Length > 0 ? $" ({file.Length} bytes)" : "")}");
    // The file share lists paths without sizes and reads into the caller's buffer; S3 gives both.
    var buffer = new byte[storage.Type == StorageProvider.FileShare ? new FileInfo(files[0].Path).Length : files[0].Length];
    await storage.ReadFileAsync(files[0], buffer);
    Console.WriteLine($"read {files[0].Path}: {Encoding.UTF8.GetString(buffer)}");
}
