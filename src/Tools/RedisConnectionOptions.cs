/*
 * Holds the connection string and database number that UseRedis stores for the Redis mark
 * repository.
 */
namespace Cyvatra.Libraries.CSharp.ChangesBus.Tools;

public class RedisConnectionOptions
{
    public string ConnectionString { get; set; }

    public int Database { get; set; }
}
