/*
 * Checks the cleanup extension against the sample organization. Run with empty params, it only
 * reports that components exist and leaves the plug-in assembly, the step and a web resource in
 * place. Run with "Delete", it removes the step, the assembly and both web resources, and then
 * reports that none remain. The last test drives SolutionComponentManager directly over web
 * resources matched by name.
 */
using System;
using TelriNia.Xrm.PowerPack.PowerHierarchy.Extensions;
using Xunit;

namespace TelriNia.Xrm.PowerPack.Tests
{
    public class CleanupTests
    {
        const string Assembly = "6a3c0a8e-0000-0000-0000-000000000401";
        const string Step = "6a3c0a8e-0000-0000-0000-000000000403";
        static readonly string[] WebResources = { "6a3c0a8e-0000-0000-0000-000000000404", "6a3c0a8e-0000-0000-0000-000000000405" };

        [Fact]
        public void ReportDeletesNothing()
        {
            var org = Org.Sample();

            Assert.True(org.Run("PowerHierarchyCleanupExtension", "").GetProperty("AnyExist").GetBoolean());
            Assert.True(org.Exists("pluginassembly", Assembly));
            Assert.True(org.Exists("sdkmessageprocessingstep", Step));
            Assert.True(org.Exists("webresource", WebResources[0]));
        }

        [Fact]
        public void DeleteRemovesStepsAssemblyAndWebResources()
        {
            var org = Org.Sample();

            var result = org.Run("PowerHierarchyCleanupExtension", "Delete");

            Assert.True(result.GetProperty("Success").GetBoolean());
            Assert.False(result.GetProperty("AnyExist").GetBoolean());

            Assert.False(org.Exists("sdkmessageprocessingstep", Step));
            Assert.False(org.Exists("pluginassembly", Assembly));
            Assert.False(org.Exists("webresource", WebResources[0]));
            Assert.False(org.Exists("webresource", WebResources[1]));
        }

        [Fact]
        public void ManagerRules()
        {
            var manager = new SolutionComponentManager("webresource", "name", new[] { "new_POHierarchySolution.js", "missing.css" }, Org.Sample().Service);

            // False because missing.css is not in the sample organization, although the .js file
            // is, as the next assertion shows.
            Assert.False(manager.AllExist());
            Assert.True(manager.AllExist(new[] { "new_POHierarchySolution.js" }));
            // A name outside the list the manager was built with throws ArgumentException instead
            // of giving false.
            Assert.Throws<ArgumentException>(() => manager.AllExist(new[] { "other.js" }));
        }
    }
}
