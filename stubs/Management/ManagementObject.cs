/*
 * Stand-in for System.Management's ManagementObject, as one print job of the print-spooler
 * stand-in: Name is the job file's name, and the file's "Property=value" lines give the rest
 * (Document, TotalPages, PagesPrinted, Owner). A property the file lacks is null.
 */
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObject
    {
        readonly Dictionary<string, string> props = new Dictionary<string, string>();

        public ManagementObject(string file)
        {
            props["Name"] = Path.GetFileName(file);
            foreach (var line in File.ReadAllLines(file))
            {
                int i = line.IndexOf('=');
                if (i > 0) props[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
        }

        public object this[string name] { get { string v; return props.TryGetValue(name, out v) ? v : null; } }
    }
}
