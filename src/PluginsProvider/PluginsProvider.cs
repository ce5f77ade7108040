/*
 * Maps plugin names to service objects in a dictionary. Get throws for an unknown name, while
 * Remove ignores one.
 */
using System;
using System.Collections.Generic;

namespace StreamTv2.PluginsProvider
{
    public class PluginsProvider
    {
        private readonly Dictionary<string, object> services;

        public PluginsProvider()
        {
            services = new Dictionary<string, object>();
        }

        public bool IsRegistered(string name)
        {
            return services.ContainsKey(name);
        }

        public void Add(string name, object service)
        {
            // Dictionary.Add throws ArgumentException when the name is already present and
            // ArgumentNullException when it is null.
            services.Add(name, service);
        }

        public object Get(string name)
        {
            if (services.ContainsKey(name))
            {
                return services[name];
            }
            throw new ArgumentException(string.Format("Service {0} is not registered", name));
        }

        public void Remove(string name)
        {
            if (services.ContainsKey(name))
            {
                services.Remove(name);
            }
        }

        /// <summary>
        /// Remove followed by Add registers the service whether or not the name was taken,
        /// replacing any earlier entry.
        /// </summary>
        public void Replace(string name, object service)
        {
            services.Remove(name);
            services.Add(name, service);
        }
    }
}
