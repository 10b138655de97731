// Stand-in for the maker's Abstractions.Reports library: the reporter contract, and a plain
// reporter that writes the tag and the exception to standard error.
namespace Cyvatra.Libraries.CSharp.Abstractions.Reports;

public interface IBugReporter
{
    Task ProcessExceptionAsync(string tag, Exception exception);
}

public class ConsoleBugReporter : IBugReporter
{
    public Task ProcessExceptionAsync(string tag, Exception exception) => Console.Error.WriteLineAsync($"[{tag}] {exception}");
}
