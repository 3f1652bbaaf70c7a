/*
 * Keeps a persisted dictionary that maps a title to a database connection string and offers add,
 * change, remove and lookup on it. Modify and Remove ignore an unknown title and skip the write,
 * while Register adds or overwrites and always persists.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Grain.IBaseModule;
using Grain.State.BaseModule;
using Grain.State.BaseModule.StorgeStates;
using Orleans.Providers;

namespace Grain.BaseModule
{
    [StorageProvider(ProviderName = "DatabaseConfigurationOfApiJSON")]
    public class DatabaseConfiguration : Orleans.Grain<DatabaseConfigurationState>, IDatabaseConfiguration
    {
        public Task Modify(string title, string connaction)
        {
            // Modify only replaces existing entries, so it cannot be used to create a title.
            if (State.DatabaseConnaction.ContainsKey(title))
            {
                State.DatabaseConnaction[title] = connaction;
                return WriteStateAsync();
            }
            return Task.CompletedTask;
        }
        /// <summary>
        /// Register is an upsert and writes state even when the stored value is unchanged.
        /// </summary>
        public Task Register(string title, string connaction)
        {
            if (State.DatabaseConnaction.ContainsKey(title))
            {
                State.DatabaseConnaction[title] = connaction;
            }
            else
            {
                State.DatabaseConnaction.Add(title, connaction);
            }
            return WriteStateAsync();
        }

        public Task Remove(string title)
        {
            if (State.DatabaseConnaction.ContainsKey(title))
            {
                State.DatabaseConnaction.Remove(title);
                return WriteStateAsync();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Both getters are explicit interface implementations, so they can only be called through
        /// IDatabaseConfiguration.
        /// </summary>
        Task<string> IDatabaseConfiguration.GetConnactionByTitle(string title)
        {
            // An unknown title yields an empty string rather than null or an error.
            string connaction = string.Empty;
            if (State.DatabaseConnaction.ContainsKey(title))
            {
                connaction = State.DatabaseConnaction[title];
            }
            return Task.FromResult(connaction);
        }

        Task<Dictionary<string, string>> IDatabaseConfiguration.GetConnactionList()
        {
            return Task.FromResult(State.DatabaseConnaction);
        }
    }
}
