/*
 * Declares three string-keyed Orleans grain contracts: one keeps named database connection
 * strings, one installs Node packages, and one registers periodic reminders that run a module and
 * reports each reminder's state as ReminderInfo entries.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Grain.State.BaseModule.StorgeStates;
using Orleans;

namespace Grain.IBaseModule
{
    /// <summary>
    /// 数据库配置
    /// </summary>
    public interface IDatabaseConfiguration : IGrainWithStringKey
    {
        Task Modify(string title, string connaction);

        Task Register(string title, string connaction);

        Task Remove(string title);

        Task<string> GetConnactionByTitle(string title);

        Task<Dictionary<string, string>> GetConnactionList();
    }

    /// <summary>
    /// 安装node的包
    /// </summary>
    public interface INodePackage : IGrainWithStringKey
    {
        Task InstallNodePackages(params string[] packages);
    }

    /// <summary>
    /// 提醒器
    /// </summary>
    public interface IReminders : IGrainWithStringKey
    {
        Task<ConcurrentDictionary<string, ReminderInfo>> GetReminderList();

        /// <summary>
        /// The tests expect a reminder to be found both by its name and by the module path, which
        /// they give as the module name with "_module" appended.
        /// </summary>
        Task DoSomethingThatTriggersReminder(string reminderName, string moduleName, double periodOfMinutes);

        Task UnregisterReminder(string reminderName);

        Task<bool> IsExistByModulePath(string modulePath);

        Task<bool> IsExistByReminderName(string reminderName);
    }
}
