namespace valdaRia.Core.Domain.Models;

/// <summary>
/// A stored file: its path or key, its size and, once read, its content.
/// </summary>
public class StorageFileInfo(string path)
{
    public string Path { get; } = path;

    /// <summary>
    /// The file name part of <see cref="Path"/>, e.g. "a.xml" for "ACME/outbox/a.xml".
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path);

    public long Length { get; set; }

    public Memory<byte> Content { get; set; }
}
