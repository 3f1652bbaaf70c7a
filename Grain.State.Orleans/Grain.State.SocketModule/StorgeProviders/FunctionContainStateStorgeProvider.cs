/*
 * Loads and saves a cloud function's state by calling exported readstate and writestate functions
 * of a Node module, blocking on each call's result. The grain key holds both the state key and the
 * module name. A read that the module does not report as finished still yields a state, with
 * Initialization false and the module's description in Data. A failed write raises an exception
 * instead, and clear does nothing.
 */
using Core.Framework;
using DotNetty.IQueue;
using Dapper;
using Grain.State.BaseModule.StorgeStates;
using Orleans;
using System.Threading.Tasks;
using System.Collections.Generic;
using Core.DataAccess.Model;
using Orleans.Storage;
using Orleans.Runtime;

namespace Grain.State.SocketModule.StorgeProviders
{
    /// <summary>
    /// 云函数 状态容器
    /// </summary>
    public class CloudRunningFunctionContainStateStorgeProvider : IGrainStorageProvider
    {
        private IDBFactory iDBFactory = null;

        private IProducter iProducter = null;

        public string ProviderName => this.GetType().Name;

        public CloudRunningFunctionContainStateStorgeProvider(IDBFactory iDBFactory, IProducter producter)
        {
            this.iDBFactory = iDBFactory;
            this.iProducter = producter;
        }

        public Task ClearStateAsync(string grainType, GrainReference grainReference, IGrainState grainState)
        {
            return Task.CompletedTask;
        }

        public Task ReadStateAsync(string grainType, GrainReference grainReference, IGrainState grainState)
        {
            string grainKey = grainReference.GetPrimaryKeyString();
            // Key "counter_chat" gives state key "counter" and module "chat_module"; parts after
            // the second are ignored, and a key with no underscore makes the index below throw.
            string[] keyContainer = grainKey.Split('_');

            string state_key = keyContainer[0];
            string module_name = keyContainer[1] + "_module";

            CloudRunningFunctionState db_data = new CloudRunningFunctionState();

            {
                // Anonymous default passed to readstate along with the state key: an empty Key and
                // an empty Value list.
                var initial_state = new { Key = string.Empty, Value = new List<object>() };
                var method_result = NodeJS.InvokeExportAsync<dynamic>(module_name, "readstate",
                    new object[] { initial_state, state_key }).Result;

                // Only a finished call records StateKey and ModulePath; otherwise both stay null.
                if (method_result.IsFinished)
                {
                    db_data.StateKey = state_key;
                    db_data.ModulePath = module_name;
                    db_data.Data = method_result.Data.state;

                    //状态已经被初始化,需要将初始化过状态重置，如果没有这样做，那么此容器状态将不会得到更新
                    db_data.Initialization = true;
                }
                else
                {
                    db_data.Data = method_result.Discription;

                    //状态未被初始化
                    db_data.Initialization = false;

                }
            }
            grainState.State = db_data;
            return Task.CompletedTask;
        }

        public Task WriteStateAsync(string grainType, GrainReference grainReference, IGrainState grainState)
        {
            CloudRunningFunctionState db_data = grainState.State as CloudRunningFunctionState;
            Task<MethodResult<object>> function_invoke_task = NodeJS.InvokeExportAsync<object>(db_data.ModulePath, "writestate",
                new object[] { db_data.Data });
            // Reading Result blocks until the Node call completes; an unfinished call turns its
            // description into the exception message.
            if (function_invoke_task.Result.IsFinished)
            {
                return Task.CompletedTask;
            }
            else
            {
                throw new System.Exception(function_invoke_task.Result.Discription);
            }
        }
    }
}
