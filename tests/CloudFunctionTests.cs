/*
 * Exercises the Node-backed cloud functions against the silo. Modules are written as .js files
 * under the working directory and registered as rows in [cloud].[Function]. They are then run
 * through NodeJS directly, through ICloudRunningFunction and through
 * ICloudRunningFunctionContainState. Scripts call callback(error, result), where the result may
 * carry result, debugs, notifys, state and isWriteState. The tests check that notifys arrive as
 * "system" session messages, and that Modify and Remove publish to the scriptbudiler and
 * scriptdelete topics.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Core.DataAccess.Model;
using Core.Framework;
using Dapper;
using DotNetty.IQueue;
using Grain.IBaseModule;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Orleans;
using Orleans.Runtime;
using Xunit;

namespace Tests
{
    [Collection("silo")]
    public class CloudFunctionTests
    {
        private SiloFixture silo;

        public CloudFunctionTests(SiloFixture silo)
        {
            this.silo = silo;
        }

        /// <summary>
        /// 写入模块 ./CloudFunctions/{name}_module.js 与它在 [cloud].[Function] 中的行
        /// </summary>
        private string AddFunction(string script)
        {
            // A unique name keeps module files and rows from other tests or earlier runs from
            // colliding.
            string name = "fn" + Guid.NewGuid().ToString("N");
            // The file gets the _module suffix but the row's modulePath does not, and
            // FunctionIsLookedUpByModuleName expects the grain to add the suffix.
            SiloFixture.WriteModule($"CloudFunctions/{name}_module", script);
            using (IDbConnection conn = silo.DBFactory.Create())
            {
                // [cloud] resolves through the database that SqliteDBFactory attaches under that
                // name, so this bracketed name runs on SQLite.
                conn.Execute("insert into [cloud].[Function] (moduleName, modulePath, scriptContent) values (@name, @path, @script)",
                    new { name, path = $"./CloudFunctions/{name}", script });
            }
            return name;
        }

        private Function Row(string name)
        {
            using (IDbConnection conn = silo.DBFactory.Create())
            {
                // Gives null when no row has the name, and RemoveDeletesTheRowAndPublishesIt
                // relies on that.
                return conn.QueryFirstOrDefault<Function>("select * from [cloud].[Function] where moduleName = @name", new { name });
            }
        }

        private async Task<string> SystemMessage(string channel)
        {
            IChannelService grain = silo.Client.GetGrain<IChannelService>(channel);
            // Polls because delivery may land after the invoking call returns. If the session
            // never appears, Until stops after ten seconds without failing, and the indexer below
            // throws KeyNotFoundException.
            await SiloFixture.Until(async () => (await grain.GetSesstion()).ContainsKey("system"));
            return (await grain.GetSesstion())["system"].Message;
        }

        private MemoryProducter Producter => (MemoryProducter)silo.Host.Services.GetRequiredService<IProducter>();

        [Fact]
        public async Task NodeJSInvokesModulesAndReportsTheirErrors()
        {
            string name = "node" + Guid.NewGuid().ToString("N");
            // The default export adds its two arguments, and the fail export passes an Error to
            // the callback to exercise the error path.
            SiloFixture.WriteModule(name, @"module.exports = function (callback, a, b) { callback(null, { sum: a + b }); };
module.exports.fail = function (callback) { callback(new Error('broken on purpose')); };");
            // The arguments after the module path go to the default export after the callback.
            // IsFinished is true when the callback received no error.
            MethodResult<dynamic> sum = await NodeJS.InvokeAsync<dynamic>(name, 2, 3);
            Assert.True(sum.IsFinished);
            Assert.Equal(5, (int)sum.Data.sum);
            // An Error in the callback gives IsFinished false, with its message in Discription.
            MethodResult<object> fail = await NodeJS.InvokeExportAsync<object>(name, "fail");
            Assert.False(fail.IsFinished);
            Assert.Contains("broken on purpose", fail.Discription);
        }

        [Fact]
        public async Task FunctionIsLookedUpByModuleName()
        {
            string name = AddFunction("module.exports = function (callback) { callback(null, {}); };");
            ICloudRunningFunction function = silo.Client.GetGrain<ICloudRunningFunction>(name);
            Assert.Equal(Row(name).id, (await function.Get()).id);
            Assert.Equal($"./CloudFunctions/{name}_module", await function.GetFunctionModulePath());
            // An unknown module name gives a Function with id 0 rather than null or an exception.
            Assert.Equal(0, (await silo.Client.GetGrain<ICloudRunningFunction>("missing" + name).Get()).id);
        }

        [Fact]
        public async Task InvokeHandsOnChannelAndParametersAndSendsNotifys()
        {
            // The default export echoes its invoke context and argument and asks for one notify to
            // the invoking channel, while echo returns the channel and its two arguments.
            string name = AddFunction(@"module.exports = function (callback, invoke, a) {
    callback(null, { result: { invoke: invoke, a: a }, debugs: 'ran',
        notifys: JSON.stringify([{ channel: invoke.channefInfo.channel, message: 'from ' + a }]) });
};
module.exports.echo = function (callback, invoke, a, b) { callback(null, { result: [invoke.channefInfo.channel, a, b] }); };");
            string channel = Guid.NewGuid().ToString("N");
            // The info set here is expected back as invoke.channefInfo.information.
            await silo.Client.GetGrain<IChannelService>(channel).SetChannelInfo("room");
            ICloudRunningFunction function = silo.Client.GetGrain<ICloudRunningFunction>(name);

            // Invoke puts an invoke object holding isDebug and channefInfo ahead of the caller's
            // parameters, so the script's a receives 7.
            MethodResult<object> result = await function.Invoke(channel, 7);
            Assert.True(result.IsFinished);
            JObject data = (JObject)result.Data;
            // isDebug follows the Function:IsDebug setting.
            Assert.Equal(AppSetting.GetValueOfBool("Function:IsDebug"), (bool)data["invoke"]["isDebug"]);
            Assert.Equal("room", (string)data["invoke"]["channefInfo"]["information"]);
            Assert.Equal(7, (int)data["a"]);
            // The script's debugs value comes back as result.Debug.
            Assert.Equal("ran", result.Debug.ToString());
            // notifys is a JSON string holding an array, and its entry becomes a "system" session
            // message "from 7" on the invoking channel.
            Assert.Equal("from 7", await SystemMessage(channel));

            // With an empty channel, invoke.channefInfo.channel is empty, so echo's array starts
            // with "".
            MethodResult<object> echo = await function.InvokeExport("", "echo", 1, "b");
            Assert.Equal("[\"\",1,\"b\"]", ((JToken)echo.Data).ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public async Task ModifyUpdatesTheScriptAndPublishesIt()
        {
            // The script creates this marker file when it starts, which tells the test the
            // invocation is running.
            string started = Path.Combine(Directory.GetCurrentDirectory(), Guid.NewGuid().ToString("N"));
            // {{ and }} are literal braces inside the interpolated string, and the script waits
            // two seconds before calling back.
            string name = AddFunction($"module.exports = function (callback) {{ require('fs').writeFileSync('{started}', ''); setTimeout(callback, 2000, null, {{}}); }};");
            ICloudRunningFunction function = silo.Client.GetGrain<ICloudRunningFunction>(name);
            Task<MethodResult<object>> running = function.Invoke("");
            // Waits for the script to start so that Modify is sent while the two-second invocation
            // is still in progress.
            await SiloFixture.Until(() => Task.FromResult(File.Exists(started)));
            await function.Modify("changed");
            await running;
            Assert.Equal("changed", Row(name).scriptContent);
            Assert.Equal("changed", (await function.Get()).scriptContent);
            // The scriptbudiler message is keyed by the row's modulePath without the _module
            // suffix, and carries the new script as its value.
            Assert.Contains(Producter.Published["scriptbudiler"], m => m.Key == $"./CloudFunctions/{name}" && m.Value == "changed");
        }

        [Fact]
        public async Task RemoveDeletesTheRowAndPublishesIt()
        {
            string name = AddFunction("module.exports = function (callback) { callback(null, {}); };");
            await silo.Client.GetGrain<ICloudRunningFunction>(name).Remove();
            Assert.Null(Row(name));
            // Unlike Modify, the scriptdelete notice is keyed by the path with the _module suffix.
            Assert.Contains(Producter.Published["scriptdelete"], m => m.Key == $"./CloudFunctions/{name}_module");
        }

        [Fact]
        public async Task StateContainerReadsKeepsAndWritesModuleState()
        {
            string module = "counter" + Guid.NewGuid().ToString("N"), channel = Guid.NewGuid().ToString("N");
            string stateFile = Path.Combine(Directory.GetCurrentDirectory(), module + ".json");
            // The module keeps its state in its own JSON file. readstate returns the stored state
            // or a fresh {key, count: 0}, and writestate saves it. add increments count and asks
            // for a write only when count exceeds 2.
            SiloFixture.WriteModule(module + "_module", $@"const fs = require('fs');
const file = '{stateFile}';
module.exports.readstate = function (callback, init, key) {{
    callback(null, {{ state: fs.existsSync(file) ? JSON.parse(fs.readFileSync(file)) : {{ key: key, count: 0 }} }});
}};
module.exports.writestate = function (callback, state) {{ fs.writeFileSync(file, JSON.stringify(state)); callback(null, {{}}); }};
module.exports.add = function (callback, p, n) {{
    p.data.count += n;
    callback(null, {{ state: p.data, result: p.data.count, isWriteState: p.data.count > 2,
        notifys: JSON.stringify([{{ channel: '{channel}', message: 'count ' + p.data.count }}]) }});
}};
module.exports.fail = function (callback) {{ callback(new Error('state broken')); }};");
            // The user1 part of the key is expected to reach readstate as its key argument, as the
            // saved "key":"user1" shows.
            ICloudRunningFunctionContainState state = silo.Client.GetGrain<ICloudRunningFunctionContainState>($"user1_{module}");

            // add gets the state in p.data: 0 + 1 = 1, and since isWriteState is false, no file
            // exists yet.
            Assert.Equal(1, (int)(JToken)(await state.InvokeExport("add", "", 1)).Data);
            Assert.False(File.Exists(stateFile));
            // The grain keeps count 1 between calls, so 1 + 2 = 3, which is above 2 and is
            // therefore written to the file.
            Assert.Equal(3, (int)(JToken)(await state.InvokeExport("add", "", 2)).Data);
            Assert.Equal("{\"key\":\"user1\",\"count\":3}", File.ReadAllText(stateFile));
            Assert.Equal("count 3", await SystemMessage(channel));

            // After deactivation the count is still 3, which can only come from readstate loading
            // the written file.
            await silo.Client.GetGrain<IManagementGrain>(0).ForceActivationCollection(TimeSpan.Zero);
            Assert.Equal(3, (int)(JToken)(await state.InvokeExport("add", "", 0)).Data);
            // An error in a state export is reported the same way as a plain NodeJS call.
            MethodResult<object> fail = await state.InvokeExport("fail", "");
            Assert.False(fail.IsFinished);
            Assert.Contains("state broken", fail.Discription);
        }
    }
}
