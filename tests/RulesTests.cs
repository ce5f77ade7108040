/*
 * Unit tests of how RequestDetails merges a module's options into the client's query, and of
 * registering, replacing and looking up entries in a PluginsProvider.
 */
using System;
using System.Collections.Specialized;
using System.Xml.Linq;
using Xunit;

namespace StreamTv2.Tests
{
    public class RulesTests
    {
        [Fact]
        public void AFixedOptionOverwritesTheClientsValueAndAChangeableOneOnlyFillsAMissingKey()
        {
            // The client sends forced and free, while added and filled come only from the module,
            // giving one case per mix of fixed or changeable and present or missing.
            NameValueCollection query = new NameValueCollection { { "forced", "client" }, { "free", "client" } };
            XDocument module = XDocument.Parse(
                "<module name=\"m\">" +
                "<option name=\"forced\" changeable=\"false\">module</option>" +
                "<option name=\"added\" changeable=\"false\">module</option>" +
                "<option name=\"free\" changeable=\"true\">module</option>" +
                "<option name=\"filled\" changeable=\"true\">module</option>" +
                "</module>");

            RequestDetails details = new RequestDetails(query, module, "host", 80);

            Assert.Equal("m", details.ModuleName);
            // Traced: forced is overwritten, added is supplied, free keeps the client's value, and
            // filled is supplied since the client left it out.
            Assert.Equal("module", details.Query["forced"]);
            Assert.Equal("module", details.Query["added"]);
            Assert.Equal("client", details.Query["free"]);
            Assert.Equal("module", details.Query["filled"]);
        }

        [Fact]
        public void AMalformedDescriptionGivesAnEmptyModuleNameAndNoQuery()
        {
            // A changeable value that is neither true nor false is expected to spoil the whole
            // description, not just this option.
            XDocument module = XDocument.Parse("<module name=\"m\"><option name=\"o\" changeable=\"maybe\">v</option></module>");

            RequestDetails details = new RequestDetails(new NameValueCollection(), module, "host", 80);

            Assert.Equal("", details.ModuleName);
            Assert.Null(details.Query);
        }

        [Fact]
        public void AddOfATakenNameAndGetOfAnUnknownOneThrow()
        {
            PluginsProvider.PluginsProvider provider = new PluginsProvider.PluginsProvider();
            provider.Add("a", 1);

            Assert.Throws<ArgumentException>(() => provider.Add("a", 2));
            // Get of "A" after adding "a" is expected to throw, so lookups are case-sensitive.
            Assert.Throws<ArgumentException>(() => provider.Get("A"));
            Assert.Equal(1, provider.Get("a"));
        }

        [Fact]
        public void ReplaceAddsOrOverwritesAndRemoveUnregisters()
        {
            PluginsProvider.PluginsProvider provider = new PluginsProvider.PluginsProvider();

            provider.Replace("a", 1);
            provider.Replace("a", 2);
            Assert.Equal(2, provider.Get("a"));

            provider.Remove("a");
            Assert.False(provider.IsRegistered("a"));
        }
    }
}
