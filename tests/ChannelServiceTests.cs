/*
 * Drives ChannelService grains through the shared silo and checks their observable rules.
 * Subscriptions survive deactivation and ignore duplicates. Notify stores every message in
 * DBNotifyMessage but publishes to the ConsumeGroupTopic only once the receiver is online and
 * inside the sender's channel. Sessions count unread messages, presence follows GoOnline and
 * Offline, and history comes back in pages of ten. Each test uses fresh GUID keys, so grains and
 * rows from other tests cannot interfere.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Core.DataAccess.Model;
using Core.Framework;
using Dapper;
using DotNetty.IQueue;
using Grain.IBaseModule;
using Grain.State.BaseModule.StorgeStates;
using Microsoft.Extensions.DependencyInjection;
using Orleans;
using Orleans.Runtime;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Joins the "silo" collection, so all test classes share one SiloFixture that is started once,
    /// and xUnit runs them one after another.
    /// </summary>
    [Collection("silo")]
    public class ChannelServiceTests
    {
        private SiloFixture silo;

        public ChannelServiceTests(SiloFixture silo)
        {
            this.silo = silo;
        }

        /// <summary>
        /// Gives a new 32-hex-digit key on each call, so each test gets its own grain activation
        /// and its own database rows.
        /// </summary>
        private static string NewKey() => Guid.NewGuid().ToString("N");

        [Fact]
        public async Task SubscriptionsAreKeptInRedisAcrossActivations()
        {
            IChannelService channel = silo.Client.GetGrain<IChannelService>(NewKey());
            await channel.Subscribe("news");
            // A second subscribe to the same topic must not add a duplicate, because the final
            // list holds "news" only once.
            await channel.Subscribe("news");
            await channel.Subscribe("sport");
            await channel.UnSubscribe("sport");
            // With a zero age, ForceActivationCollection deactivates idle grains, so the next call
            // reactivates the channel and the subscriptions must come from storage.
            await silo.Client.GetGrain<IManagementGrain>(0).ForceActivationCollection(TimeSpan.Zero);
            Assert.Equal(new[] { "news" }, await channel.GetSubscribes());
        }

        [Fact]
        public async Task ChannelInfoIsSetAndRead()
        {
            IChannelService channel = silo.Client.GetGrain<IChannelService>(NewKey());
            // A channel whose info was never set returns null.
            Assert.Null(await channel.GetChannelInfo());
            await channel.SetChannelInfo("{\"title\":\"lobby\"}");
            Assert.Equal("{\"title\":\"lobby\"}", await channel.GetChannelInfo());
        }

        [Fact]
        public async Task NotifyStoresThePublishesWhenOnlineAndCountsUnread()
        {
            string sender = NewKey(), receiver = NewKey();
            IChannelService channel = silo.Client.GetGrain<IChannelService>(receiver);
            // The cast works only because the host registers MemoryProducter as IProducter, and it
            // throws InvalidCastException for any other producer.
            MemoryProducter producter = (MemoryProducter)silo.Host.Services.GetRequiredService<IProducter>();
            // Counts ConsumeGroupTopic messages keyed by the receiver, and gives 0 when nothing
            // has been published to that topic yet.
            Func<int> published = () => producter.Published.GetValueOrDefault(AppSetting.GetValue("ConsumeGroupTopic"))?.Count(m => m.Key == receiver) ?? 0;

            Assert.True(await channel.Notify("first", sender));
            Assert.True(await channel.Notify("second", sender));
            // While the receiver is offline and outside the sender's channel, nothing is
            // published, yet the sender's session counts both messages as unread.
            Assert.Equal(0, published());
            Assert.Equal(2, (await channel.GetSesstion())[sender].Count);

            // Both GoOnline and IntoChannel come before the third message, which is then published
            // once, and the unread count reads 0 afterwards.
            await channel.GoOnline("gateway");
            await channel.IntoChannel(sender);
            Assert.True(await channel.Notify("third", sender));
            Assert.Equal(1, published());
            Assert.Equal(0, (await channel.GetSesstion())[sender].Count);

            using (IDbConnection conn = silo.DBFactory.Create())
            {
                // Every message is stored whether published or not, and ordering by the
                // autoincrement id gives send order.
                List<DBNotifyMessage> rows = conn.Query<DBNotifyMessage>("select * from DBNotifyMessage where reciveChannel = @receiver order by id", new { receiver }).ToList();
                Assert.Equal(new[] { "first", "second", "third" }, rows.Select(r => r.content));
                Assert.All(rows, r => Assert.Equal(sender, r.sendChannel));
                // The test expects createTime in local time, comparable to DateTime.Now, with one
                // minute of slack for slow runs.
                Assert.True(DateTime.Now - rows[0].createTime < TimeSpan.FromMinutes(1));
            }
        }

        [Fact]
        public async Task SesstionsFollowIntoOutAndRemove()
        {
            string sender = NewKey();
            IChannelService channel = silo.Client.GetGrain<IChannelService>(NewKey());
            await channel.Notify("hello", sender);
            await channel.IntoChannel(sender);
            Assert.True((await channel.GetSesstion())[sender].IsIntoChannel);
            await channel.OutChannel(sender);
            // After OutChannel, the new message shows as one unread, and Message holds the latest
            // content.
            await channel.Notify("again", sender);
            Sesstion sesstion = (await channel.GetSesstion())[sender];
            Assert.False(sesstion.IsIntoChannel);
            Assert.Equal(1, sesstion.Count);
            Assert.Equal("again", sesstion.Message);
            await channel.RemoveSesstionByChannel(sender);
            // Removing the only session leaves the dictionary empty.
            Assert.Empty(await channel.GetSesstion());
        }

        [Fact]
        public async Task PresenceFollowsOnlineAndOffline()
        {
            IChannelService channel = silo.Client.GetGrain<IChannelService>(NewKey());
            Assert.False(await channel.IsOnline());
            await channel.GoOnline("a");
            // Going online twice for the same service and then offline once leaves the channel
            // offline, so presence acts as a set of services rather than a counter.
            await channel.GoOnline("a");
            Assert.True(await channel.IsOnline());
            await channel.Offline("a");
            Assert.False(await channel.IsOnline());
        }

        [Fact]
        public async Task HistoryIsPagedByTenAndFilteredByTime()
        {
            // sender and other both write to receiver, and the message from other shows up only in
            // group queries.
            string sender = NewKey(), other = NewKey(), receiver = NewKey();
            IChannelService to = silo.Client.GetGrain<IChannelService>(receiver);
            IChannelService from = silo.Client.GetGrain<IChannelService>(sender);
            for (int i = 0; i < 11; i++)
            {
                await to.Notify("old" + i, sender);
            }
            // The 20 ms gaps put minHistory strictly between the eleven old messages and the two
            // later ones, so the time filter splits them cleanly.
            await Task.Delay(20);
            DateTime minHistory = DateTime.Now;
            await Task.Delay(20);
            await to.Notify("new", sender);
            await to.Notify("other", other);
            // Set one second ahead so the messages just stored all fall on the expected side of
            // minDateTime.
            DateTime now = DateTime.Now.AddSeconds(1);

            // Queried from the sender's grain, the 11 old messages plus "new" give 12 records, and
            // the first page holds ten of them.
            Pagination first = await from.GetMessage(new Pagination(), receiver, now);
            Assert.Equal(12, first.records);
            Assert.Equal(10, ((List<DBNotifyMessage>)first.Data).Count);
            Pagination second = await from.GetMessage(new Pagination { page = 2 }, receiver, now);
            // Page 2 holds the remaining two in send order.
            Assert.Equal(new[] { "old10", "new" }, ((List<DBNotifyMessage>)second.Data).Select(m => m.content));
            // A page past the last one returns null Data, not an empty list.
            Assert.Null((await from.GetMessage(new Pagination { page = 3 }, receiver, now)).Data);
            // With minHistory given, only the message sent after it remains.
            Assert.Equal("new", ((List<DBNotifyMessage>)(await from.GetMessage(new Pagination(), receiver, now, minHistory)).Data).Single().content);

            // Group history counts all 13 messages sent to the receiver, including the one from
            // other.
            Assert.Equal(13, (await from.GetMessageOfGroup(new Pagination(), receiver, now)).records);
            Pagination recent = await from.GetMessageOfGroup(new Pagination(), receiver, now, minHistory);
            // Both messages after minHistory are returned, from either sender, in send order.
            Assert.Equal(new[] { "new", "other" }, ((List<DBNotifyMessage>)recent.Data).Select(m => m.content));
        }
    }
}
