using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace FSLogix_Converter
{
    /// <summary>
    /// Creates, attaches, partitions, letters and detaches the profile container
    /// TargetDir\Profile_[Username].VHD through diskpart scripts.
    /// </summary>
    class DiskUtil
    {
        public const char DRIVE_UNASSIGNED = '\0';

        public static char DriveLetter = DRIVE_UNASSIGNED;
        public static List<char> DriveLetters = new List<char>();

        /// <summary>
        /// The full path of the attached container, or null while none is attached.
        /// </summary>
        private static string AttachedDisk;

        /// <summary>
        /// Creates the expandable container of DiskSize GB and attaches it. A run that registers an
        /// existing folder (createDisk false) has no container to mount.
        /// </summary>
        public static void MountDisk(bool createDisk)
        {
            if (!createDisk)
                return;

            string path = Path.GetFullPath(Path.Combine(Program.TargetDir, $"Profile_{Program.TargetUser.Username}.VHD"));
            DebugConsole.WriteLine($"Creating container: {path}");
            if (RunDiskPart($"create vdisk file=\"{path}\" maximum={int.Parse(Program.DiskSize) * 1024} type=expandable",
                            $"select vdisk file=\"{path}\"",
                            "attach vdisk"))
                AttachedDisk = path;
        }

        /// <summary>
        /// Records the drive letters already in use, then creates and quick-formats an NTFS
        /// partition on the attached container.
        /// </summary>
        public static void GetPartition()
        {
            DriveLetters = DriveInfo.GetDrives().Select(drive => char.ToUpperInvariant(drive.Name[0])).ToList();
            if (AttachedDisk != null)
                RunDiskPart($"select vdisk file=\"{AttachedDisk}\"", "create partition primary", "format fs=ntfs quick");
        }

        /// <summary>
        /// Assigns the container's partition the first letter from D to Z that is not in letters.
        /// DriveLetter stays DRIVE_UNASSIGNED when none is free, nothing is attached or the
        /// assignment fails.
        /// </summary>
        public static void GetDriveLetter(List<char> letters)
        {
            DriveLetter = DRIVE_UNASSIGNED;
            if (AttachedDisk == null)
                return;

            for (char letter = 'D'; letter <= 'Z'; letter++)
            {
                if (letters.Contains(letter))
                    continue;

                if (RunDiskPart($"select vdisk file=\"{AttachedDisk}\"", "select partition 1", $"assign letter={letter}"))
                    DriveLetter = letter;
                return;
            }
        }

        /// <summary>
        /// Detaches the container; with nothing attached it does nothing.
        /// </summary>
        public static void UnMountDisk()
        {
            if (AttachedDisk != null && RunDiskPart($"select vdisk file=\"{AttachedDisk}\"", "detach vdisk"))
                AttachedDisk = null;
        }

        /// <summary>
        /// The volume serial number of the drive, or 0 after reporting a WMI error.
        /// </summary>
        public static uint GetVolumeSerialByLetter(char driveLetter)
        {
            try
            {
                var disk = WMI.GetInstance(Environment.MachineName, $"Win32_LogicalDisk.DeviceID='{driveLetter}:'");
                return Convert.ToUInt32(disk["VolumeSerialNumber"].ToString(), 16);
            }
            catch (Exception ex)
            {
                WMI.HandleWmiException(ex);
                return 0;
            }
        }

        /// <summary>
        /// Runs the commands as a diskpart script; prints diskpart's output in red when it fails.
        /// </summary>
        private static bool RunDiskPart(params string[] commands)
        {
            string script = Path.GetTempFileName();
            try
            {
                File.WriteAllLines(script, commands);
                var startInfo = new ProcessStartInfo("diskpart", $"/s \"{script}\"")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                };
                using var process = Process.Start(startInfo);
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode == 0)
                    return true;

                DebugConsole.WriteLine($"diskpart failed ({process.ExitCode}):\n{output}", ConsoleColor.Red);
                return false;
            }
            finally
            {
                File.Delete(script);
            }
        }
    }
}
