/*
 * Backs a cloud function grain with the [cloud].[Function] table and announces changes through a
 * message producer. Reading looks up the row whose moduleName equals the grain's string key.
 * Writing updates the script text by id and publishes it for building, and clearing deletes the
 * row by id and publishes a delete notice. Write and clear both depend on the id loaded by the
 * read.
 */
using Core.Framework;
using DotNetty.IQueue;
using Grain.State.BaseModule.StorgeStates;
using Orleans;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Core.DataAccess.Model;
using Dapper;
using Orleans.Storage;
using Orleans.Runtime;

namespace Grain.State.SocketModule.StorgeProviders
{
    #region CloudRunningFunctionStorgeProvider
    /// <summary>
    /// 数据库云函数 后台状态
    /// </summary>
    public class CloudRunningFunctionStorgeProvider : IGrainStorageProvider
    {
        private IDBFactory iDBFactory = null;

        private IProducter iProducter = null;

        public string ProviderName => this.GetType().Name;

        public CloudRunningFunctionStorgeProvider(IDBFactory iDBFactory, IProducter producter)
        {
            this.iDBFactory = iDBFactory;
            this.iProducter = producter;
        }

        public Task ClearStateAsync(string grainType, GrainReference grainReference, IGrainState grainState)
        {
            Function function_data = grainState.State as Function;
            // Runs the delete before publishing, using the module path that already carries the
            // "_module" suffix added on read.
            using (IDbConnection conn = iDBFactory.Create())
            {
                conn.Execute("delete from [cloud].[Function] where id = @id", new { id = function_data.id });
                iProducter.PublishAsync("scriptdelete", new KeyValuePair<string, string>(function_data.modulePath, string.Empty), true);
            }
            return Task.CompletedTask;
        }

        public Task ReadStateAsync(string grainType, GrainReference grainReference, IGrainState grainState)
        {
            string key = grainReference.GetPrimaryKeyString();
            Function script_info = new Function();
            using (IDbConnection conn = iDBFactory.Create())
            {
                // With no matching row the empty Function is kept, so the grain gets default
                // fields instead of null.
                script_info = conn.QueryFirstOrDefault<Function>(@"select id,moduleName,modulePath,scriptContent from [cloud].[Function] where
                                        moduleName = @moduleName",
                new { moduleName = key }) ?? script_info;
            }
            // A row with modulePath "chat" becomes "chat_module"; a missing row, whose path is
            // null, becomes just "_module".
            script_info.modulePath = $@"{script_info.modulePath}_module";
            grainState.State = script_info;
            return Task.CompletedTask;
        }

        public Task WriteStateAsync(string grainType, GrainReference grainReference, IGrainState grainState)
        {
            string key = grainReference.GetPrimaryKeyString();
            string scriptContent = (grainState.State as Function).scriptContent;
            using (IDbConnection conn = iDBFactory.Create())
            {
                conn.Execute(@"update [cloud].[Function] set scriptContent=@script where id = @id",
                new { script = scriptContent, id = (grainState.State as Function).id });
                // Builds the target path from the grain key, not from the stored module path; key
                // "chat" publishes to "./CloudFunctions/chat".
                iProducter.PublishAsync("scriptbudiler", new KeyValuePair<string, string>($@"./CloudFunctions/{key}", scriptContent), true);
            }
            return Task.CompletedTask;
        }
    }
    #endregion
}
