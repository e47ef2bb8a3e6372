/*
 * Checks the R2 service through the factory, using a fresh company code per test so the tests
 * don't see each other's files. Keys take the form COMPANY/prefix/name. The tests cover writes by
 * four routes, listing, reading, copy, move, delete, bucket handling and downloads. Reads return
 * the content in StorageFileInfo.Content, not in a caller's buffer.
 */
using System.IO.Compression;
using System.Text;
using Amazon.S3;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Models.Enums;

namespace valdaRia.Core.Storage.Tests;

public class CloudFlareStorageServiceTests
{
    private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// The null-forgiving dereference makes a null result fail the test with a
    /// NullReferenceException.
    /// </summary>
    private static string Text(StorageFileInfo? file) => Encoding.UTF8.GetString(file!.Content.Span);

    [Fact]
    public async Task WritesUnderTheCompanyFolder()
    {
        using var r2 = await Given.R2Async("R2WRITE");
        var local = Path.GetTempFileName();
        File.WriteAllText(local, "<copied/>");

        // Each write route ends up under the R2WRITE folder: by prefix, by a local path mapped
        // into outbox, by copying a local file, and by a full key that already names the company.
        Assert.True(await r2.WriteAsync("R2WRITE", StorageR2PreFix.inbox, "a.xml", Bytes("<inbox/>")));
        await r2.WriteAsync(@"C:\out\x\b.xml", Bytes("<written/>"));
        await r2.CopyAsync(local, @"C:\out\x\c.xml");
        Assert.True(await r2.WriteFullPathAsync("R2WRITE/full/d.xml", Bytes("<full/>")));

        // ReadFileWithOutPreFixAsync takes the key below the company folder, e.g. "inbox/a.xml"
        // for "R2WRITE/inbox/a.xml".
        Assert.Equal("<inbox/>", Text(await r2.ReadFileWithOutPreFixAsync("R2WRITE", "inbox/a.xml")));
        Assert.Equal("<written/>", Text(await r2.ReadFileWithOutPreFixAsync("R2WRITE", "outbox/x/b.xml")));
        Assert.Equal("<copied/>", Text(await r2.ReadFileWithOutPreFixAsync("R2WRITE", "outbox/x/c.xml")));
        Assert.Equal("<full/>", Text(await r2.ReadFileWithOutPreFixAsync("R2WRITE", "full/d.xml")));
        // A bucket that does not exist makes writes throw AmazonS3Exception instead of failing
        // quietly.
        using var noBucket = await Given.R2Async("R2WRITE", r2Bucket: "missing-bucket");
        await Assert.ThrowsAsync<AmazonS3Exception>(() => noBucket.WriteAsync(@"C:\out\x\e.xml", Bytes("<e/>")));
    }

    [Fact]
    public async Task FindsAFileWrittenWithALowerCaseCompanyCode()
    {
        using var r2 = await Given.R2Async("r2lower");

        await r2.WriteAsync("r2lower", StorageR2PreFix.inbox, "a.xml", Bytes("<a/>"));

        // The company code is upper-cased in the key, "r2lower" becoming "R2LOWER", and reads with
        // the lower-case code still find the file.
        Assert.Equal("R2LOWER/inbox/a.xml", (await r2.GetFilesAsync("r2lower", StorageR2PreFix.inbox)).Single().Path);
        Assert.Equal("<a/>", Text(await r2.ReadFileAsync("r2lower", StorageR2PreFix.inbox, "a.xml")));
    }

    [Fact]
    public async Task ListsAndFindsFiles()
    {
        using var r2 = await Given.R2Async("R2LIST");
        await r2.WriteAsync("R2LIST", StorageR2PreFix.inbox, "a.xml", Bytes("<a/>"));
        await r2.WriteAsync("R2LIST", StorageR2PreFix.outbox, "b.xml", Bytes("<b/>"));

        Assert.Equal(["R2LIST/inbox/a.xml"], (await r2.GetFilesAsync("R2LIST", StorageR2PreFix.inbox)).Select(f => f.Path));
        // The plain-path listing ignores its argument and lists the company's outbox, so only
        // b.xml shows.
        Assert.Equal(["R2LIST/outbox/b.xml"], (await r2.GetFilesAsync("ignored")).Select(f => f.Path));
        var found = await r2.GetFileAsync("R2LIST", StorageR2PreFix.outbox, "b.xml");
        Assert.Equal(("R2LIST/outbox/b.xml", 4L), (found!.Path, found.Length));
        // A file looked up under the wrong prefix gives null.
        Assert.Null(await r2.GetFileAsync("R2LIST", StorageR2PreFix.inbox, "b.xml"));
    }

    [Fact]
    public async Task ListsAtMostThreeKeysOfTheCompanysOwnBucket()
    {
        // Here the bucket is named after the company, and the listing covers that bucket.
        using var r2 = await Given.R2Async("ACME", r2Bucket: "ACME");
        foreach (var name in new[] { "a.xml", "b.xml", "c.xml", "d.xml" })
        {
            await r2.WriteAsync("ACME", StorageR2PreFix.outbox, name, Bytes("<x/>"));
        }

        var listing = await r2.GetAllFileLists();

        // Four keys were written but only the first three come back.
        Assert.Equal(["ACME/outbox/a.xml", "ACME/outbox/b.xml", "ACME/outbox/c.xml"], listing.S3Objects.Select(o => o.Key));
    }

