/*
 * Checks the remaining base-module services against the shared silo. Every storage provider class
 * must be registered under its own name. Database configuration entries must register, overwrite
 * and remove as expected. Node packages must install while a name carrying a shell command is left
 * out, and reminders must run their module and record success or failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Grain.IBaseModule;
using Grain.State;
using Grain.State.BaseModule.StorgeStates;
using Orleans.Runtime;
using Orleans.Storage;
using Xunit;

namespace Tests
{
    [Collection("silo")]
    public class SettingsPackagesRemindersTests
    {
        private SiloFixture silo;

        public SettingsPackagesRemindersTests(SiloFixture silo)
        {
            this.silo = silo;
        }

        [Fact]
        public void EveryStorageProviderIsRegisteredUnderItsProviderName()
        {
            // Finds every concrete IGrainStorageProvider class in that assembly, so a new provider
            // is checked without editing the test.
            Type[] providers = typeof(IGrainStorageProvider).Assembly.GetTypes().Where(t => t.IsClass && typeof(IGrainStorageProvider).IsAssignableFrom(t)).ToArray();
            Assert.Contains(providers, t => t.Name == "NotifyMessageStorgeProvider");
            // Each provider must resolve as a named IGrainStorage under its class name and report
            // that same name as ProviderName.
            Assert.All(providers, t => Assert.Equal(t.Name, ((IGrainStorageProvider)silo.Host.Services.GetServiceByName<IGrainStorage>(t.Name)).ProviderName));
        }

        [Fact]
        public async Task DatabaseConfigurationRegistersModifiesAndRemoves()
        {
            IDatabaseConfiguration configuration = silo.Client.GetGrain<IDatabaseConfiguration>(Guid.NewGuid().ToString("N"));
            await configuration.Register("main", "first");
            // Registering an existing title overwrites it, so main ends as "second".
            await configuration.Register("main", "second");
            // Modify on an unknown title adds nothing, and the final list holds only main.
            await configuration.Modify("missing", "ignored");
            await configuration.Register("log", "log-connaction");
            await configuration.Modify("log", "log-changed");
            Assert.Equal("log-changed", await configuration.GetConnactionByTitle("log"));
            await configuration.Remove("log");
            // A removed title reads back as an empty string, not null.
            Assert.Equal(string.Empty, await configuration.GetConnactionByTitle("log"));
            Assert.Equal(new Dictionary<string, string> { ["main"] = "second" }, await configuration.GetConnactionList());
        }

        [Fact]
        public async Task NodePackagesAreInstalledLeavingUnsafeNamesOut()
        {
            string package = "pkg" + Guid.NewGuid().ToString("N"), marker = Path.Combine(Directory.GetCurrentDirectory(), package + ".hacked");
            // A local package directory with a minimal package.json can be installed by path,
            // without a registry.
            Directory.CreateDirectory(package);
            File.WriteAllText(Path.Combine(package, "package.json"), $"{{\"name\":\"{package}\",\"version\":\"1.0.0\"}}");
            // npm is given a package.json here so it installs into this directory's node_modules
            // rather than one found further up.
            if (!File.Exists("package.json"))
            {
                File.WriteAllText("package.json", "{}");
            }
            // The second name would run touch if passed to a shell, and the test expects it to be
            // dropped with no marker created.
            await silo.Client.GetGrain<INodePackage>("npm").InstallNodePackages("./" + package, "x;touch " + marker);
            string installed = Path.Combine("node_modules", package, "package.json");
            // Installing may finish after the call returns, so the test polls for up to 60
            // seconds.
            await SiloFixture.Until(() => Task.FromResult(File.Exists(installed)), 60);
            Assert.True(File.Exists(installed));
            Assert.False(File.Exists(marker));
        }

        [Fact]
        public async Task RemindersRunTheirModuleOnEachTickAndUnregister()
        {
            string module = "reminded" + Guid.NewGuid().ToString("N");
            SiloFixture.WriteModule(module + "_module", "module.exports = function (callback, hello) { callback(null, hello); };");
            IReminders reminders = silo.Client.GetGrain<IReminders>(Guid.NewGuid().ToString("N"));
            await reminders.DoSomethingThatTriggersReminder("works", module, 1);
            // This reminder points at a module that does not exist, so that a failed run gets
            // recorded.
            await reminders.DoSomethingThatTriggersReminder("fails", "missing" + module, 1);
            Assert.True(await reminders.IsExistByModulePath(module + "_module"));
            Assert.True(await reminders.IsExistByReminderName("works"));

            // Waits up to 30 seconds until both reminders have run once, which sets LastRunTime.
            await SiloFixture.Until(async () => (await reminders.GetReminderList()).Values.All(r => r.LastRunTime != null), 30);
            IDictionary<string, ReminderInfo> list = await reminders.GetReminderList();
            Assert.True(list["works"].IsRunSuccess);
            Assert.False(list["fails"].IsRunSuccess);
            // The failed reminder records IsRunSuccess false with a non-empty ErrorInfo.
            Assert.NotEmpty(list["fails"].ErrorInfo);

            await reminders.UnregisterReminder("works");
            await reminders.UnregisterReminder("fails");
            Assert.False(await reminders.IsExistByReminderName("works"));
            // Unregistering removes both reminders from the list.
            Assert.Empty(await reminders.GetReminderList());
        }
    }
}
