/*
 * Runs as a background hosted service that drains the shared change queue and starts one
 * processing task per change container without awaiting it, so several containers are handled
 * concurrently. Each container gets its own DI scope, and a fresh UpdatesHandler from that scope
 * does the work. Errors from consuming the queue or from a handler go to the bug reporter.
 * Cancellation ends the loop.
 */
using Cyvatra.Libraries.CSharp.Abstractions.Reports;
using Cyvatra.Libraries.CSharp.ChangesBus.Abstractions;
using Cyvatra.Libraries.CSharp.Extensions;
using Cyvatra.Libraries.CSharp.Server.WebJobs.HostedServices;
using Microsoft.Extensions.DependencyInjection;

namespace Cyvatra.Libraries.CSharp.ChangesBus;

internal class ChangesBusWatcher : BaseHostedService
{
    private static readonly string tag = typeof(ChangesBusWatcher).GetTag();

    private List<Task>? tasks;
    private readonly IServiceScopeFactory scopeFactory;
    private readonly IBugReporter reporter;
    private readonly IChangesPipeline pipeline;

    public ChangesBusWatcher(IServiceScopeFactory scopeFactory, IBugReporter reporter, IChangesPipeline pipeline)
    {
        this.scopeFactory = scopeFactory;
        this.reporter = reporter;
        this.pipeline = pipeline;

        tasks = new List<Task>();
    }

    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // The outer loop restarts consumption after a reported non-cancellation error, so one
        // failure does not stop the watcher.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                foreach (var container in pipeline.GetConsumingEnumerable(cancellationToken))
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    // Finished tasks are pruned before each add, so the list holds only in-flight
                    // processing.
                    tasks.RemoveAll(t => t.IsCompleted);
                    tasks.Add(ProcessAsync(container, cancellationToken));
                }
            }
            catch (TaskCanceledException)
            {
                // TaskCanceledException derives from OperationCanceledException; both end the
                // watcher rather than being reported.
                break;
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                await reporter.ProcessExceptionAsync(tag, ex);
            }
        }
    }

    private async Task ProcessAsync(ChangesContainer container, CancellationToken cancellationToken)
    {
        // A new scope per container keeps scoped services apart between concurrent containers; it
        // is disposed when processing ends.
        using var scope = scopeFactory.CreateScope();

        try
        {
            var handler = scope.ServiceProvider.GetService<UpdatesHandler>();
            await handler.ProcessAsync(container, cancellationToken);
        }
        catch (Exception ex)
        {
            await reporter.ProcessExceptionAsync(tag, ex);
        }
    }
}
