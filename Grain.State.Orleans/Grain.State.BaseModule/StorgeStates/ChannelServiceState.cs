using System;
using System.Collections.Generic;

namespace Grain.State.BaseModule.StorgeStates
{
    /// <summary>
    /// 聊天频道 状态
    /// </summary>
    public class ChannelServiceState
    {
        /// <summary>
        /// 频道唯一键 -生成策略通过主题名称以及发起人用户名进行hash编码
        /// 用户唯一键 -由中心服务器进行随机生成
        /// 用户进入频道后，表示进入该用户active频道
        /// </summary>
        public object ChannelInfo { get; set; }

        /// <summary>
        /// 目前聊天频道活跃的订阅用户
        /// </summary>
        public List<string> Onlines { get; set; } = new List<string>();

        /// <summary>
        /// 频道主题 
        /// </summary>
        public Topic Topic { get; set; } = new Topic();

        /// <summary>
        /// 频道会话信息 
        /// </summary>
        public Dictionary<string, Sesstion> SesstionList { get; set; } = new Dictionary<string, Sesstion>();

        /// <summary>
        /// 最后一个会话时间
        /// </summary>
        public DateTime LastReceiveTime { get; set; }
    }

    /// <summary>
    /// 频道话题
    /// </summary>
    public class Topic
    {
        /// <summary>
        /// 会话的订阅用户列表
        /// </summary>
        public List<string> Subscribes { get; set; } = new List<string>();
    }
    /// <summary>
    /// 会话
    /// </summary>
    public class Sesstion
    {
        /// <summary>
        /// 会话消息
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 是否成功进入会话
        /// </summary>
        public bool IsIntoChannel { get; set; }

        /// <summary>
        /// 被回应的数量
        /// </summary>
        public int Count { get; set; } = 0;

        /// <summary>
        /// 会话时间 
        /// </summary>
        public DateTime Time { get; set; }
    }
}
