/*
 * Drives IUpdater against the in-memory repositories of a fresh Bus, so ids start at 1 in each
 * test, and checks both the results it returns and the notices the Recorder gets. Every add
 * reports, either a default Created notice or one the caller builds. An update by patch, by
 * bindings or by partial updates reports only when a value changed. Removal reports only for a row
 * that existed, and soft removal keeps the row with Deleted set. Rows set up through bus.Items
 * send no notice, so only the updater's own reports are seen.
 */
using Cyvatra.Libraries.CSharp.Updates.Adapters;
using Cyvatra.Libraries.CSharp.Updates.Partial;
using Cyvatra.Libraries.CSharp.Updates.Partial.Bindings;

namespace Cyvatra.Libraries.CSharp.ChangesBus.Tests;

public class UpdaterTests
{
    [Fact]
    public async Task Add_StoresAndReportsInEveryForm()
    {
        await using var bus = await Bus.StartAsync();
        var updater = bus.Updater;
        var moved = new ChangesEvent("Moved");

        // Traced by add order: 1 gives the default Item_1_Created; 2's given container for id 100
        // replaces the default; 3's selector runs after the id is assigned and reports 3 × 10 = 30
        // as Created; 4 to 7 build a Moved container from the stored entity in each of the four
        // callback forms.
        var results = new[]
        {
            await updater.AddAsync(new Item()),
            await updater.AddAsync(new Item(), bus.Pipeline.WillReorder<Item>(100)),
            await updater.AddAsync(new Item(), item => item.Id * 10),
            await updater.AddAsync(new Item(), item => bus.Pipeline.WillChanged(item, moved)),
            await updater.AddAsync(new Item(), item => new[] { bus.Pipeline.WillChanged(item, moved) }),
            await updater.AddAsync(new Item(), (item, pipeline) => pipeline.WillChanged(item, moved)),
            await updater.AddAsync(new Item(), (item, pipeline) => new[] { pipeline.WillChanged(item, moved) }),
        };

        Assert.Equal(Enumerable.Range(1, 7), results.Select(result => (int)result.Entity!.Id));
        Assert.All(results, result => Assert.True(result.IsUpdated));
        Assert.NotNull(await bus.Items.FindAsync(7));
        await bus.Recorder.WaitForAsync("Item_1_Created", "Item_100_Reorder", "Item_30_Created", "Item_4_Moved", "Item_5_Moved", "Item_6_Moved", "Item_7_Moved");
        // Item 2 was given a container, so no default Created notice may be sent beside it.
        Assert.DoesNotContain("Item_2_Created", await bus.SettleAsync());
    }

    [Fact]
    public async Task UpdateWithPatch_ReportsOnlyWhenThePatchChangedSomething()
    {
        await using var bus = await Bus.StartAsync();
        var unchanged = await bus.Items.AddAsync(new Item());
        var changed = await bus.Items.AddAsync(new Item());
        var given = await bus.Items.AddAsync(new Item());

        // The rows are 1 unchanged, 2 changed and 3 given; a patch that returns false must give a
        // result that is not updated, and no notice.
        var results = new[]
        {
            await bus.Updater.UpdateAsync<Item>(unchanged.Id, item => false),
            await bus.Updater.UpdateAsync<Item>(changed.Id, item => { item.Title = "changed"; return true; }),
            await bus.Updater.UpdateAsync(given, (Item item) => item.Title = "given", bus.Pipeline.WillReorder<Item>(given.Id)),
        };

        // The third patch returns nothing, yet counts as an update.
        Assert.Equal(new[] { false, true, true }, results.Select(result => result.IsUpdated));
        Assert.Equal(new[] { "", "changed", "given" }, results.Select(result => result.Entity!.Title));
        await bus.Recorder.WaitForAsync("Item_2_Updated", "Item_3_Reorder");
        var keys = await bus.SettleAsync();
        Assert.DoesNotContain("Item_1_Updated", keys);
        // The given Reorder container replaces the Updated notice for row 3 instead of being added
        // to it.
        Assert.DoesNotContain("Item_3_Updated", keys);
    }

