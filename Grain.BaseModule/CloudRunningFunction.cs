/*
 * Runs a stored script function, described by the grain's Function state, through NodeJS. Calls go
 * either to the module itself or to one named export. The grain is a reentrant stateless worker
 * with up to 100 local activations, so calls may interleave and land on different copies of the
 * state. Each invocation puts a context object first in the argument list, holding the debug
 * setting and the calling channel's info fetched from that channel's grain. When the call
 * finishes, any notification list in the raw result is handed to NotifyHandler, and the result is
 * unwrapped so Data and Debug carry the script's own fields.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Core.DataAccess.Model;
using Core.Framework;
using Core.Framework.Util;
using Grain.IBaseModule;
using Orleans;
using Orleans.Concurrency;
using Orleans.Providers;
using static Grain.BaseModule.NotifyHandler;

namespace Grain.BaseModule
{
    [StatelessWorker(100)]
    [StorageProvider(ProviderName = "CloudRunningFunctionStorgeProvider")]
    [Reentrant]
    public class CloudRunningFunction : Grain<Function>, ICloudRunningFunction
    {
        IDBFactory iDBFactory;
        public CloudRunningFunction(IDBFactory iDBFactory)
        {
            this.iDBFactory = iDBFactory;
        }

        /// <summary>
        /// Reads storage again before returning, so the value reflects the latest stored Function
        /// and not only this activation's copy.
        /// </summary>
        public async Task<Function> Get()
        {
            await ReadStateAsync();
            return this.State;
        }

        public Task<string> GetFunctionModulePath()
        {
            return Task.FromResult<string>(State.modulePath);
        }

        /// <summary>
        /// Context arrives as the first script argument, followed by the caller's parameters in
        /// order.
        /// </summary>
        public async Task<MethodResult<dynamic>> Invoke(string channel, params dynamic[] parameters)
        {
            string channelInfo = string.Empty;
            // With no channel, information stays an empty string and no channel grain is called.
            if (!string.IsNullOrWhiteSpace(channel))
            {
                channelInfo = await this.GrainFactory.GetGrain<IChannelService>(channel).GetChannelInfo();
            }
            var invokeParameter = new { isDebug = AppSetting.GetValueOfBool("Function:IsDebug"), channefInfo = new { channel = channel, information = channelInfo }, staticParams = new List<dynamic>() };
            // The context occupies slot 0 and caller arguments shift by one. For example, two
            // parameters give [context, p0, p1].
            dynamic[] data = new dynamic[parameters.Length + 1];
            if (parameters.Length > 0)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    if (i == 0)
                    {
                        data[i] = invokeParameter;
                    }
                    else
                    {
                        data[i] = parameters[i - 1];
                    }
                }
            }
            else
            {
                data = new dynamic[] { invokeParameter };
            }
            MethodResult<dynamic> result = await NodeJS.InvokeAsync<dynamic>(this.State.modulePath, data);
            if (result.IsFinished)
            {
                // The raw script result is expected to carry notifys, debugs and result members.
                // Notifys is a string parsed into NotifyEntity items.
                string notifyString = (string)result.Data.notifys;
                if (!string.IsNullOrWhiteSpace(notifyString))
                {
                    var handler = new NotifyHandler(notifyString.TryToList<NotifyEntity>());
                    handler.Working(this.GrainFactory);
                }
                result.Debug = result.Data.debugs;
                // Replaces the whole raw object with its inner result, so callers see only what
                // the script returned.
                result.Data = result.Data.result;
            }
            return result;
        }

        /// <summary>
        /// Same flow as Invoke, but it calls the named export of the module at modulePath instead
        /// of the module itself.
        /// </summary>
        public async Task<MethodResult<dynamic>> InvokeExport(string channel, string exportedFunctionName, params dynamic[] parameters)
        {
            string channelInfo = string.Empty;
            if (!string.IsNullOrWhiteSpace(channel))
            {
                channelInfo = await this.GrainFactory.GetGrain<IChannelService>(channel).GetChannelInfo();
            }
            var invokeParameter = new { isDebug = AppSetting.GetValueOfBool("Function:IsDebug"), channefInfo = new { channel = channel, information = channelInfo }, staticParams = new List<dynamic>() };
            dynamic[] data = new dynamic[parameters.Length + 1];
            if (parameters.Length > 0)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    if (i == 0)
                    {
                        data[i] = invokeParameter;
                    }
                    else
                    {
                        data[i] = parameters[i - 1];
                    }
                }
            }
            else
            {
                data = new dynamic[] { invokeParameter };
            }
            MethodResult<dynamic> result = await NodeJS.InvokeExportAsync<dynamic>(this.State.modulePath, exportedFunctionName, data);
            if (result.IsFinished)
            {
                string notifyString = (string)result.Data.notifys;
                if (!string.IsNullOrWhiteSpace(notifyString))
                {
                    var handler = new NotifyHandler(notifyString.TryToList<NotifyEntity>());
                    handler.Working(this.GrainFactory);
                }
                result.Debug = result.Data.debugs;
                result.Data = result.Data.result;
            }
            return result;
        }

        /// <summary>
        /// Clears the stored Function through the storage provider.
        /// </summary>
        public Task Remove()
        {
            return ClearStateAsync();
        }

        /// <summary>
        /// Only the script text is replaced and saved. Invocations still use the stored modulePath.
        /// </summary>
        public Task Modify(string script)
        {
            State.scriptContent = script;
            return WriteStateAsync();
        }
    }
}
