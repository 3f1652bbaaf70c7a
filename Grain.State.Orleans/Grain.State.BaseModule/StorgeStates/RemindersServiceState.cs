using System;
using System.Collections.Concurrent;
namespace Grain.State.BaseModule.StorgeStates
{
    /// <summary>
    /// 提醒器 状态
    /// </summary>
    public class RemindersServiceState
    {
        /// <summary>
        /// 提醒器唯一键  提醒器内部值类型为字典
        /// </summary>
        public ConcurrentDictionary<string, ReminderInfo> ReminderKeyValue { get; set; } = new ConcurrentDictionary<string, ReminderInfo>();
    }
    /// <summary>
    /// Stored under its key in ReminderKeyValue. PeriodOfMinutes is fractional, so 1.5 means every
    /// 90 seconds.
    /// </summary>
    public class ReminderInfo
    {
        /// <summary>
        /// 提醒器唯一键
        /// </summary>
        public string FunctionModuleName { get; set; }
        /// <summary>
        /// 周期
        /// </summary>
        public Double PeriodOfMinutes { get; set; }
        /// <summary>
        /// 提醒注册时间
        /// </summary>
        public DateTime RegTime { get; set; }
        /// <summary>
        /// 上一次执行时间，若为null，表示未执行 
        /// </summary>
        public DateTime? LastRunTime { get; set; }
        /// <summary>
        /// 上次执行是否成功，若为null，表示未执行 
        /// </summary>
        public bool? IsRunSuccess { get; set; }
        /// <summary>
        /// 若上次执行失败，Error表示失败原因
        /// </summary>
        public string ErrorInfo { get; set; }
    }
}
