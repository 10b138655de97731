/*
 * Keeps mark counters in Redis so several processes share them; each key expires 60 seconds after
 * its last write here.
 */
using Cyvatra.Libraries.CSharp.ChangesBus.Abstractions;
using Cyvatra.Libraries.CSharp.ChangesBus.Tools;
using StackExchange.Redis;

namespace Cyvatra.Libraries.CSharp.ChangesBus.Implementations;

internal class RedisMarksRepository : IMarksRepository
{
    private static TimeSpan lifetime = TimeSpan.FromSeconds(60);

    private readonly IDatabase connection;

    public RedisMarksRepository(RedisConnectionOptions options)
    {
        var multiplexer = ConnectionMultiplexer.Connect(options.ConnectionString);
        this.connection = multiplexer.GetDatabase(options.Database);
    }

    async Task<long> IMarksRepository.GetMarkAsync(string key)
    {
        var result = await connection.StringGetAsync(key);
        if (result.HasValue)
        {
            return (long)result;
        }

        // A missing key is stored as 1 with the expiry, so a first read returns 1, as the memory
        // repository does.
        await connection.StringSetAsync(key, 1, lifetime);
        return 1;
    }

    async Task<long> IMarksRepository.IncrementMarkAsync(string key)
    {
        // INCR treats a missing key as 0, so the first increment returns 1.
        var result = await connection.StringIncrementAsync(key);
        // The expiry is refreshed after every increment, so a key created by INCR also gets the
        // 60-second lifetime.
        await connection.KeyExpireAsync(key, lifetime);
        return result;
    }
}
