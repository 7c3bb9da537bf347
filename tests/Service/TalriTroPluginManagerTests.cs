/*
 * Checks that plugin discovery in a folder returns only the files that are assemblies carrying a
 * given assembly attribute.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Valdano.Utility.Plugins;
using Xunit;

namespace Valdano.Tests.Service
{
    public class TalriTroPluginManagerTests
    {
        [Fact]
        public void FindsOnlyTheAssembliesThatCarryTheAttribute()
        {
            string here = Path.GetDirectoryName(typeof(TalriTroPluginManagerTests).Assembly.Location);
            // A fresh temporary folder holds just the three copied files, so nothing else in the
            // build output can match, and the finally block deletes it.
            string folder = Path.Combine(Path.GetTempPath(), "plugins-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // The core carries [assembly: Guid], the utility library does not, and a native
                // library named .dll is no assembly at all.
                File.Copy(Path.Combine(here, "Valdano.Wireless.Core.dll"), Path.Combine(folder, "Valdano.Wireless.Core.dll"));
                File.Copy(Path.Combine(here, "Valdano.Utility.dll"), Path.Combine(folder, "Valdano.Utility.dll"));
                File.Copy(Path.Combine(here, "libwinstub.so"), Path.Combine(folder, "native.dll"));

                // FindPlugins takes the attribute type and the folder and yields full paths;
                // ToList enumerates them all before Single demands exactly one.
                string found = Assert.Single(TalriTroPluginManager.FindPlugins(typeof(GuidAttribute), folder).ToList());
                Assert.Equal(Path.Combine(folder, "Valdano.Wireless.Core.dll"), found);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
