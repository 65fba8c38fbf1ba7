/*
 * Stand-in for System.Management's ManagementObjectSearcher, compiled in instead of it when not
 * building on Windows (Mono's WMI throws NotImplementedException). It answers PrintWatcher's
 * Win32_PrintJob query from a folder named by CAFE_PRINT_DIR: each file there is one print job,
 * named by its file name, so a run adds a job by writing a file and finishes it by deleting it.
 * No folder set, or none there, means no jobs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string query) { }

        public IEnumerable<ManagementObject> Get()
        {
            var dir = Environment.GetEnvironmentVariable("CAFE_PRINT_DIR");
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return new ManagementObject[0];
            return Directory.GetFiles(dir).Select(f => new ManagementObject(f)).ToList();
        }

        public void Dispose() { }
    }
}
