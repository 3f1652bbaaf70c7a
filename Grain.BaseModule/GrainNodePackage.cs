/*
 * Installs npm packages from a grain call by running a single npm install command built from the
 * package names that pass a character filter. The command is started without being awaited, so the
 * call returns before installation ends, and the outcome is only written to the console.
 */
using Core.Framework.Util;
using Core.Framework.Util.Common;
using Grain.IBaseModule;
using Grain.State.BaseModule;
using Grain.State.BaseModule.StorgeStates;
using Orleans.Providers;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Grain.BaseModule
{
    /// <summary>
    /// 更新node的包
    /// </summary>
    [StorageProvider(ProviderName = "NodePackageStorgeProvider")]
    public class NodePackage : Orleans.Grain<NodePackageServiceState>, INodePackage
    {
        private static readonly Regex SafePackagePattern = new Regex(@"^[A-Za-z0-9@/._~^-]+$");

        public Task InstallNodePackages(params string[] packages)
        {
            // Empty or non-matching names are dropped silently; if none remain, the command is
            // just "npm i".
            var safePackages = packages.Where(p => !string.IsNullOrWhiteSpace(p) && SafePackagePattern.IsMatch(p)).ToArray();
            Executer.CMDAsync("npm i " + string.Join(' ', safePackages),
                output =>
                {
                    // Success means the output contains no "error" in any letter case.
                    return output.ToLower().IndexOf("error") < 0;
                },
                isSuccess =>
                {
                    if (isSuccess)
                    {
                        Console.WriteLine("安装成功:");
                    }
                }
            );
            return Task.CompletedTask;
        }
    }
}
