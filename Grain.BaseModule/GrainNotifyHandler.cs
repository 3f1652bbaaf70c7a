/*
 * Holds a list of channel and message pairs and sends each message to the channel service grain
 * keyed by its channel, tagged with the fixed "system" sender channel.
 */
using System.Collections.Generic;
using Orleans;

namespace Grain.BaseModule
{
    /// <summary>
    /// 将通知按通道进行分组处理
    /// </summary>
    public class NotifyHandler
    {
        /// <summary>
        /// 系统推送消息通道
        /// </summary>
        const string NotifySendChannel = "system";

        List<NotifyEntity> notifys { get; set; }
        public NotifyHandler(List<NotifyEntity> notifys)
        {
            this.notifys = notifys;
        }

        public void Working(IGrainFactory factory)
        {
            // Notify calls are not awaited, so Working returns before delivery and any failure is
            // not seen here.
            foreach (var n in notifys)
            {
                factory.GetGrain<IBaseModule.IChannelService>(n.channel).Notify(n.message, NotifySendChannel);
            }
        }
        public class NotifyEntity
        {
            public string channel { get; set; }
            public string message { get; set; }
        }
    }
}
