// Stand-in for the Windows registry (Microsoft.Win32.Registry) on machines that have none. A key
// is a folder under the stand-in machine's registry/<HIVE>/, a value is a file named after it
// holding its text ("(Default)" for the unnamed value).
using System;
using System.IO;

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static RegistryKey LocalMachine => new RegistryKey(Path.Combine(StubMachine.Root, "registry", "HKEY_LOCAL_MACHINE"));
    }

    public sealed class RegistryKey : IDisposable
    {
        private readonly string folder;

        internal RegistryKey(string folder)
        {
            this.folder = folder;
        }

        /// <summary>
        /// The subkey, or null when it does not exist.
        /// </summary>
        public RegistryKey OpenSubKey(string name)
        {
            string subKey = SubKeyFolder(name);
            return Directory.Exists(subKey) ? new RegistryKey(subKey) : null;
        }

        public RegistryKey CreateSubKey(string name)
        {
            return new RegistryKey(Directory.CreateDirectory(SubKeyFolder(name)).FullName);
        }

        /// <summary>
        /// The value's text, or null when the key has no such value.
        /// </summary>
        public object GetValue(string name)
        {
            string file = ValueFile(name);
            return File.Exists(file) ? StubMachine.Read(file) : null;
        }

        public void SetValue(string name, object value)
        {
            File.WriteAllText(ValueFile(name), value.ToString());
        }

        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            SetValue(name, value);
        }

        public void Dispose()
        {
        }

        private string SubKeyFolder(string name)
        {
            return Path.Combine(folder, Path.Combine(name.Split('\\')));
        }

        private string ValueFile(string name)
        {
            return Path.Combine(folder, string.IsNullOrEmpty(name) ? "(Default)" : name);
        }
    }
}
