// Stand-in for the Exceptionless client: in place of sending an event to the Exceptionless service,
// Submit() writes it as one line to standard error. Only the members that the storage library calls.
namespace Exceptionless;

public class ExceptionlessClient
{
    public static ExceptionlessClient Default { get; } = new();

    public EventBuilder CreateFeatureUsage(string feature) => new("usage", feature);

    public EventBuilder CreateLog(string source, string message) => new("log", $"{source}: {message}");
}

public class EventBuilder(string kind, string message)
{
    private readonly List<string> data = [];

    public EventBuilder AddObject(object? value, string name)
    {
        data.Add($"{name}={value}");
        return this;
    }

    public void Submit()
    {
        Console.Error.WriteLine(string.Join(" ", new[] { $"[exceptionless {kind}]", message }.Concat(data)));
    }
}

public static class ExceptionlessExtensions
{
    public static EventBuilder ToExceptionless(this Exception exception) => new("error", exception.Message);
}
