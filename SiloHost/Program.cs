/*
 * Starts an Orleans silo on a local cluster as a console host. Before building the host, it runs
 * schema.sql against the SQLite database named in settings. It then registers the database
 * factory, the Redis helper, the message producer and every storage provider class in
 * IGrainStorageProvider's assembly, each also exposed as named grain storage. Grain classes come
 * from ChannelService's assembly and its references.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Core.DataAccess;
using Core.DataAccess.Model;
using Core.Framework;
using Core.Framework.Redis;
using Dapper;
using DotNetty.IQueue;
using Grain.BaseModule;
using Grain.State;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Orleans;
using Orleans.Hosting;
using Orleans.Runtime;
using Orleans.Storage;

namespace SiloHost
{
    public class Program
    {
        public static Task Main(string[] args)
        {
            return CreateHostBuilder(args).RunConsoleAsync();
        }

        /// <summary>
        /// 本机集群的silo：数据库、Redis、消息生产者、存储提供器与内存提醒服务
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            IDBFactory iDBFactory = new SqliteDBFactory(AppSetting.GetValue("Sqlite:CloudDatabase"));
            using (IDbConnection conn = iDBFactory.Create())
            {
                // Runs on every start, so the script must tolerate existing tables.
                conn.Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
            }
            // The two named in-memory stores and the in-memory reminders lose their state when the
            // process stops.
            return Host.CreateDefaultBuilder(args)
                .UseContentRoot(AppContext.BaseDirectory)
                .ConfigureServices(services =>
                {
                    services.AddSingleton(iDBFactory);
                    services.AddSingleton<IRedisHelper>(sp => new RedisHelper(AppSetting.GetValue("Redis:Connection")));
                    services.AddSingleton<IProducter, MemoryProducter>();
                    foreach (Type provider in typeof(IGrainStorageProvider).Assembly.GetTypes().Where(t => t.IsClass && typeof(IGrainStorageProvider).IsAssignableFrom(t)))
                    {
                        services.AddSingleton(typeof(IGrainStorageProvider), provider);
                        // The storage name is the class name. The lookup takes the first provider
                        // whose ProviderName equals it, so a mismatch makes First throw when that
                        // storage is resolved.
                        services.AddSingletonNamedService<IGrainStorage>(provider.Name, (sp, name) => sp.GetServices<IGrainStorageProvider>().First(p => p.ProviderName == name));
                    }
                })
                .UseOrleans(silo => silo
                    .UseLocalhostClustering()
                    .AddMemoryGrainStorage("DatabaseConfigurationOfApiJSON")
                    .AddMemoryGrainStorage("pelreViaCloudReminders")
                    .UseInMemoryReminderService()
                    .ConfigureApplicationParts(parts => parts.AddApplicationPart(typeof(ChannelService).Assembly).WithReferences()));
        }
    }
}
