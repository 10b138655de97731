/*
 * Runs the changes bus in a real host built by Bus and checks it through what the Recorder and
 * Reporter collect: registration and options, every way of reporting, containers that are only
 * built, the debounce window in memory and in Redis, failure reports, and how events and types
 * compare. A test that asserts a key is absent first waits for the keys it expects and then calls
 * SettleAsync, so a notice that was going to arrive is already counted. The Redis test needs a
 * server at the CHANGESBUS_REDIS address or the local default.
 */
using Cyvatra.Libraries.CSharp.ChangesBus.Abstractions;
using Cyvatra.Libraries.CSharp.ChangesBus.Tools;
using Cyvatra.Libraries.CSharp.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Cyvatra.Libraries.CSharp.ChangesBus.Tests;

public class BusTests
{
    /// <summary>
    /// A Redis server's address, from the setting CHANGESBUS_REDIS.
    /// </summary>
    private static readonly string redis = Environment.GetEnvironmentVariable("CHANGESBUS_REDIS") ?? "127.0.0.1:6379";

    [Fact]
    public async Task Register_HostStartsTheWatcherWithTheOptions()
    {
        // Bus sets Delay to 200 ms before it runs these options, so reading back 50 ms shows the
        // test's delegate runs after it and wins.
        await using var bus = await Bus.StartAsync(options => options.Delay = TimeSpan.FromMilliseconds(50));

        Assert.Contains(bus.Services.GetServices<IHostedService>(), service => service is ChangesBusWatcher);
        Assert.Equal(TimeSpan.FromMilliseconds(50), bus.Services.GetRequiredService<ChangesBusOptions>().Delay);
        // A delivered notice shows that the registered watcher is actually running, not just
        // registered.
        bus.Pipeline.WasCreated<Item>(1);
        await bus.Recorder.WaitForAsync("Item_1_Created");
    }

    [Fact]
    public async Task Report_EveryFormReachesEverySubscriberWithItsOwnCopy()
    {
        var other = new Recorder();
        await using var bus = await Bus.StartAsync(services: services => services.AddSingleton<IChangesSubscrber>(other));
        var pipeline = bus.Pipeline;
        // Each notice below uses its own id, so none falls into another's debounce window and all
        // eight keys must arrive.
        var given = new ChangesContainer(1, new ChangesType(typeof(Item), "Item"), ChangesEvent.Updated);

        pipeline.WasChanged(given);
        pipeline.WasChanged(new[] { pipeline.WillReorder<Item>(2) });
        pipeline.WasChanged(3, typeof(Item), new ChangesEvent("Moved"));
        pipeline.WasCreated<Item>(4);
        pipeline.WasUpdated(new Item { Id = 5 }, new ChangesEvent("Renamed"));
        // A sequence of two entities gives one notice per entity, hence the keys for ids 6 and 7.
        pipeline.WasRemoved(new[] { new Item { Id = 6 }, new Item { Id = 7 } });
        pipeline.WasReorder(new Item { Id = 8 });

        var keys = new[] { "Item_1_Updated", "Item_2_Reorder", "Item_3_Moved", "Item_4_Created", "Item_5_Renamed", "Item_6_Removed", "Item_7_Removed", "Item_8_Reorder" };
        await bus.Recorder.WaitForAsync(keys);
        await other.WaitForAsync(keys);
        // Single also checks that id 1 reached each subscriber exactly once.
        var first = bus.Recorder.Received.Items.Single(container => container.Id == 1);
        var second = other.Received.Items.Single(container => container.Id == 1);
        // Neither the reported container nor its event may be shared, so a subscriber that changes
        // what it gets cannot affect another subscriber.
        Assert.NotSame(given, first);
        Assert.NotSame(first, second);
        Assert.NotSame(first.Event, second.Event);
    }

    [Fact]
    public async Task Build_ContainersAreNamedByTypeAndNotReported()
    {
        await using var bus = await Bus.StartAsync();

        // Will... only builds a container; SettleAsync below proves it is never delivered.
        var container = bus.Pipeline.WillUpdated<Item>(1);

        Assert.Equal(("Item", typeof(Item), ChangesEvent.Updated), (container.Type.Name, container.Type.Type, container.Event));
        Assert.Null(bus.Pipeline.WillRemoved<Item>(null!));
        Assert.DoesNotContain("Item_1_Updated", await bus.SettleAsync());
    }

    [Fact]
    public async Task DebounceInMemory_CollapsesOneKeyOnly()
    {
        await using var bus = await Bus.StartAsync();
        await AssertDebounces(bus);
    }

