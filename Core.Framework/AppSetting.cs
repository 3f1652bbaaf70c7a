/*
 * Reads settings from an optional appsettings.json in the application base directory. The file is
 * loaded once for the whole process, and a missing file leaves every key null.
 */
using Microsoft.Extensions.Configuration;
using System;

namespace Core.Framework
{
    /// <summary>
    /// 程序配置 appsettings.json
    /// </summary>
    public static class AppSetting
    {
        private static readonly IConfiguration configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", true)
            .Build();

        public static string GetValue(string key)
        {
            return configuration[key];
        }

        public static bool GetValueOfBool(string key)
        {
            // TryParse leaves value false when the key is missing or the text is not a boolean
            // word, so "yes" gives false.
            bool.TryParse(GetValue(key), out bool value);
            return value;
        }
    }
}
