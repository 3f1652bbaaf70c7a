/*
 * Runs a named export of a Node.js module whose path is kept in grain state. The export receives a
 * context object built from the grain's persisted data and optional channel info, followed by the
 * caller's own arguments. The script's reply is unpacked: its state field replaces the grain data,
 * which is persisted only when the reply sets isWriteState. Notifications it lists are sent
 * through NotifyHandler to channel grains, and the reply's result and debugs become the returned
 * Data and Debug. Any failure while unpacking turns the returned result into an unfinished one
 * carrying the exception message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Core.Framework;
using Core.Framework.Util;
using Grain.IBaseModule;
using Grain.State.BaseModule;
using Grain.State.BaseModule.StorgeStates;
using Orleans.Providers;

namespace Grain.BaseModule
{
    [StorageProvider(ProviderName = "CloudRunningFunctionContainStateStorgeProvider")]
    public class CloudRunningFunctionContainState : Orleans.Grain<CloudRunningFunctionState>, ICloudRunningFunctionContainState
    {
        /// <summary>
        /// 执行公布事件
        /// </summary>
        public async Task<MethodResult<object>> InvokeExport(string exportedFunctionName, string channel, params object[] parameters)
        {
            // channelInfo stays an empty string when no channel is given, so no channel grain is
            // contacted in that case.
            string channelInfo = string.Empty;
            if (!string.IsNullOrWhiteSpace(channel))
            {
                channelInfo = await GrainFactory.GetGrain<IChannelService>(channel).GetChannelInfo();
            }
            // The context object is always the first argument to the export; tmp starts as an
            // empty list for the script to use.
            var parameter = new
            {
                isDebug = AppSetting.GetValueOfBool("Function:IsDebug"),
                data = State.Data,
                channel = new
                {
                    channelId = channel,
                    channelInfo = channelInfo
                },
                tmp = new List<object>()
            };
            object[] parameterAll;
            if (parameters.Length > 0)
            {
                // The caller's parameters are shifted one place to the right; e.g. two parameters
                // give a three-element array of context, p0, p1.
                parameterAll = new object[parameters.Length + 1];
                for (int i = 0; i < parameterAll.Length; i++)
                {
                    if (i == 0)
                    {
                        parameterAll[i] = parameter;
                    }
                    else
                    {
                        parameterAll[i] = parameters[i - 1];
                    }
                }
            }
            else
            {
                parameterAll = new object[] { parameter };
            }
            // result is dynamic; its Data is read below for the fields state, isWriteState,
            // notifys, debugs and result.
            var result = await NodeJS.InvokeExportAsync<dynamic>(this.State.ModulePath, exportedFunctionName, parameterAll);

            //处理结果

            if (result.IsFinished)
            {
                try
                {
                    // State.Data is replaced in memory before the write check, so without
                    // isWriteState the new data is still used by later calls on this activation
                    // but is not stored.
                    State.Data = result.Data.state;

                    bool startWriteState = false;
                    // Reading a missing or non-boolean isWriteState through dynamic throws, and
                    // the inner catch treats that as false.
                    try
                    {
                        startWriteState = result.Data.isWriteState;
                    }
                    catch
                    {
                        startWriteState = false;
                    }

                    if (startWriteState)
                    {
                        await WriteStateAsync();
                    }

                    // notifys is a JSON text that is turned into a list of NotifyEntity items by
                    // TryToList.
                    string notifys = (string)result.Data.notifys;

                    //通知
                    if (!string.IsNullOrWhiteSpace(notifys))
                    {
                        NotifyHandler nh = new NotifyHandler(notifys.TryToList<NotifyHandler.NotifyEntity>());
                        // Notifications are dispatched without waiting for the channel grains to
                        // handle them.
                        nh.Working(this.GrainFactory);
                    }
                    // Debug is taken before the next line overwrites Data, because both values are
                    // reached through the reply object stored in Data.
                    result.Debug = result.Data.debugs;
                    result.Data = result.Data.result;
                }
                catch (Exception ex)
                {
                    // An exception from any step above, including the state write, lands here, and
                    // State.Data may already have been changed by then.
                    result.IsFinished = false;
                    result.Data = ex.Message;
                }
            }
            return result;
        }
    }

}
