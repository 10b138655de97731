using Cyvatra.Libraries.CSharp.Abstractions.Db;
using Cyvatra.Libraries.CSharp.Abstractions.Reports;
using Cyvatra.Libraries.CSharp.ChangesBus.Abstractions;
using Cyvatra.Libraries.CSharp.ChangesBus.Tools;
using Cyvatra.Libraries.CSharp.Server.Contexts.Repositories;
using Cyvatra.Libraries.CSharp.Server.Contexts.Repositories.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// The queue and the memory marks are process-wide, so tests that start hosts run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cyvatra.Libraries.CSharp.ChangesBus.Tests;

public class Item : IDataType<long>, IDataType
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    public int Count { get; set; }
    public bool Deleted { get; set; }
}

/// <summary>
/// Collects what arrives, and lets a test wait for it on a signal.
/// </summary>
public class Inbox<T>
{
    private readonly List<T> items = new();
    private readonly SemaphoreSlim arrived = new(0);

    public List<T> Items
    {
        get { lock (items) return items.ToList(); }
    }

    public void Add(T item)
    {
        lock (items) items.Add(item);
        arrived.Release();
    }

    public async Task<List<T>> WaitAsync(Func<List<T>, bool> done)
    {
        while (!done(Items))
        {
            Assert.True(await arrived.WaitAsync(TimeSpan.FromSeconds(30)), $"timed out; received so far: {string.Join(", ", Items)}");
        }

        return Items;
    }
}

public class Recorder : IChangesSubscrber
{
    public Inbox<ChangesContainer> Received { get; } = new();

    public List<string> Keys => Received.Items.Select(container => container.MarkKey).ToList();

    public Task ProcessAsync(ChangesContainer container, CancellationToken cancellationToken)
    {
        Received.Add(container);
        return Task.CompletedTask;
    }

    public Task WaitForAsync(params string[] keys) => Received.WaitAsync(received => keys.All(key => received.Any(container => container.MarkKey == key)));
}

public class Reporter : IBugReporter
{
    public Inbox<(string Tag, Exception Exception)> Reports { get; } = new();

    public Task ProcessExceptionAsync(string tag, Exception exception)
    {
        Reports.Add((tag, exception));
        return Task.CompletedTask;
    }
}

/// <summary>
/// A host joined as an application joins the bus: the in-memory repositories, a recording
/// reporter, and a recording subscriber registered last.
/// </summary>
public sealed class Bus : IAsyncDisposable
{
    private static long settled;
    private readonly IHost host;
    private readonly MemoryCrudFactory factory = new();

    private Bus(Action<ChangesBusOptions>? options, Action<IServiceCollection>? services)
    {
        host = new HostBuilder().ConfigureServices(collection =>
        {
            collection.AddCyvatraChangesBus(o =>
            {
                o.Delay = TimeSpan.FromMilliseconds(200);
                options?.Invoke(o);
            });
            collection.AddSingleton<ICrudFactory>(factory);
            collection.AddSingleton<IBugReporter>(Reporter);
            services?.Invoke(collection);
            collection.AddSingleton<IChangesSubscrber>(Recorder);
        }).Build();
    }

    public Recorder Recorder { get; } = new();
    public Reporter Reporter { get; } = new();
    public IServiceProvider Services => host.Services;
    public IUpdater Updater => Services.GetRequiredService<IUpdater>();
    public IChangesPipeline Pipeline => Services.GetRequiredService<IChangesPipeline>();
    public ICrudRepository<Item> Items => factory.Get<Item>();

    public static async Task<Bus> StartAsync(Action<ChangesBusOptions>? options = null, Action<IServiceCollection>? services = null)
    {
        var bus = new Bus(options, services);
        await bus.host.StartAsync();
        return bus;
    }

    /// <summary>
    /// Reports a notice of its own and waits for it, so that what was reported before it has
    /// arrived; returns every key received.
    /// </summary>
    public async Task<List<string>> SettleAsync()
    {
        var id = Interlocked.Increment(ref settled);
        Pipeline.WasChanged(id, typeof(Bus), ChangesEvent.Created);
        await Recorder.WaitForAsync($"Bus_{id}_Created");
        return Recorder.Keys;
    }

    public async ValueTask DisposeAsync()
    {
        await host.StopAsync();
        host.Dispose();
    }
}
