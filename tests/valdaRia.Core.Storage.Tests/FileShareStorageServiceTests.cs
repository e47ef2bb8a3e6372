/*
 * Checks the file share that the factory returns when a company has no storage row. All paths are
 * real files in a temporary folder, created new for each test, since xUnit builds one class
 * instance per test.
 */
using System.Text;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;

namespace valdaRia.Core.Storage.Tests;

public class FileShareStorageServiceTests
{
    private readonly string folder = Directory.CreateTempSubdirectory("fileshare").FullName;

    private Task<IStorageService> FileShareAsync() => Given.StorageAsync("FILES", folder, "r2-storage");

    [Fact]
    public async Task WritesListsAndReadsFiles()
    {
        using var storage = await FileShareAsync();
        var path = Path.Combine(folder, "a.xml");

        await storage.WriteAsync(path, Encoding.UTF8.GetBytes("a longer first version"));
        // The second, shorter write must replace the file, not leave the tail of the longer first
        // version.
        await storage.WriteAsync(path, Encoding.UTF8.GetBytes("<a/>"));
        var files = await storage.GetFilesAsync(folder);
        var buffer = new byte[4];
        await storage.ReadFileAsync(files.Single(), buffer);

        Assert.Equal(path, files.Single().Path);
        Assert.Equal("<a/>", File.ReadAllText(path));
        Assert.Equal("<a/>", Encoding.UTF8.GetString(buffer));
    }

    [Fact]
    public async Task CopyCreatesTheFolderAndReplacesAnExistingFileOnlyWithOverwrite()
    {
        using var storage = await FileShareAsync();
        var first = Path.Combine(folder, "first.xml");
        var second = Path.Combine(folder, "second.xml");
        // The "new" subfolder does not exist yet, so the first copy must create it.
        var destination = Path.Combine(folder, "new", "copy.xml");
        File.WriteAllText(first, "first");
        File.WriteAllText(second, "second");

        await storage.CopyAsync(first, destination);
        // Without overwrite, a copy onto an existing file leaves the file as it was and does not
        // throw.
        await storage.CopyAsync(second, destination);
        Assert.Equal("first", File.ReadAllText(destination));

        await storage.CopyAsync(second, destination, overwrite: true);
        Assert.Equal("second", File.ReadAllText(destination));
    }
}
