/*
 * Manages named Orleans reminders that periodically run a Node.js function module, and keeps
 * metadata for each reminder in a persisted concurrent dictionary. Registering creates or updates
 * the Orleans reminder and stores a fresh ReminderInfo. Each tick looks that info up by name,
 * invokes the module, and records success, run time and error text. Unregistering removes both the
 * Orleans reminder and the stored info, and two queries check for a reminder name or a module
 * name.
 */
using Core.Framework;
using Grain.IBaseModule;
using Grain.State.BaseModule;
using Grain.State.BaseModule.StorgeStates;
using Orleans;
using Orleans.Providers;
using Orleans.Runtime;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace Grain.BaseModule
{
    [StorageProvider(ProviderName = "pelreViaCloudReminders")]
    public class Reminders : Orleans.Grain<RemindersServiceState>, IReminders, IRemindable
    {
        /// <summary>
        /// 获取提醒列表
        /// </summary>
        /// <returns></returns>
        public Task<ConcurrentDictionary<string, ReminderInfo>> GetReminderList()
        {
            return Task.FromResult(State.ReminderKeyValue);
        }

        /// <summary>
        /// 注册新的提醒
        /// </summary>
        /// <param name="reminderName"></param>
        /// <param name="moduleName"></param>
        /// <param name="periodOfMinutes"></param>
        /// <returns></returns>
        public async Task DoSomethingThatTriggersReminder(string reminderName, string moduleName, double periodOfMinutes)
        {
            // The first tick is due 10 seconds after registration, then every periodOfMinutes;
            // e.g. 5 gives a five-minute period.
            await RegisterOrUpdateReminder(reminderName, TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(periodOfMinutes));
            ReminderInfo reminder = new ReminderInfo()
            {
                ErrorInfo = string.Empty,
                PeriodOfMinutes = periodOfMinutes,
                FunctionModuleName = moduleName + "_module",
                IsRunSuccess = false,
                LastRunTime = null,
                RegTime = DateTime.Now
            };
            // Registering an existing name again replaces its info, which resets LastRunTime,
            // IsRunSuccess and ErrorInfo.
            State.ReminderKeyValue.AddOrUpdate(reminderName, reminder, (key, value) => { return reminder; });
            await WriteStateAsync();
        }

        /// <summary>
        /// 周期唤醒方法
        /// </summary>
        /// <param name="reminderName"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public async Task ReceiveReminder(string reminderName, TickStatus status)
        {
            ReminderInfo entity = new ReminderInfo();
            // The stored object replaces the new one and is changed in place below, so the
            // following state write persists the run outcome.
            State.ReminderKeyValue.TryGetValue(reminderName, out entity);
            // The module is called with a fixed greeting object, not with any data about the
            // reminder.
            var result = await NodeJS.InvokeAsync<dynamic>(entity.FunctionModuleName, new { Hello = "hello invoke module at reminder service" });
            entity.IsRunSuccess = result.IsFinished;
            entity.LastRunTime = DateTime.Now;
            if (!result.IsFinished)
            {
                // ErrorInfo is set only on failure and is not cleared by a later success, so it
                // keeps the most recent failure text.
                entity.ErrorInfo = result.Discription;
            }
            await WriteStateAsync();
        }

        /// <summary>
        /// 取消指定的提醒事件
        /// </summary>
        /// <param name="reminderName"></param>
        /// <returns></returns>
        public async Task UnregisterReminder(string reminderName)
        {
            // Only reminders that Orleans returns are removed; when GetReminder gives null, the
            // stored info is left as it is.
            var remindItem = await GetReminder(reminderName);
            if (remindItem != null)
            {
                await base.UnregisterReminder(remindItem);
                State.ReminderKeyValue.TryRemove(reminderName, out var rinfo);
                await WriteStateAsync();
            }
        }

        /// <summary>
        /// 根据指定的模块路径判断提醒服务中是否已经注册了
        /// </summary>
        /// <param name="modulePath"></param>
        /// <returns></returns>
        public Task<bool> IsExistByModulePath(string modulePath)
        {
            // Matching uses exact, case-sensitive equality on the stored module name, which
            // includes the suffix.
            return Task.FromResult(State.ReminderKeyValue.Where(a => a.Value.FunctionModuleName.Equals(modulePath)).Count() > 0);
        }

        /// <summary>
        /// 指定提醒名称是否存在
        /// </summary>
        /// <param name="reminderName"></param>
        /// <returns></returns>
        public Task<bool> IsExistByReminderName(string reminderName)
        {
            return Task.FromResult(State.ReminderKeyValue.ContainsKey(reminderName));
        }
    }
}
