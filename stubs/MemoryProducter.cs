// Stand-in for the message broker behind IProducter, which can't be had here:
// keeps what is published, by topic, in memory and logs it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DotNetty.IQueue
{
    public class MemoryProducter : IProducter
    {
        public ConcurrentDictionary<string, ConcurrentQueue<KeyValuePair<string, string>>> Published { get; } = new ConcurrentDictionary<string, ConcurrentQueue<KeyValuePair<string, string>>>();

        public Task PublishAsync(string topic, KeyValuePair<string, string> message, bool isAsync)
        {
            Published.GetOrAdd(topic, t => new ConcurrentQueue<KeyValuePair<string, string>>()).Enqueue(message);
            Console.WriteLine($"publish {topic}: {message.Key}");
            return Task.CompletedTask;
        }
    }
}
