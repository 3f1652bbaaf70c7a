/*
 * Two storage providers that persist nothing: each read builds new state in memory, and write and
 * clear just return a completed task. Whatever a grain puts into these states therefore lasts only
 * while it stays active, and is rebuilt from scratch on its next activation.
 */
using Dapper;
using Grain.State.SocketModule.StorgeProviders;
using Orleans;
using Orleans.Runtime;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Grain.State.SocketModule
{
    #region NodePackageStorgeProvider

    public class NodePackageStorgeProvider : IGrainStorageProvider
    {
        private Core.DataAccess.Model.IDBFactory iDBFactory = null;

        public string ProviderName => this.GetType().Name;

        public NodePackageStorgeProvider(Core.DataAccess.Model.IDBFactory iDBFactory)
        {
            this.iDBFactory = iDBFactory;
        }

        public Task ClearStateAsync(string grainType, GrainReference grainReference, IGrainState grainState)
        {
            return Task.CompletedTask;
        }

        public Task ReadStateAsync(string grainType, GrainReference grainReference, IGrainState grainState)
        {
            // No lookup happens, so every activation starts with an empty installed-package list.
            Grain.State.BaseModule.StorgeStates.NodePackageServiceState db_data = new Grain.State.BaseModule.StorgeStates.NodePackageServiceState();
            grainState.State = db_data;

            return Task.CompletedTask;
        }

        public Task WriteStateAsync(string grainType, GrainReference grainReference, IGrainState grainState)
        {
            // Nothing is stored, so the package list is not kept beyond this activation.
            return Task.CompletedTask;
        }
    }
    #endregion

    #region NotifyMessageStorgeProvider
    public class NotifyMessageStorgeProvider : IGrainStorageProvider
    {
        public string ProviderName => this.GetType().Name;

        public Task ClearStateAsync(string grainType, GrainReference grainReference, IGrainState grainState)
        {
            return Task.CompletedTask;
        }

        public Task ReadStateAsync(string grainType, GrainReference grainReference, IGrainState grainState)
        {
            // The grain's integer key becomes USERID, e.g. grain 42 gets USERID 42 with an empty
            // offline list.
            long gradain_key = grainReference.GetPrimaryKeyLong();

            Grain.State.BaseModule.StorgeStates.NotifyMessageServiceState data = new Grain.State.BaseModule.StorgeStates.NotifyMessageServiceState();
            data.USERID = gradain_key;
            // The state class leaves this list null by default, so it is set here to let the grain
            // append without a null check.
            data.MSGListOfOffline = new List<string>();
            grainState.State = data;
            return Task.CompletedTask;
        }

        public Task WriteStateAsync(string grainType, GrainReference grainReference, IGrainState grainState)
        {
            return Task.CompletedTask;
        }
    }
    #endregion
}
