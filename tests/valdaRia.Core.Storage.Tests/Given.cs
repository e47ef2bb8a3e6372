/*
 * Each call builds its own in-memory database, so tests share no rows. The R2 master row is added
 * every time, next to any storage rows the test passes, and the factory then picks the service for
 * the company code.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Domain.Core.Models;
using ProviderType = valdaRia.Domain.Core.Models.Enums.StorageProvider;

namespace valdaRia.Core.Storage.Tests;

/// <summary>
/// The caller's part: a SQLite database with the rows a test needs, then the factory. S3 and R2 go to
/// the S3 stand-in that stubs/s3/run.sh starts.
/// </summary>
public static class Given
{
    /// <summary>
    /// A throw here happens during static initialisation, so every test that touches Given fails
    /// with a TypeInitializationException.
    /// </summary>
    public static readonly string Endpoint = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3")
        ?? throw new InvalidOperationException("Run the tests through stubs/s3/run.sh");

    public static async Task<IStorageService> StorageAsync(string companyCode, string outputPath, string r2Bucket,
        params CompanyStorageProvider[] rows)
    {
        // An in-memory SQLite database lives only while its connection is open, so the connection
        // is opened before the context uses it.
        var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        var db = new ValdaRiaDbContext(new DbContextOptionsBuilder<ValdaRiaDbContext>().UseSqlite(connection).Options);
        db.Database.EnsureCreated();
        // Passing no rows leaves the company without a storage row.
        db.CompanyStorageProviders.AddRange(rows);
        db.MasterTypes.Add(new MasterType
        {
            Id = 10010,
            Value = JsonConvert.SerializeObject(new { AccessKey = "S3RVER", SecretKey = "S3RVER", R2Url = Endpoint, R2Bucket = r2Bucket })
        });
        db.SaveChanges();
        return await new StorageProviderFactory(db).CreateStorageProviderAsync(new Company { CompanyCode = companyCode }, outputPath);
    }

    /// <summary>
    /// Every provider type gets the same S3 JSON; the defaults are an active row with inbox "inbox"
    /// and outbox "outbox".
    /// </summary>
    public static CompanyStorageProvider Row(string companyCode, ProviderType type, bool isActive = true, string inboxPath = "inbox") => new()
    {
        CompanyCode = companyCode,
        IsActive = isActive,
        StorageProviderType = type,
        ConnectionString = JsonConvert.SerializeObject(new { BucketName = "storage", AccessKey = "S3RVER", SecretKey = "S3RVER",
            InboxPath = inboxPath, OutboxPath = "outbox", Region = "us-east-1" })
    };

    /// <summary>
    /// The output path C:\out matches the local paths the R2 tests write under, so those paths map
    /// into the outbox.
    /// </summary>
    public static async Task<IStorageR2Service> R2Async(string companyCode, string r2Bucket = "r2-storage") =>
        (IStorageR2Service)await StorageAsync(companyCode, @"C:\out", r2Bucket, Row(companyCode, ProviderType.CloudflareR2));
}