    [Fact]
    public async Task ReadsFiles()
    {
        using var r2 = await Given.R2Async("R2READ");
        await r2.WriteAsync("R2READ", StorageR2PreFix.inbox, "a.xml", Bytes("<a/>"));
        await r2.WriteAsync("R2READ", StorageR2PreFix.outbox, "b.xml", Bytes("<b/>"));
        // A backslash in the stored path is accepted and still reaches "outbox/b.xml".
        var info = new StorageFileInfo(@"outbox\b.xml");
        // Length starts at 9 so that the reset to 0 after reading a missing file can be seen; the
        // read does not throw.
        var missing = new StorageFileInfo("outbox/missing.xml") { Length = 9 };

        await r2.ReadFileAsync(info, Memory<byte>.Empty);
        await r2.ReadFileAsync(missing, Memory<byte>.Empty);

        Assert.Equal(("<b/>", 4L), (Text(info), info.Length));
        Assert.Equal(0, missing.Length);
        Assert.Equal("<a/>", Text(await r2.ReadFileAsync("R2READ", StorageR2PreFix.inbox, "a.xml")));
        Assert.Equal("<b/>", Text(await r2.ReadFileWithOutPreFixAsync("R2READ", "outbox/b.xml")));
        // Results keep the order of the requested keys.
        Assert.Equal(["<a/>", "<b/>"], (await r2.GetFileStreams(["inbox/a.xml", "outbox/b.xml"])).Select(Text));
    }

    [Fact]
    public async Task CopiesMovesAndDeletesBetweenPrefixes()
    {
        using var r2 = await Given.R2Async("R2MOVE");
        await r2.WriteAsync("R2MOVE", StorageR2PreFix.inbox, "a.xml", Bytes("<a/>"));

        // Copy gives false for a missing source. The copy is deleted before the move, so the move
        // does not meet an existing outbox file while overwrite is off.
        Assert.True(await r2.CopyAsync("R2MOVE", StorageR2PreFix.inbox, StorageR2PreFix.outbox, "a.xml"));
        Assert.False(await r2.CopyAsync("R2MOVE", StorageR2PreFix.inbox, StorageR2PreFix.outbox, "missing.xml"));
        Assert.True(await r2.DeleteAsync("R2MOVE", StorageR2PreFix.outbox, "a.xml"));
        Assert.True(await r2.MoveAsync("R2MOVE", StorageR2PreFix.inbox, StorageR2PreFix.outbox, "a.xml"));

        Assert.Empty(await r2.GetFilesAsync("R2MOVE", StorageR2PreFix.inbox));
        Assert.Equal("<a/>", Text(await r2.ReadFileAsync("R2MOVE", StorageR2PreFix.outbox, "a.xml")));
    }

    [Fact]
    public async Task MovesAFileToALocalFile()
    {
        using var r2 = await Given.R2Async("R2LOCAL");
        await r2.WriteAsync("R2LOCAL", StorageR2PreFix.inbox, "a.xml", Bytes("<a/>"));
        var file = await r2.ReadFileAsync("R2LOCAL", StorageR2PreFix.inbox, "a.xml");
        var local = Path.GetTempFileName();

        // The file comes from a read, so it carries the content that is written to the local file;
        // the inbox is empty afterwards.
        await r2.MoveAsync(file!, local, overwrite: true);

        Assert.Equal("<a/>", File.ReadAllText(local));
        Assert.Empty(await r2.GetFilesAsync("R2LOCAL", StorageR2PreFix.inbox));
    }

    [Fact]
    public async Task CreatesTheConfiguredBucketOnceAndListsBuckets()
    {
        // A new bucket name on each run makes sure the first CreateBucket really creates it.
        var bucket = $"new-{Guid.NewGuid():N}";
        using var r2 = await Given.R2Async("GLOBEX", r2Bucket: bucket);

        Assert.True(await r2.CreateBucket("GLOBEX"));
        Assert.False(await r2.CreateBucket("GLOBEX"));
        Assert.Contains(bucket, await r2.ListBucketsAsync());
        // With a company code, the test expects just that code back, upper-cased.
        Assert.Equal(["GLOBEX"], await r2.ListBucketsAsync("globex"));
    }

    [Fact]
    public async Task DownloadsOneFileAsItIsAndSeveralAsAZip()
    {
        using var r2 = await Given.R2Async("R2DOWN");
        await r2.WriteAsync("R2DOWN", StorageR2PreFix.outbox, "a.xml", Bytes("<a/>"));
        await r2.WriteAsync("R2DOWN", StorageR2PreFix.outbox, "b.xml", Bytes("<b/>"));

        var one = await r2.GetFileStream(["a.xml"]);
        using var oneStream = new MemoryStream();
        await one.WriteToAsync(oneStream);
        // The expected stamp is taken just before the call, at UTC plus seven hours.
        var zoned = DateTime.UtcNow.AddHours(7);
        var several = await r2.GetFileStream(["a.xml", "b.xml"]);
        using var zipStream = new MemoryStream();
        await several.WriteToAsync(zipStream);
        using var zip = new ZipArchive(new MemoryStream(zipStream.ToArray()));

        Assert.Equal(("a.xml", "<a/>"), (one.FileDownloadName, Encoding.UTF8.GetString(oneStream.ToArray())));
        // The name must match "Files_yyyyMMdd_HHmmss.zip" exactly, and the time in it must fall
        // within a minute of the expected stamp.
        var stamp = DateTime.ParseExact(several.FileDownloadName, "'Files_'yyyyMMdd_HHmmss'.zip'", null);
        Assert.InRange((stamp - zoned).TotalSeconds, -60, 60);
        Assert.Equal(["a.xml", "b.xml"], zip.Entries.Select(e => e.Name));
    }
}
