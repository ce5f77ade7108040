/*
 * Builds the parameters a plugin receives. The client's query is merged with option values from an
 * XML descriptor, the module name comes from its root element, and host and port come from the
 * request URL. Any failure while reading the descriptor leaves Query null and ModuleName empty
 * instead of throwing.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Xml.Linq;

namespace StreamTv2
{
    public class RequestDetails
    {
        private string moduleName;
        private string hostname;
        private int httpPort;
        private NameValueCollection query;

        public string ModuleName { get { return moduleName; } }
        public string HostName { get { return hostname; } }
        public int ServerPort { get { return httpPort; } }

        public NameValueCollection Query { get { return query; } }

        public RequestDetails(NameValueCollection requestQuery, XDocument localFile, string host, int port)
        {
            try
            {
                // A null query becomes an empty collection so that descriptor options can still be
                // added to it.
                if (requestQuery != null)
                    query = requestQuery;
                else
                    query = new NameValueCollection();

                // Reading the module name
                this.moduleName = localFile.Element("module").Attribute("name").Value;

                // Reading the options
                var options = localFile.Descendants("option")
                    .Select(element => new
                    {
                        Name = element.Attribute("name").Value,
                        Value = element.Value,
                        Force = !Boolean.Parse(element.Attribute("changeable").Value)
                    }).ToList();

                // An option with changeable="false" overwrites the client value. Otherwise it only
                // fills a missing key, so the client's value wins.
                foreach (var option in options)
                {
                    // Example: option q with changeable="false" and value 720, against a client
                    // ?q=1080, yields q=720. With changeable="true" the client's 1080 stays, and
                    // 720 is added only when q is absent.
                    if (option.Force)
                    {
                        if (this.query.AllKeys.Contains(option.Name))
                            this.query.Set(option.Name, option.Value);
                        else
                            this.query.Add(option.Name, option.Value);
                    }
                    else
                        if (!this.query.AllKeys.Contains(option.Name))
                            this.query.Add(option.Name, option.Value);
                }
            }
            catch (Exception)
            {
                // Reached when the root is not a module element with a name, when an option lacks
                // a name or changeable attribute, or when changeable is not true or false. Host
                // and port are still set below.
                query = null;
                moduleName = "";
            }

            this.hostname = host;
            this.httpPort = port;
        }
    }
}
