/*
 * Runs a shell command through /bin/sh -c in the current working directory. A pass or fail
 * judgement of its combined output is then handed to a callback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Core.Framework.Util.Common
{
    public static class Executer
    {
        /// <summary>
        /// 在当前工作目录下通过系统shell执行命令，输出交给outputCheck，检查结果交给callback
        /// </summary>
        public static async Task CMDAsync(string command, Func<string, bool> outputCheck, Action<bool> callback)
        {
            ProcessStartInfo info = new ProcessStartInfo("/bin/sh")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Directory.GetCurrentDirectory()
            };
            info.ArgumentList.Add("-c");
            // Passing the command as one argument lets sh parse it, so quoting and pipes follow
            // shell rules.
            info.ArgumentList.Add(command);
            using (Process process = Process.Start(info))
            {
                // Stderr is read at the same time as stdout so that neither pipe fills and blocks
                // the child. In the joined string, stdout text comes first.
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = await process.StandardOutput.ReadToEndAsync() + await error;
                // The exit code is not inspected, so only outputCheck decides what the callback
                // receives.
                await process.WaitForExitAsync();
                callback(outputCheck(output));
            }
        }
    }
}
