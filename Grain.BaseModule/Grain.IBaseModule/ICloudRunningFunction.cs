/*
 * Contracts for cloud functions: one grain per module reads, runs, edits and removes a stored Node
 * script, and a state-holding grain runs a module export against kept module state.
 */
using System.Threading.Tasks;
using Core.DataAccess.Model;
using Core.Framework;
using Orleans;

namespace Grain.IBaseModule
{
    /// <summary>
    /// 云函数，键为moduleName
    /// </summary>
    public interface ICloudRunningFunction : IGrainWithStringKey
    {
        Task<Function> Get();

        Task<string> GetFunctionModulePath();

        Task<MethodResult<object>> Invoke(string channel, params object[] parameters);

        Task<MethodResult<object>> InvokeExport(string channel, string exportedFunctionName, params object[] parameters);

        Task Remove();

        Task Modify(string script);
    }

    /// <summary>
    /// 云函数 状态容器，键为 {stateKey}_{moduleName}
    /// </summary>
    public interface ICloudRunningFunctionContainState : IGrainWithStringKey
    {
        /// <summary>
        /// Here the export name comes before the channel, the reverse of
        /// ICloudRunningFunction.InvokeExport.
        /// </summary>
        Task<MethodResult<object>> InvokeExport(string exportedFunctionName, string channel, params object[] parameters);
    }
}
