// Stand-in for System.Management (WMI) on machines that have no WMI service. It answers the WQL
// the program sends, SELECT <properties> FROM <Class> [WHERE <Property> = '<text>' [OR ...]], and
// instance paths such as Win32_LogicalDisk.DeviceID='C:', from the stand-in machine's folder:
// wmi/<Class>/<instance>/<Property>, one file a property. Text is compared ignoring case.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public enum ImpersonationLevel { Impersonate }

    public enum AuthenticationLevel { PacketPrivacy }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class ObjectGetOptions
    {
    }

    /// <summary>
    /// The stand-in machine is the only host, so a scope names nothing it needs.
    /// </summary>
    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options = null)
        {
        }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Text = path;
        }

        internal string Text { get; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; }
    }

    public class ManagementException : Exception
    {
        internal ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public class ManagementObject
    {
        private readonly string path;

        internal ManagementObject(string folder)
        {
            Folder = folder;
        }

        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            this.path = path.Text;
        }

        /// <summary>
        /// The instance's folder; null until Get() has found a bound path's instance.
        /// </summary>
        internal string Folder { get; private set; }

        public object this[string property]
        {
            get
            {
                string file = Path.Combine(Folder, property);
                return File.Exists(file) ? StubMachine.Read(file) : null;
            }
        }

        public void Get()
        {
            if (Folder != null)
                return;

            Match match = Regex.Match(path, $@"^(?<class>\w+)\.{WmiRepository.Condition}$");
            if (!match.Success)
                throw new ManagementException("Invalid object path");

            Folder = WmiRepository.Find(match).FirstOrDefault() ?? throw new ManagementException("Not found");
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query.QueryString;
        }

        public ManagementObjectSearcher(string scope, string query, EnumerationOptions options)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            string condition = WmiRepository.Condition;
            Match match = Regex.Match(query, $@"^\s*SELECT\s+.+?\s+FROM\s+(?<class>\w+)(\s+WHERE\s+{condition}(\s+OR\s+{condition})*)?\s*$",
                                      RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new ManagementException("Invalid query");

            var collection = new ManagementObjectCollection();
            collection.AddRange(WmiRepository.Find(match).Select(folder => new ManagementObject(folder)));
            return collection;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The instances of the stand-in machine's classes.
    /// </summary>
    internal static class WmiRepository
    {
        /// <summary>
        /// One Property = 'text' comparison, the text with WQL's \\ and \' escapes.
        /// </summary>
        public const string Condition = @"(?<property>\w+)\s*=\s*'(?<text>(?:\\.|[^'\\])*)'";

        /// <summary>
        /// The folders of the instances of the match's class that meet any of its comparisons, or
        /// all of them when it has none. A class with no folder has no instances.
        /// </summary>
        public static IEnumerable<string> Find(Match match)
        {
            string classFolder = Path.Combine(StubMachine.Root, "wmi", match.Groups["class"].Value);
            if (!Directory.Exists(classFolder))
                return Enumerable.Empty<string>();

            var properties = match.Groups["property"].Captures;
            var texts = match.Groups["text"].Captures;
            return Directory.GetDirectories(classFolder).OrderBy(folder => folder, StringComparer.Ordinal).Where(folder =>
                properties.Count == 0 || Enumerable.Range(0, properties.Count).Any(i =>
                {
                    string file = Path.Combine(folder, properties[i].Value);
                    string text = Regex.Replace(texts[i].Value, @"\\(.)", "$1");
                    return File.Exists(file) && string.Equals(StubMachine.Read(file), text, StringComparison.OrdinalIgnoreCase);
                }));
        }
    }
}
