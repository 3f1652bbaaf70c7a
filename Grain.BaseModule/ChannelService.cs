/*
 * Keeps per-channel state in an Orleans grain keyed by a channel string: subscribed topics, online
 * services, free-form channel info, and one session per sending channel. Notify stores each
 * incoming message as a database row and publishes it to a message queue while any service is
 * online. It also updates the sender's session unread count. IntoChannel and OutChannel set the
 * session flag that decides whether Notify resets or increments that count. Paged queries read
 * stored messages back from the same table, with this grain's key as the sender. Each mutating
 * method persists state with WriteStateAsync.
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
using Orleans;
using Orleans.Providers;

namespace Grain.BaseModule
{
    [StorageProvider(ProviderName = "ChannelServiceStateStorgeProvider")]
    public class ChannelService : Orleans.Grain<ChannelServiceState>, IChannelService
    {
        /// <summary>
        /// Connection factory used by Notify to insert messages and by the paged queries to read
        /// them; each call opens and disposes its own connection.
        /// </summary>
        IDBFactory iDBFactory;
        /// <summary>
        /// Queue producer used by Notify to publish messages while any service is online.
        /// </summary>
        protected IProducter iProducter;

        public ChannelService(IProducter producter, IDBFactory iDBFactory)
        {
            iProducter = producter;
            this.iDBFactory = iDBFactory;
        }


        public Task<List<string>> GetSubscribes()
        {
            return Task.FromResult<List<string>>(this.State.Topic.Subscribes);
        }

        /// <summary>
        /// Adds a topic only if it is absent, so duplicates are ignored and storage is written only
        /// when the list changes.
        /// </summary>
        public Task Subscribe(string topic)
        {
            if (!this.State.Topic.Subscribes.Contains(topic))
            {
                this.State.Topic.Subscribes.Add(topic);
                return WriteStateAsync();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Storage is written only when the topic was actually present and removed.
        /// </summary>
        public Task UnSubscribe(string topic)
        {
            if (this.State.Topic.Subscribes.Contains(topic))
            {
                this.State.Topic.Subscribes.Remove(topic);
                return WriteStateAsync();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Overwrites any previous value and persists it immediately.
        /// </summary>
        public Task SetChannelInfo(string parameter)
        {
            State.ChannelInfo = parameter;
            return WriteStateAsync();
        }

        public Task<string> GetChannelInfo()
        {
            return Task.FromResult<string>(State.ChannelInfo?.ToString());
        }

        /// <summary>
        /// Records a message sent by sendOfChannel to this channel, then updates that sender's
        /// session entry. Returns false without touching state when the insert yields no id.
        /// </summary>
        public async Task<bool> Notify(string message, string sendOfChannel)
        {
            var currentChannel = this.GetPrimaryKeyString();
            var notifyMessage = new DBNotifyMessage();
            notifyMessage.sendChannel = sendOfChannel;
            // The receiving side is always this grain's own key, so the row reads as
            // "sendOfChannel sent to this channel".
            notifyMessage.reciveChannel = this.GetPrimaryKeyString();
            notifyMessage.content = message;
            notifyMessage.createTime = DateTime.Now;

            using (IDbConnection connection = iDBFactory.Create())
            {
                // A null id from the insert becomes 0 and is treated as failure below.
                notifyMessage.id = connection.Insert(notifyMessage).GetValueOrDefault();
            }
            if (notifyMessage.id == 0)
            {
                return false;
            }
            // Publishing happens only while at least one service has called GoOnline and not
            // Offline. The key is this channel and the value is the raw message text.
            if (this.State.Onlines.Count > 0)
            {
                iProducter.PublishAsync(AppSetting.GetValue("ConsumeGroupTopic"), new KeyValuePair<string, string>(currentChannel, message), true);
            }
            // This default is only used for a first message from this sender; an existing entry
            // replaces it through the out parameter.
            Sesstion sesstion = new Sesstion();
            if (this.State.SesstionList.ContainsKey(sendOfChannel))
            {
                this.State.SesstionList.Remove(sendOfChannel, out sesstion);
                // While the receiver is inside the sender's channel, the unread count stays at 0;
                // otherwise it grows. For example, a count of 2 with IsIntoChannel false becomes
                // 3.
                sesstion.Count = sesstion.IsIntoChannel ? 0 : sesstion.Count + 1;
            }
            else
            {
                sesstion.Count = 1;
            }
            sesstion.Message = message;
            sesstion.Time = DateTime.Now;
            // The entry was removed above, so Add cannot hit a duplicate key.
            this.State.SesstionList.Add(sendOfChannel, sesstion);
            await WriteStateAsync();
            return true;
        }

        /// <summary>
        /// Marks the sender's session as open and clears its unread count, so later Notify calls
        /// keep the count at 0. Unknown channels are ignored, but state is still written.
        /// </summary>
        public Task IntoChannel(string channel)
        {
            if (this.State.SesstionList.ContainsKey(channel))
            {
                // The session is edited in place through the reference held in the dictionary, so
                // no reassignment is needed.
                var sesstion = this.State.SesstionList[channel];
                sesstion.Count = 0;
                sesstion.IsIntoChannel = true;
            }
            return WriteStateAsync();
        }

        /// <summary>
        /// After this, Notify resumes incrementing the count for this sender. The count itself is
        /// left as it was.
        /// </summary>
        public Task OutChannel(string channel)
        {
            if (this.State.SesstionList.ContainsKey(channel))
            {
                this.State.SesstionList[channel].IsIntoChannel = false;
            }
            return WriteStateAsync();
        }

        public Task RemoveSesstionByChannel(string sendOfChannel)
        {
            if (this.State.SesstionList.ContainsKey(sendOfChannel))
            {
                this.State.SesstionList.Remove(sendOfChannel);
            }
            return WriteStateAsync();
        }

        /// <summary>
        /// Duplicate service names are ignored. IsOnline and Notify only check whether the list is
        /// non-empty.
        /// </summary>
        public Task GoOnline(string service)
        {
            if (!this.State.Onlines.Contains(service))
            {
                this.State.Onlines.Add(service);
            }
            return WriteStateAsync();
        }

        public Task Offline(string service)
        {
            if (this.State.Onlines.Contains(service))
            {
                this.State.Onlines.Remove(service);
            }
            return WriteStateAsync();
        }

        public Task<bool> IsOnline()
        {
            return Task.FromResult(this.State.Onlines.Count > 0);
        }

        /// <summary>
        /// Returns messages that this channel sent to reciveChannel and that were created strictly
        /// before minDateTime.
        /// </summary>
        public Task<Pagination> GetMessage(Pagination pagination, string reciveChannel, DateTime minDateTime)
        {
            // The page size is fixed at 10 whatever the caller sent, and page 0 is treated as page
            // 1.
            pagination.rows = 10;
            pagination.page = pagination.page == 0 ? 1 : pagination.page;
            using (IDbConnection connection = iDBFactory.Create())
            {
                try
                {
                    pagination.records = connection.RecordCount<DBNotifyMessage>("where reciveChannel = @reciveChannel and sendChannel = @sendChannel and createTime < @minDateTime", new { minDateTime, reciveChannel, sendChannel = this.GetPrimaryKeyString() });
                    // A page is fetched only if records exist beyond the earlier pages. For
                    // example, page 3 needs more than 20 records; otherwise Data is left as the
                    // caller supplied it.
                    if (pagination.records > (pagination.page - 1) * pagination.rows)
                    {
                        pagination.Data = connection.GetListPaged<DBNotifyMessage>(pagination.page, pagination.rows, "where reciveChannel = @reciveChannel and sendChannel = @sendChannel and createTime < @minDateTime", "", new { minDateTime, reciveChannel, sendChannel = this.GetPrimaryKeyString() }).ToList();
                    }
                }
                catch (Exception ex)
                {
                    // Query errors are returned in Data as the exception message instead of being
                    // thrown, so callers must check Data's type.
                    pagination.Data = ex.Message;
                }
            }
            return Task.FromResult(pagination);
        }

        /// <summary>
        /// Same as the other overload, but restricted to messages created strictly between
        /// minHistoryDateTime and minDateTime.
        /// </summary>
        public Task<Pagination> GetMessage(Pagination pagination, string reciveChannel, DateTime minDateTime, DateTime minHistoryDateTime)
        {
            pagination.rows = 10;
            pagination.page = pagination.page == 0 ? 1 : pagination.page;
            using (IDbConnection connection = iDBFactory.Create())
            {
                try
                {
                    pagination.records = connection.RecordCount<DBNotifyMessage>("where reciveChannel = @reciveChannel and sendChannel = @sendChannel and createTime < @minDateTime and createTime > @minHistoryDateTime", new { minDateTime, minHistoryDateTime, reciveChannel, sendChannel = this.GetPrimaryKeyString() });
                    if (pagination.records > (pagination.page - 1) * pagination.rows)
                    {
                        pagination.Data = connection.GetListPaged<DBNotifyMessage>(pagination.page, pagination.rows, "where reciveChannel = @reciveChannel and sendChannel = @sendChannel and createTime < @minDateTime and createTime > @minHistoryDateTime", "", new { minDateTime, reciveChannel, minHistoryDateTime, sendChannel = this.GetPrimaryKeyString() }).ToList();
                    }
                }
                catch (Exception ex)
                {
                    pagination.Data = ex.Message;
                }
            }
            return Task.FromResult(pagination);
        }

        /// <summary>
        /// Group variant: the filter uses only reciveChannel and time, so messages from every
        /// sender are counted and returned, not just this channel's.
        /// </summary>
        public Task<Pagination> GetMessageOfGroup(Pagination pagination, string reciveChannel, DateTime minDateTime)
        {
            pagination.rows = 10;
            pagination.page = pagination.page == 0 ? 1 : pagination.page;
            using (IDbConnection connection = iDBFactory.Create())
            {
                try
                {
                    pagination.records = connection.RecordCount<DBNotifyMessage>("where reciveChannel = @reciveChannel and createTime < @minDateTime", new { minDateTime, reciveChannel, sendChannel = this.GetPrimaryKeyString() });
                    if (pagination.records > (pagination.page - 1) * pagination.rows)
                    {
                        pagination.Data = connection.GetListPaged<DBNotifyMessage>(pagination.page, pagination.rows, "where reciveChannel = @reciveChannel and createTime < @minDateTime", "", new { minDateTime, reciveChannel, sendChannel = this.GetPrimaryKeyString() }).ToList();
                    }
                }
                catch (Exception ex)
                {
                    pagination.Data = ex.Message;
                }
            }
            return Task.FromResult(pagination);
        }

        /// <summary>
        /// Group variant limited to the open interval between minHistoryDateTime and minDateTime,
        /// across all senders.
        /// </summary>
        public Task<Pagination> GetMessageOfGroup(Pagination pagination, string reciveChannel, DateTime minDateTime, DateTime minHistoryDateTime)
        {
            pagination.rows = 10;
            pagination.page = pagination.page == 0 ? 1 : pagination.page;
            using (IDbConnection connection = iDBFactory.Create())
            {
                try
                {
                    pagination.records = connection.RecordCount<DBNotifyMessage>("where reciveChannel = @reciveChannel and createTime < @minDateTime and createTime > @minHistoryDateTime", new { minDateTime, minHistoryDateTime, reciveChannel, sendChannel = this.GetPrimaryKeyString() });
                    if (pagination.records > (pagination.page - 1) * pagination.rows)
                    {
                        pagination.Data = connection.GetListPaged<DBNotifyMessage>(pagination.page, pagination.rows, "where reciveChannel = @reciveChannel and createTime < @minDateTime and createTime > @minHistoryDateTime", "", new { minDateTime, reciveChannel, minHistoryDateTime, sendChannel = this.GetPrimaryKeyString() }).ToList();
                    }
                }
                catch (Exception ex)
                {
                    pagination.Data = ex.Message;
                }
            }
            return Task.FromResult(pagination);
        }

        /// <summary>
        /// Keys are sending channels. Each value holds the last message, its time, the unread count
        /// and the in-channel flag.
        /// </summary>
        public Task<Dictionary<string, Sesstion>> GetSesstion()
        {
            return Task.FromResult(this.State.SesstionList);
        }
    }
}
