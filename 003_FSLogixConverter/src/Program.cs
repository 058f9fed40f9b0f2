/*
 * Converts a local Windows user profile to FSLogix-style registry settings, optionally copying the
 * profile's files into a disk container first. Main takes four arguments: an account name or SID,
 * a password, a disk size and a target. It looks the account up through WMI.Query, which fills the
 * shared static TargetUser, so TargetUser is only read after that query. It then finds the profile
 * path with ProfileList and mounts a disk through DiskUtil. A target ending in "vhd" stages the
 * target folder's files in a temp folder, copies them into the mounted drive's Profile folder,
 * unmounts, checks the password and writes the registry. Any other target writes the registry
 * straight away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using static FSLogix_Converter.DebugConsole;

namespace FSLogix_Converter
{
    class Program
    {
        /// <summary>
        /// Read by nothing in this file; the WMI query returns whatever account matches the
        /// caption or SID.
        /// </summary>
        public const bool HideBuiltInAccounts = true;
        public const bool HideUnknownSiDs = true;

        /// <summary>
        /// Set only when the target argument ends in "vhd". It selects both the staging copy before
        /// the WMI lookup and the restore, unmount and credential check afterwards.
        /// </summary>
        public static bool CreateDynamicDisk = false;
        public static bool IsUNC = false;
        public static string TempPath = "";
        public static string FullUserName = "";
        public static string TargetDir = "";
        public static string DiskSize = "";
        /// <summary>
        /// Replaced by WMI.Query for each row the query returns, so the last matching account wins.
        /// </summary>
        public static User TargetUser;

        public class User
        {
            public string Username { get; set; }
            public string Sid { get; set; }
            public string ProfilePath { get; set; }
        }

        /// <summary>
        /// GetFullPath is evaluated only when the Uri check says false. A relative path makes the
        /// Uri constructor throw, which lands in the catch and returns false. For example,
        /// @"\\server\share" gives true from Uri.IsUnc.
        /// </summary>
        public static bool IsUncPath(string path)
        {
            try
            {
                return new Uri(path).IsUnc ||
                       Path.GetFullPath(path).StartsWith(@"\\");
            }
            catch (Exception ex)
            {
                WriteLine($"WMI Error: {ex.Message}", ConsoleColor.Red);
                return false;
            }
        }

        /// <summary>
        /// Counts files only, recursively; directories themselves add nothing. A folder with 2
        /// files and a subfolder holding 3 files gives 5. This matches CopyAll, which advances the
        /// counter once per file, so the bar can reach 100%.
        /// </summary>
        public static int GetTotalItemCount(DirectoryInfo directory)
        {
            int count = directory.GetFiles().Length;

            foreach (var subDir in directory.GetDirectories())
            {
                count += GetTotalItemCount(subDir);
            }

            return count;
        }
        
        /// <summary>
        /// The counter is passed by ref so every level of the recursion adds to the same total. A
        /// file that fails to copy is still counted, which keeps progress moving towards
        /// totalItems.
        /// </summary>
        public static void CopyAll(DirectoryInfo source, DirectoryInfo target, ref int copiedItems, int totalItems)
        {
            Directory.CreateDirectory(target.FullName);

            foreach (FileInfo file in source.GetFiles())
            {
                try
                {
                    file.CopyTo(Path.Combine(target.FullName, file.Name), true);
                }
                catch (Exception e)
                {
                    DebugConsole.WriteLine($"Failed to copy: {e.Message}", color: ConsoleColor.Red);
                }

                copiedItems++;
                DisplayProgress(copiedItems, totalItems);
            }

            foreach (DirectoryInfo subDir in source.GetDirectories())
            {
                // CreateSubdirectory returns the folder whether it already existed or was just
                // created.
                DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(subDir.Name);
                CopyAll(subDir, nextTargetSubDir, ref copiedItems, totalItems);
            }
        }

        /// <summary>
        /// Empties target, subfolders included; the source argument is never read.
        /// </summary>
        public static void Purge(DirectoryInfo target, DirectoryInfo source) {
            // Attributes are reset to Normal first so read-only items can be deleted. Directories
            // are emptied by recursion before their own Delete, because deleting a non-empty
            // directory this way throws.
            var itemsToPurge = target.GetFileSystemInfos();
            foreach(var item in itemsToPurge)
            {
                item.Attributes = FileAttributes.Normal;
                if (item is DirectoryInfo directory)
                    Purge(directory, source);
                item.Delete();
            }
        }

        public static void DisplayProgress(int copiedItems, int totalItems)
        {
            const int barSize = 50;
            // Example: 25 of 100 gives 0.25, which draws 12 '=' signs plus " >", left-padded to 50
            // characters, and prints "25.00%".
            float percentage = (float)copiedItems / totalItems;
            string bar = new string('=', (int)(percentage * barSize)) + " >";
            DebugConsole.Write($"[{bar,-barSize}] {percentage * 100:0.00}% ({copiedItems} / {totalItems} Files)", true, ConsoleColor.Green);
        }

        static void Main(string[] args)
        {
            // Exactly four arguments are required: name or SID, password, disk size in GB and target.
            if (args.Length != 4)
            {
                WriteLine("Missing Arguments!\n Format: {[Username] | [SID]} [Password] [Disk Size in (in GB)] [Target Directory]", ConsoleColor.Red);
                return;
            }

            FullUserName = args[0];
            TargetDir = Path.GetFullPath(args[3]);
            DiskSize = args[2];

            // If the target ends in "vhd", the run takes the copy-through-temp path and the target
            // folder becomes that container path's directory.
            if (args[3].EndsWith("vhd"))
            {
                CreateDynamicDisk = true;
                TargetDir = Path.GetDirectoryName(TargetDir);
            }
            else
            {
                // This branch keeps the raw argument rather than the full path computed above.
                TargetDir = args[3];
            }

            var di = new DirectoryInfo(TargetDir);
            int copiedItems = 0;
            int totalItems = GetTotalItemCount(di);
            DirectoryInfo source = default;

            if (CreateDynamicDisk)
            {
                // The temp folder takes the target folder's last name, e.g. "D:\Profiles" gives
                // C:\Windows\Temp\Profiles.
                TempPath = String.Format(@"C:\Windows\Temp\{0}", di.Name);
                source = new DirectoryInfo(TempPath);
                DebugConsole.WriteLine($"Creating Temporary Directory: {TempPath} ");
                DirectoryInfo target = new DirectoryInfo(TempPath);

                // An existing temp folder is emptied so leftovers from an earlier run are not
                // restored into the container.
                if (Directory.Exists(TempPath))
                    Purge(target, source);
                else
                    Directory.CreateDirectory(TempPath);

                DebugConsole.WriteLine($"Copying {totalItems} Files... ");
                CopyAll(di, target, ref copiedItems, totalItems);
                DebugConsole.WriteLine("\nFinished Copying!");
            }

            DebugConsole.WriteLine($"Parsing Active Directory attributes for {FullUserName}...");
            string escapedUserName = FullUserName.Replace("\\", "\\\\").Replace("'", "\\'");
            // The same value is compared against Caption and against SID, so either form of the
            // first argument can match. The returned collection is not used; the call matters for
            // setting TargetUser.
            WMI.Query($"SELECT * FROM Win32_UserAccount WHERE Caption='{escapedUserName}' OR SID='{escapedUserName}'", Environment.MachineName);

            // A null result ends the run before any disk is mounted.
            var matchedPath = ProfileList.MatchPath(TargetUser.Sid);
            if (matchedPath == null)
            {
                DebugConsole.WriteLine($"No Profile for {TargetUser.Username}");
                return;
            }

            DebugConsole.WriteLine("Found profile: " + matchedPath);
            TargetUser.ProfilePath = matchedPath;
            DebugConsole.WriteLine($"{TargetUser.Username} ({TargetUser.Sid})");
            // Order matters: mount, then read the partition, then resolve the drive letter that
            // DiskUtil.DriveLetter holds for the checks below.
            DiskUtil.MountDisk(CreateDynamicDisk);
            DiskUtil.GetPartition();
            DiskUtil.GetDriveLetter(DiskUtil.DriveLetters);

            if (CreateDynamicDisk)
            {
                DirectoryInfo targetDir = default;
                if (DiskUtil.DriveLetter != DiskUtil.DRIVE_UNASSIGNED)
                {
                    targetDir = new DirectoryInfo($"{DiskUtil.DriveLetter}:\\Profile");

                    DebugConsole.WriteLine("\nRestoring from temp...");

                    // The counter is reset and the temp copy is recounted, so the second progress
                    // bar measures the restore on its own.
                    copiedItems = 0;
                    totalItems = GetTotalItemCount(source);
                    ProfileList.ChangeDriveDisplayNameReg(DiskUtil.DriveLetter);
                    DebugConsole.WriteLine($"Restoring {totalItems} to Profile-Container...");
                    CopyAll(source, targetDir, ref copiedItems, totalItems);
                    DebugConsole.WriteLine("\nCopying Done, Unmounting container...");
                    Thread.Sleep(650);
                }
                else
                {
                    DebugConsole.WriteLine("Failed to find drive letter, unmounting container...");
                    DiskUtil.UnMountDisk();
                    Thread.Sleep(650);
                }

                try
                {
                    DiskUtil.UnMountDisk();
                }
                catch (Exception e)
                {
                    DebugConsole.WriteLine($"Failed to unmount disk: {e}", color: ConsoleColor.Red);
                    return;
                }

                // A null result means the password check failed. Otherwise the returned value
                // names the container file Profile_{sam}.VHD.
                var sam = NetUser.TestCredentials(FullUserName, args[1]);
                if (sam == null)
                {
                    DebugConsole.WriteLine($"Failed to authenticate {FullUserName}! Make sure the correct Password was given!");
                    return;
                }

                if (FSLogixRegistry.Populate(TargetUser.Sid, TargetUser.Username, $@"{TargetDir}\Profile_{sam}.VHD"))
                {
                    DebugConsole.WriteLine($"Migrated profile path configured to {matchedPath}\\Profile_{sam}.VHD");
                    DebugConsole.WriteLine("Migration Complete!");
                    Thread.Sleep(320);
                    Environment.Exit(0);
                }
                else
                {
                    DebugConsole.WriteLine("Failed to configure registry...", color: ConsoleColor.Red);
                    Thread.Sleep(320);
                    Environment.Exit(0);
                }
            }
            else
            {
                if (FSLogixRegistry.Populate(TargetUser.Sid, TargetUser.Username, TargetDir))
                {
                    // The slice drops everything up to the first backslash, and the volume serial
                    // of the path's drive is printed in hex. For example, with "C:\Users\name" and
                    // serial 0x1A2B this prints C:\Users\name\Users\name_1a2b.
                    DebugConsole.WriteLine($"Converted profile path configured to {matchedPath}\\{matchedPath[(matchedPath.IndexOf('\\') + 1)..]}_{DiskUtil.GetVolumeSerialByLetter(matchedPath[0]).ToString("x")}");
                    DebugConsole.WriteLine("Migration Complete!");
                    Thread.Sleep(320);
                    Environment.Exit(0);
                }
                else
                {
                    DebugConsole.WriteLine("Failed to configure registry...", color: ConsoleColor.Red);
                    Thread.Sleep(320);
                    Environment.Exit(0);
                }
            }
        }
    }
}
