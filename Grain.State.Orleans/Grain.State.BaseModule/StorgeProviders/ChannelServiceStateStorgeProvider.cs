/*
 * Keeps chat channel state in Redis under the key "ChannelServiceState_" followed by the grain's
 * string primary key. Reading falls back to a new empty state, writing overwrites the entry, and
 * clearing leaves Redis untouched.
 */
using Core.DataAccess.Model;
using Core.Framework;
using Core.Framework.Redis;
using Dapper;
using Grain.State.BaseModule.StorgeStates;
using Orleans;
using Orleans.Runtime;
using Orleans.Storage;
using System.Threading.Tasks;

namespace Grain.State.BaseModule.StorgeProviders
{
    public class ChannelServiceStateStorgeProvider : IGrainStorageProvider
    {
        private IDBFactory iDBFactory;
        private IRedisHelper iRedisHelper;

        /// <summary>
        /// Reports the runtime class name, so a subclass would report its own name.
        /// </summary>
        public string ProviderName => this.GetType().Name;

        public ChannelServiceStateStorgeProvider(IDBFactory iDBFactory, IRedisHelper iRedisHelper)
        {
            this.iDBFactory = iDBFactory;
            this.iRedisHelper = iRedisHelper;
        }

        public Task ClearStateAsync(string grainType, GrainReference grainReference, IGrainState grainState)
        {
            return Task.CompletedTask;
        }

        public Task ReadStateAsync(string grainType, GrainReference grainReference, IGrainState grainState)
        {
            string gradain_key = grainReference.GetPrimaryKeyString();

            ChannelServiceState channel = iRedisHelper.Get<ChannelServiceState>($"ChannelServiceState_{gradain_key}");
            // A missing entry yields a default state with empty Onlines, Topic and SesstionList
            // rather than null.
            channel = channel ?? new ChannelServiceState();
            grainState.State = channel;

            return Task.CompletedTask;
        }

        public Task WriteStateAsync(string grainType, GrainReference grainReference, IGrainState grainState)
        {
            string gradain_key = grainReference.GetPrimaryKeyString();
            ChannelServiceState channel = grainState.State as ChannelServiceState;
            // Uses the same key format as the read, e.g. grain "abc" maps to
            // "ChannelServiceState_abc".
            iRedisHelper.Set($"ChannelServiceState_{gradain_key}", channel);
            return Task.CompletedTask;
        }
    }
}
