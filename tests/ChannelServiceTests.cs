using System;
using System.Linq;
using System.Threading.Tasks;
using Grain.IBaseModule;
using Orleans;
using Orleans.Runtime;
using Xunit;

namespace Tests
{
    [Collection("silo")]
    public class ChannelServiceTests
    {
        private SiloFixture silo;

        public ChannelServiceTests(SiloFixture silo)
        {
            this.silo = silo;
        }

        private IChannelService Channel(string name) => silo.Client.GetGrain<IChannelService>(name + Guid.NewGuid().ToString("N"));

        [Fact]
        public async Task SubscriptionsAreKeptInRedisAcrossActivations()
        {
            IChannelService channel = Channel("sub");
            await channel.Subscribe("news");
            await channel.Subscribe("news");
            await channel.Subscribe("sport");
            await channel.UnSubscribe("sport");
            await silo.Client.GetGrain<IManagementGrain>(0).ForceActivationCollection(TimeSpan.Zero);
            Assert.Equal(new[] { "news" }, await channel.GetSubscribes());
        }
    }
}
