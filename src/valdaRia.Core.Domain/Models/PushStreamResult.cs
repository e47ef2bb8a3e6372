namespace valdaRia.Core.Domain.Models;

/// <summary>
/// A download that writes itself to a stream that the caller gives, e.g. a file or a response body.
/// </summary>
public class PushStreamResult(Func<Stream, Task> onStreamAvailable, string contentType, string fileDownloadName)
{
    public string ContentType { get; } = contentType;

    public string FileDownloadName { get; } = fileDownloadName;

    public Task WriteToAsync(Stream stream) => onStreamAvailable(stream);
}
