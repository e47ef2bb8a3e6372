/*
 * Checks the S3 service through the factory. It is built from a GLOBEX row whose inbox path is
 * "GLOBEX/inbox". Each test writes objects, then reads them back by key with a buffer sized to the
 * known length.
 */
using System.Text;
using Amazon.S3;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Core.Storage.AWSS3;
using ProviderType = valdaRia.Domain.Core.Models.Enums.StorageProvider;

namespace valdaRia.Core.Storage.Tests;

public class AmazonS3StroageServiceTests
{
    /// <summary>
    /// The cast only works because the factory returns the S3 class for an active AmazonS3 row; the
    /// R2 bucket argument plays no part here.
    /// </summary>
    private static async Task<AmazonS3StroageService> S3Async(string outputPath = @"C:\out") =>
        (AmazonS3StroageService)await Given.StorageAsync("GLOBEX", outputPath, "r2-storage", Given.Row("GLOBEX", ProviderType.AmazonS3, inboxPath: "GLOBEX/inbox"));

    /// <summary>
    /// The buffer is sized to the expected byte count, so the length must match the content
    /// exactly, e.g. 10 for "&lt;written/&gt;".
    /// </summary>
    private static async Task<string> ReadAsync(AmazonS3StroageService s3, string key, int length)
    {
        var buffer = new byte[length];
        await s3.ReadFileAsync(new StorageFileInfo(key), buffer);
        return Encoding.UTF8.GetString(buffer);
    }

    [Fact]
    public async Task ListsTheNonEmptyObjectsUnderTheInboxAndReadsOne()
    {
        using var s3 = await S3Async();
        Assert.True(await s3.WriteAsync("GLOBEX", StorageR2PreFix.inbox, "listed.xml", Encoding.UTF8.GetBytes("<listed/>")));
        // The empty object is there to prove that objects of zero length are left out of the
        // listing.
        Assert.True(await s3.WriteAsync("GLOBEX", StorageR2PreFix.inbox, "empty.xml", []));

        // The argument is not used; the listing comes from the row's inbox path.
        var files = await s3.GetFilesAsync("ignored");
        var listed = files.Single(f => f.Name == "listed.xml");
        var buffer = new byte[listed.Length];
        await s3.ReadFileAsync(listed, buffer);

        Assert.DoesNotContain(files, f => f.Name == "empty.xml");
        Assert.Equal("GLOBEX/inbox/listed.xml", listed.Path);
        Assert.Equal("<listed/>", Encoding.UTF8.GetString(buffer));
    }

    [Fact]
    public async Task WritesAndCopiesLocalPathsIntoTheOutbox()
    {
        using var s3 = await S3Async();
        var local = Path.GetTempFileName();
        File.WriteAllText(local, "<copied/>");

        // A local path under the output folder C:\out becomes an outbox key, with backslashes
        // turned into slashes: "a\b.xml" becomes "outbox/a/b.xml".
        await s3.WriteAsync(@"C:\out\a\b.xml", Encoding.UTF8.GetBytes("<written/>"));
        await s3.CopyAsync(local, @"C:\out\a\c.xml");

        Assert.Equal("<written/>", await ReadAsync(s3, "outbox/a/b.xml", 10));
        Assert.Equal("<copied/>", await ReadAsync(s3, "outbox/a/c.xml", 9));
    }

    [Fact]
    public async Task MovesAnObjectToALocalFile()
    {
        using var s3 = await S3Async();
        await s3.WriteAsync(@"C:\out\moved.xml", Encoding.UTF8.GetBytes("<moved/>"));
        var file = new StorageFileInfo("outbox/moved.xml");
        await s3.ReadFileAsync(file, new byte[8]);
        var local = Path.GetTempFileName();

        await s3.MoveAsync(file, local, overwrite: true);

        Assert.Equal("<moved/>", File.ReadAllText(local));
        // After the move the key no longer exists, so a read fails with AmazonS3Exception.
        await Assert.ThrowsAsync<AmazonS3Exception>(() => ReadAsync(s3, "outbox/moved.xml", 8));
    }
}
