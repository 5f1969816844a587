// Stand-in for WMI's Win32_Process (System.Management), whose ManagementObject.Get throws
// NotImplementedException under Mono. It reads the process from /proc/<pid>/stat instead.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObject : IDisposable
    {
        private string _path;

        private Dictionary<string, object> _properties = new Dictionary<string, object>();

        /// <summary>
        /// Takes a Win32_Process path of the form win32_process.handle='PID'.
        /// </summary>
        public ManagementObject(string path)
        {
            _path = path;
        }

        public object this[string propertyName]
        {
            get
            {
                return _properties[propertyName];
            }
        }

        /// <summary>
        /// Reads the process's properties; throws when no process has the PID.
        /// </summary>
        public void Get()
        {
            string pid = _path.Substring(_path.IndexOf('=') + 1).Trim('\'');
            string stat = File.ReadAllText(Path.Combine("/proc", pid, "stat"));
            // The fields after the command name, which is in parentheses and may hold spaces:
            // state, then the parent PID.
            string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            _properties["ParentProcessId"] = UInt32.Parse(fields[1]);
        }

        public void Dispose()
        {
        }
    }
}
