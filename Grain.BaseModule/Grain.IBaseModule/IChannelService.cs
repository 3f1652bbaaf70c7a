/*
 * Orleans contract for a chat channel grain keyed by channel id. It keeps topic subscriptions,
 * free-form channel info and presence per service. It also holds one session per sender with an
 * unread count, and serves paged message history.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Core.Framework;
using Grain.State.BaseModule.StorgeStates;
using Orleans;

namespace Grain.IBaseModule
{
    /// <summary>
    /// 聊天频道，键为频道id
    /// </summary>
    public interface IChannelService : IGrainWithStringKey
    {
        Task<List<string>> GetSubscribes();

        Task Subscribe(string topic);

        Task UnSubscribe(string topic);

        Task SetChannelInfo(string parameter);

        Task<string> GetChannelInfo();

        /// <summary>
        /// sendOfChannel is the sender's channel id, and the grain's own key is the receiver.
        /// </summary>
        Task<bool> Notify(string message, string sendOfChannel);

        Task IntoChannel(string channel);

        Task OutChannel(string channel);

        Task RemoveSesstionByChannel(string sendOfChannel);

        Task GoOnline(string service);

        Task Offline(string service);

        Task<bool> IsOnline();

        /// <summary>
        /// The tests expect this to return only messages between the calling grain and
        /// reciveChannel. The overload with minHistoryDateTime further keeps only messages sent
        /// after that time.
        /// </summary>
        Task<Pagination> GetMessage(Pagination pagination, string reciveChannel, DateTime minDateTime);

        Task<Pagination> GetMessage(Pagination pagination, string reciveChannel, DateTime minDateTime, DateTime minHistoryDateTime);

        /// <summary>
        /// Unlike GetMessage, the group form is expected to return every message sent to
        /// reciveChannel, whoever sent it.
        /// </summary>
        Task<Pagination> GetMessageOfGroup(Pagination pagination, string reciveChannel, DateTime minDateTime);

        Task<Pagination> GetMessageOfGroup(Pagination pagination, string reciveChannel, DateTime minDateTime, DateTime minHistoryDateTime);

        Task<Dictionary<string, Sesstion>> GetSesstion();
    }
}
