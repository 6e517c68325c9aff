using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace BulkExport.Tests
{
    internal static class TestEnvironment
    {
        /// <summary>
        /// ApplicationData (the cache and the workspaces) points at a temporary folder of this run.
        /// </summary>
        [ModuleInitializer]
        internal static void PointApplicationDataAtTemporaryFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "BulkExportTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        }
    }
}
