// Stand-in for WMI (System.Management), whose ManagementObjectSearcher.Get() throws
// NotImplementedException under Mono: answers Win32_Process queries of the form
// "... WHERE Name = '...' AND CommandLine LIKE '%...%'" from this machine's running processes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // Unlike WMI, only the WHERE conditions are read, all joined as AND; the class and
            // selected properties are ignored, and each object holds just ProcessID, Name and
            // CommandLine.
            MatchCollection conditions = Regex.Matches(queryString, @"(\w+)\s+(=|LIKE)\s+'([^']*)'", RegexOptions.IgnoreCase);
            ManagementObjectCollection found = new ManagementObjectCollection();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                ManagementObject process = new ManagementObject();
                try
                {
                    if (!int.TryParse(Path.GetFileName(dir), out pid))
                        continue;
                    process["ProcessID"] = pid;
                    process["Name"] = File.ReadAllText(dir + "/comm").Trim();
                    process["CommandLine"] = File.ReadAllText(dir + "/cmdline").Replace('\0', ' ').Trim();
                }
                catch (Exception)
                {
                    continue; // the process ended meanwhile
                }
                if (conditions.Cast<Match>().All(condition => process.Fits(condition.Groups[1].Value, condition.Groups[2].Value, condition.Groups[3].Value)))
                    found.Add(process);
            }
            return found;
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public class ManagementObject : Dictionary<string, object>
    {
        public ManagementObject() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        internal bool Fits(string property, string op, string value)
        {
            string actual = Convert.ToString(this[property]);
            if (op == "=")
                // Windows names carry ".exe", this machine's do not.
                return string.Equals(WithoutExe(actual), WithoutExe(value), StringComparison.OrdinalIgnoreCase);
            // Unlike WQL LIKE, brackets are matched literally here, not as character sets.
            string pattern = "^" + Regex.Escape(value).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(actual, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private static string WithoutExe(string name)
        {
            return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
        }
    }
}
