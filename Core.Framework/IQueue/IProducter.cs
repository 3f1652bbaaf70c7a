/*
 * Defines a contract for publishing one key/value message to a named topic, which Program binds to
 * MemoryProducter.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DotNetty.IQueue
{
    /// <summary>
    /// 消息生产者
    /// </summary>
    public interface IProducter
    {
        Task PublishAsync(string topic, KeyValuePair<string, string> message, bool isAsync);
    }
}
