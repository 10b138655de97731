namespace Cyvatra.Libraries.CSharp.ChangesBus.Tools;

public class ChangesBusOptions
{
    public ChangesBusOptions()
    {
        // Default debounce window of 100 ms.
        Delay = TimeSpan.FromMilliseconds(100);
        RepositoryType = MarkRepositoryType.Memory;

        Redis = default;
    }

    /// <summary>
    /// Минимальное время ожидания между получением изменением и рассылки о них сообщения
    /// </summary>
    public TimeSpan Delay { get; set; }

    internal MarkRepositoryType RepositoryType { get; set; }

    internal RedisConnectionOptions? Redis { get; set; }

    /// <summary>
    /// Использовать Redis для хранения метки последнего события
    /// </summary>
    /// <param name="connectionString">Строка подключения к Redis</param>
    /// <param name="database">Номер базы Redis</param>
    public void UseRedis(string connectionString, int database)
    {
        // Switches mark storage to Redis, so several processes sharing the database debounce
        // together.
        this.RepositoryType = MarkRepositoryType.Redis;
        this.Redis = new RedisConnectionOptions
        {
            ConnectionString = connectionString,
            Database = database
        };
    }
}
