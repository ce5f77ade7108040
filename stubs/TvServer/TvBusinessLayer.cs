// Stand-in for the TV server's settings store: the settings live in memory for the process.
using System.Collections.Generic;

namespace TvDatabase
{
    public class Setting
    {
        public string Value { get; set; }
    }

    public class TvBusinessLayer
    {
        private static readonly Dictionary<string, Setting> settings = new Dictionary<string, Setting>();

        /// <summary>
        /// Returns the setting stored under name, or stores and returns one holding defaultValue.
        /// </summary>
        public Setting GetSetting(string name, string defaultValue)
        {
            lock (settings)
            {
                Setting setting;
                if (!settings.TryGetValue(name, out setting))
                {
                    setting = new Setting { Value = defaultValue };
                    settings.Add(name, setting);
                }
                return setting;
            }
        }
    }
}
