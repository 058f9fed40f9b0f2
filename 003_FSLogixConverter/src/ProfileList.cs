using System;
using Microsoft.Win32;

namespace FSLogix_Converter
{
    /// <summary>
    /// Reads the Windows profile list and names the attached container's drive in Explorer.
    /// </summary>
    class ProfileList
    {
        /// <summary>
        /// The ProfileImagePath of the SID's entry in the profile list, or null when the SID has no
        /// profile.
        /// </summary>
        public static string MatchPath(string sid)
        {
            using var key = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{sid}");
            return key?.GetValue("ProfileImagePath") as string;
        }

        public static void ChangeDriveDisplayNameReg(char driveLetter)
        {
            using var key = Registry.LocalMachine.CreateSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons\{driveLetter}\DefaultLabel");
            key.SetValue("", "Profile-Container");
        }
    }
}
