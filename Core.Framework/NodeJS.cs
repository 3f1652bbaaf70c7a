/*
 * Runs Node.js modules through one shared node services instance rooted at the current working
 * directory. Each outcome comes back as a MethodResult instead of an exception. Both public
 * methods hand a delegate to Run, which executes it on the thread pool and catches any failure.
 */
using Microsoft.AspNetCore.NodeServices;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Core.Framework
{
    /// <summary>
    /// 在Node.js中执行模块，模块名相对于当前工作目录
    /// </summary>
    public static class NodeJS
    {
        /// <summary>
        /// Built once from an empty service collection, and every call in the process shares this
        /// instance.
        /// </summary>
        private static readonly INodeServices nodeServices = NodeServicesFactory.CreateNodeServices(
            new NodeServicesOptions(new ServiceCollection().BuildServiceProvider()) { ProjectPath = Directory.GetCurrentDirectory() });

        public static Task<MethodResult<T>> InvokeAsync<T>(string moduleName, params object[] args)
        {
            return Run(() => nodeServices.InvokeAsync<T>(moduleName, args));
        }

        public static Task<MethodResult<T>> InvokeExportAsync<T>(string moduleName, string exportedFunctionName, params object[] args)
        {
            return Run(() => nodeServices.InvokeExportAsync<T>(moduleName, exportedFunctionName, args));
        }

        private static async Task<MethodResult<T>> Run<T>(Func<Task<T>> invoke)
        {
            MethodResult<T> result = new MethodResult<T>();
            try
            {
                //离开grain的调度器执行，调用方在调度器上等待 .Result 时不会死锁
                result.Data = await Task.Run(invoke).ConfigureAwait(false);
                result.IsFinished = true;
            }
            catch (Exception ex)
            {
                // On failure Data stays default(T), and only the exception message is kept, not
                // the stack trace.
                result.IsFinished = false;
                result.Discription = ex.Message;
            }
            return result;
        }
    }
}
