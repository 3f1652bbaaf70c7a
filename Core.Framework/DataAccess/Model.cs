/*
 * Defines a contract for creating database connections, plus plain row classes for a cloud
 * function table and for channel messages.
 */
using System;
using System.Data;

namespace Core.DataAccess.Model
{
    public interface IDBFactory
    {
        /// <summary>
        /// Callers own and dispose the returned connection, as Program does with a using block.
        /// </summary>
        IDbConnection Create();
    }

    /// <summary>
    /// 云函数 [cloud].[Function]
    /// </summary>
    public class Function
    {
        public int id { get; set; }

        public string moduleName { get; set; }

        public string modulePath { get; set; }

        public string scriptContent { get; set; }
    }

    /// <summary>
    /// 频道消息 DBNotifyMessage
    /// </summary>
    public class DBNotifyMessage
    {
        public int id { get; set; }

        public string sendChannel { get; set; }

        public string reciveChannel { get; set; }

        public string content { get; set; }

        public DateTime createTime { get; set; }
    }
}
