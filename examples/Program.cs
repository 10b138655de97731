// The library's example: starts the bus in the .NET Generic Host and drives it. Given a Redis
// connection string as its argument (such as 127.0.0.1:6379), it keeps the debounce marks in Redis.
using Cyvatra.Libraries.CSharp.Abstractions.Db;
using Cyvatra.Libraries.CSharp.Abstractions.Reports;
using Cyvatra.Libraries.CSharp.ChangesBus;
using Cyvatra.Libraries.CSharp.ChangesBus.Abstractions;
using Cyvatra.Libraries.CSharp.Server.Contexts.Repositories;
using Cyvatra.Libraries.CSharp.Server.Contexts.Repositories.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
builder.Services.AddCyvatraChangesBus(options =>
{
    if (args.Length > 0)
    {
        options.UseRedis(args[0], 0);
    }
});
builder.Services.AddSingleton<ICrudFactory, MemoryCrudFactory>();
builder.Services.AddSingleton<IBugReporter, ConsoleBugReporter>();
builder.Services.AddSingleton<IChangesSubscrber, PrintingSubscriber>();

using var host = builder.Build();
await host.StartAsync();

var updater = host.Services.GetRequiredService<IUpdater>();
var pipeline = host.Services.GetRequiredService<IChangesPipeline>();

var first = (await updater.AddAsync(new Note { Text = "first" })).Entity!;
var second = (await updater.AddAsync(new Note { Text = "second" })).Entity!;
await updater.UpdateAsync<Note>(first.Id, note => note.Text = "first, edited");

// Three quick reports for one id become one delivery.
pipeline.WasUpdated<Note>(second.Id);
pipeline.WasUpdated<Note>(second.Id);
pipeline.WasUpdated<Note>(second.Id);

await updater.RemoveAsync(first);
await updater.SoftRemoveAsync(second);

await Task.Delay(TimeSpan.FromSeconds(1));
await host.StopAsync();

class Note : IDataType<long>, IDataType
{
    public long Id { get; set; }
    public string Text { get; set; } = "";
    public bool Deleted { get; set; }
}

class PrintingSubscriber : IChangesSubscrber
{
    public Task ProcessAsync(ChangesContainer container, CancellationToken cancellationToken)
    {
        Console.WriteLine($"notice: {container}");
        return Task.CompletedTask;
    }
}
