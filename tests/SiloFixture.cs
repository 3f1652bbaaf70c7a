/*
 * Starts the silo in-process with the application's own host builder and connects an Orleans
 * client through localhost clustering. xUnit creates it once for the "silo" collection and
 * disposes it after the last test. It also offers helpers that write Node modules into the working
 * directory and poll a condition.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Core.DataAccess.Model;
using Grain.IBaseModule;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Orleans;
using Orleans.Hosting;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 通过程序自己的配置启动silo，并连接一个客户端
    /// </summary>
    public class SiloFixture : IAsyncLifetime
    {
        public IHost Host { get; private set; }

        public IClusterClient Client { get; private set; }

        /// <summary>
        /// Resolved from the host's container on each access, so tests use the same factory the
        /// grains use.
        /// </summary>
        public IDBFactory DBFactory => Host.Services.GetRequiredService<IDBFactory>();

        public async Task InitializeAsync()
        {
            Host = SiloHost.Program.CreateHostBuilder(new string[0]).Build();
            await Host.StartAsync();
            // The client is built only after the host has started, so there is a silo for Connect
            // to reach.
            Client = new ClientBuilder()
                .UseLocalhostClustering()
                .ConfigureApplicationParts(parts => parts.AddApplicationPart(typeof(IChannelService).Assembly).WithReferences())
                .Build();
            await Client.Connect();
        }

        public async Task DisposeAsync()
        {
            // Closes the client first, while its silo is still running.
            await Client.Close();
            await Host.StopAsync();
        }

        /// <summary>
        /// 在工作目录下写一个node模块
        /// </summary>
        public static void WriteModule(string modulePath, string script)
        {
            // modulePath may contain folders, which are created, and ".js" is appended to it.
            string file = Path.Combine(Directory.GetCurrentDirectory(), modulePath + ".js");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, script);
        }

        public static async Task Until(Func<Task<bool>> condition, int seconds = 10)
        {
            // Checks the condition first and then every 200 ms until it holds or time runs out. It
            // never throws on timeout, so callers must assert afterwards.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !await condition() && DateTime.Now < end;)
            {
                await Task.Delay(200);
            }
        }
    }

    [CollectionDefinition("silo")]
    public class SiloCollection : ICollectionFixture<SiloFixture>
    {
    }
}
