/*
 * Resolves every registered service of type T and runs the action on each one in turn, awaiting
 * each before the next. A failing handler is reported under its own type's tag and the rest still
 * run. A TaskCanceledException stops the remaining handlers. A failure while resolving is reported
 * under the caller's tag.
 */
using Cyvatra.Libraries.CSharp.Abstractions.Reports;
using Cyvatra.Libraries.CSharp.Extensions;
using Microsoft.Extensions.DependencyInjection;

namespace Cyvatra.Libraries.CSharp.ChangesBus.Implementations;

internal class SubscriberLauncher
{
    private IServiceProvider provider;
    private readonly IBugReporter reporter;

    public SubscriberLauncher(IServiceProvider provider, IBugReporter reporter)
    {
        this.provider = provider;
        this.reporter = reporter;
    }

    public async Task Fire<T>(string externalTag, Func<T, Task> action)
    {
        try
        {
            var handlers = provider.GetServices<T>();
            foreach (var handler in handlers)
            {
                try
                {
                    await action.Invoke(handler);
                }
                catch (TaskCanceledException)
                {
                    // Cancellation skips the remaining handlers instead of reporting an error for
                    // each.
                    break;
                }
                catch (Exception ex)
                {
                    var tag = handler.GetType().GetTag();
                    await reporter.ProcessExceptionAsync(tag, ex);
                }
            }
        }
        catch(Exception ex)
        {
            await reporter.ProcessExceptionAsync(externalTag, ex);
        }
    }
}
