/*
 * Holds database connection settings as a string-to-string dictionary; a new instance starts with
 * an empty map.
 */
using System.Collections.Generic;

namespace Grain.State.BaseModule.StorgeStates
{
    /// <summary>
    /// 数据库配置状态
    /// </summary>
    public class DatabaseConfigurationState
    {
        public Dictionary<string, string> DatabaseConnaction { get; set; } = new Dictionary<string, string>();
    }
}