    [Fact]
    public async Task DebounceInRedis_CollapsesOneKeyOnly()
    {
        // A wider window, since every notice opens a connection of its own before it is marked.
        await using var bus = await Bus.StartAsync(options =>
        {
            options.UseRedis(redis, 0);
            options.Delay = TimeSpan.FromSeconds(1);
        });
        await AssertDebounces(bus);
    }

    /// <summary>
    /// Three notices with one key become one delivery; another id, or another event for the same
    /// id, is delivered on its own.
    /// </summary>
    private static async Task AssertDebounces(Bus bus)
    {
        // The three reports go out back to back, well inside Delay, so they share one window;
        // Assert.Single then requires exactly one Item_1_Updated.
        bus.Pipeline.WasUpdated<Item>(1);
        bus.Pipeline.WasUpdated<Item>(1);
        bus.Pipeline.WasUpdated<Item>(1);
        bus.Pipeline.WasUpdated<Item>(2);
        // Same id as the first three but another event, so its key differs and it is delivered
        // separately.
        bus.Pipeline.WasRemoved<Item>(1);

        var expected = new[] { "Item_1_Updated", "Item_2_Updated", "Item_1_Removed" };
        await bus.Recorder.WaitForAsync(expected);
        var keys = await bus.SettleAsync();
        Assert.All(expected, key => Assert.Single(keys, key));
        // The debounce must not raise any failure report along the way.
        Assert.Empty(bus.Reporter.Reports.Items);
    }

    [Fact]
    public async Task Failures_AreReportedUnderTheirTagsAndDeliveryGoesOn()
    {
        // Counts how often the options are resolved; this later registration overrides the one Bus
        // adds, so only the first resolution throws and later ones get new default options instead
        // of the ones Bus configured.
        var handled = 0;
        await using var bus = await Bus.StartAsync(services: services =>
        {
            // The first notice's handler can't be made, so the watcher reports that notice.
            services.AddTransient(_ => Interlocked.Increment(ref handled) == 1 ? throw new InvalidOperationException("watcher") : new ChangesBusOptions());
            // Throwing fails on every notice it receives, so each notice that reaches subscribers
            // adds one report.
            services.AddSingleton<IChangesSubscrber, Throwing>();
        });

        bus.Pipeline.WasCreated<Item>(1);
        bus.Pipeline.WasCreated<Item>(2);

        await bus.Recorder.WaitForAsync("Item_2_Created");
        // Traced: notice 1 fails while its handler is made, which gives one report under the
        // watcher's tag; notice 2 reaches Throwing, which gives one report under its tag. That
        // makes exactly two.
        var reports = await bus.Reporter.Reports.WaitAsync(reports => reports.Count == 2);
        Assert.Contains(reports, report => report.Tag == typeof(ChangesBusWatcher).GetTag() && report.Exception.Message == "watcher");
        Assert.Contains(reports, report => report.Tag == typeof(Throwing).GetTag() && report.Exception.Message == "subscriber");
        // A notice whose handler could not be made is dropped rather than retried.
        Assert.DoesNotContain("Item_1_Created", bus.Recorder.Keys);
    }

    [Fact]
    public void EventsAndTypes_CompareAsTheirCommentsState()
    {
        Assert.True(new ChangesEvent("Updated") == ChangesEvent.Updated);
        // A blank name and a null name give equal events.
        Assert.Equal(new ChangesEvent(" "), new ChangesEvent((string)null!));
        // The cast picks ChangesEvent's operator, so two nulls compare equal, and a null never
        // equals a real event.
        Assert.True((ChangesEvent)null! == null!);
        Assert.False(ChangesEvent.Created == null!);
        Assert.NotEqual(ChangesEvent.Created, ChangesEvent.Removed);
        Assert.Equal(ChangesEvent.Created.GetHashCode(), new ChangesEvent("Created").GetHashCode());

        var type = new ChangesType(typeof(Item), "Item");
        // A ChangesType compares by its Type alone: a different name is still equal, while the
        // same name over another type is not.
        Assert.Equal(type, new ChangesType(typeof(Item), "Other"));
        Assert.True(type.Equals(typeof(Item)));
        Assert.True(type == typeof(Item));
        Assert.NotEqual(type, new ChangesType(typeof(Bus), "Item"));
        Assert.Equal(type.GetHashCode(), new ChangesType(typeof(Item), "").GetHashCode());
    }

    private class Throwing : IChangesSubscrber
    {
        public Task ProcessAsync(ChangesContainer container, CancellationToken cancellationToken) => throw new InvalidOperationException("subscriber");
    }
}
