/*
 * Stores and reads objects in Redis as JSON strings under plain string keys.
 */
using Newtonsoft.Json;
using StackExchange.Redis;

namespace Core.Framework.Redis
{
    public interface IRedisHelper
    {
        T Get<T>(string key);

        bool Set(string key, object value);
    }

    /// <summary>
    /// 以JSON保存对象的Redis访问
    /// </summary>
    public class RedisHelper : IRedisHelper
    {
        private IDatabase database;

        public RedisHelper(string connection)
        {
            // Connects synchronously in the constructor. Program registers it through a factory,
            // so the connection is made on first resolve.
            database = ConnectionMultiplexer.Connect(connection).GetDatabase();
        }

        public T Get<T>(string key)
        {
            RedisValue value = database.StringGet(key);
            // A missing key returns default(T) instead of throwing, e.g. null for a class or 0 for
            // int.
            return value.HasValue ? JsonConvert.DeserializeObject<T>(value) : default(T);
        }

        public bool Set(string key, object value)
        {
            return database.StringSet(key, JsonConvert.SerializeObject(value));
        }
    }
}
