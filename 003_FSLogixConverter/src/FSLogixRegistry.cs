using System;
using Microsoft.Win32;

namespace FSLogix_Converter
{
    /// <summary>
    /// Registers a profile location for FSLogix under HKLM\SOFTWARE\FSLogix\Profiles.
    /// </summary>
    class FSLogixRegistry
    {
        /// <summary>
        /// Enables FSLogix profiles at path and records the user's SID, name and path in a subkey
        /// named by the SID. Returns false when the registry refuses the writes.
        /// </summary>
        public static bool Populate(string sid, string username, string path)
        {
            try
            {
                using var profiles = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\FSLogix\Profiles");
                profiles.SetValue("Enabled", 1, RegistryValueKind.DWord);
                profiles.SetValue("VHDLocations", path);

                using var user = profiles.CreateSubKey(sid);
                user.SetValue("Sid", sid);
                user.SetValue("Username", username);
                user.SetValue("ProfilePath", path);
                return true;
            }
            catch (Exception e)
            {
                DebugConsole.WriteLine($"Failed to write the FSLogix registry values: {e.Message}", ConsoleColor.Red);
                return false;
            }
        }
    }
}