    [Fact]
    public async Task UpdateWithPatch_RunsOnePatchAtATimeForARecord()
    {
        await using var bus = await Bus.StartAsync();
        var item = await bus.Items.AddAsync(new Item());

        // Threads of their own, since the watcher holds one of the pool's.
        await Task.WhenAll(Enumerable.Range(0, 20).Select(_ => Task.Factory.StartNew(() => bus.Updater.UpdateAsync<Item>(item.Id, update =>
        {
            // Read, pause, then write: if two patches for the same row overlapped, one increment
            // would be lost and the total would fall short of 20. The memory repository patches
            // without a lock, so the count holds only if the updater runs the patches one at a
            // time.
            var count = update.Count;
            Thread.Sleep(2);
            update.Count = count + 1;
        }), TaskCreationOptions.LongRunning).Unwrap()));

        // The memory repository stores and patches this same instance, so the count can be read
        // from it directly.
        Assert.Equal(20, item.Count);
    }

    [Fact]
    public async Task UpdateWithBindings_ReportsOnlyAChange()
    {
        await using var bus = await Bus.StartAsync();
        var unchanged = await bus.Items.AddAsync(new Item { Title = "a" });
        var changed = await bus.Items.AddAsync(new Item { Title = "a" });

        // Binding the value the row already holds gives no change and no notice.
        var same = await bus.Updater.UpdateAsync(unchanged.Id, new UpdateBindings<Item>().Bind(item => item.Title, (item, value) => item.Title = value, "a"));
        // The entity overload takes the instance itself; as the repository holds that instance,
        // the change shows on changed.
        var other = await bus.Updater.UpdateAsync(changed, new UpdateBindings<Item>().Bind(item => item.Title, (item, value) => item.Title = value, "b"));

        Assert.False(same.IsUpdated);
        Assert.True(other.IsUpdated);
        Assert.Equal("b", changed.Title);
        await bus.Recorder.WaitForAsync("Item_2_Updated");
        Assert.DoesNotContain("Item_1_Updated", await bus.SettleAsync());
    }

    [Fact]
    public async Task UpdateWithPartialUpdates_ReportsOnlyAChange()
    {
        await using var bus = await Bus.StartAsync();
        var unchanged = await bus.Items.AddAsync(new Item { Title = "a", Count = 1 });
        var changed = await bus.Items.AddAsync(new Item { Title = "a", Count = 1 });
        var bindings = new PropertyBindings<Item>()
            .Bind("Title", item => item.Title, (item, value) => item.Title = value)
            .Bind("Count", item => item.Count, (item, value) => item.Count = value);

        var same = await bus.Updater.UpdateAsync(unchanged.Id, new[] { new PartialUpdateContainer("Title", "a") }, bindings);
        // Title already equals "a", so only Count changes, 1 to 2; one differing value is enough
        // for the result to count as updated.
        var other = await bus.Updater.UpdateAsync(changed, new[] { new PartialUpdateContainer("Title", "a"), new PartialUpdateContainer("Count", 2) }, bindings);

        Assert.False(same.IsUpdated);
        Assert.True(other.IsUpdated);
        Assert.Equal(("a", 2), (changed.Title, changed.Count));
        await bus.Recorder.WaitForAsync("Item_2_Updated");
        Assert.DoesNotContain("Item_1_Updated", await bus.SettleAsync());
    }

    [Fact]
    public async Task Remove_ReportsOnlyARemovedRow()
    {
        await using var bus = await Bus.StartAsync();
        var item = await bus.Items.AddAsync(new Item());

        var removed = await bus.Updater.RemoveAsync<Item>(item.Id);
        // Id 99 was never added, so nothing is removed, and neither this call nor the null call
        // below may report.
        var missing = await bus.Updater.RemoveAsync<Item>(99);
        var none = await bus.Updater.RemoveAsync<Item>(null!);

        Assert.Equal(new[] { true, false, false }, new[] { removed, missing, none }.Select(result => result.IsUpdated));
        Assert.Null(await bus.Items.FindAsync(item.Id));
        await bus.Recorder.WaitForAsync("Item_1_Removed");
        Assert.DoesNotContain("Item_99_Removed", await bus.SettleAsync());
    }

    [Fact]
    public async Task SoftRemove_MarksDeletedAndReportsRemoved()
    {
        await using var bus = await Bus.StartAsync();
        var item = await bus.Items.AddAsync(new Item());

        var result = await bus.Updater.SoftRemoveAsync(item);

        Assert.True(result.IsUpdated);
        // The row is still found, now with Deleted set, instead of being taken out of the table.
        Assert.True((await bus.Items.FindAsync(item.Id))!.Deleted);
        await bus.Recorder.WaitForAsync("Item_1_Removed");
        // A soft removal is reported as Removed, not as an update.
        Assert.DoesNotContain("Item_1_Updated", await bus.SettleAsync());
    }
}
