/*
 * Copies a directory tree into a target folder with a console progress line, and deletes target
 * folders that have no counterpart in the source. GetTotalItemCount works out the total up front.
 * It counts files and folders the same way CopyAll advances its running counter. CopyAll passes
 * that counter by ref through its recursion and reports it through DisplayProgress, which redraws
 * one console line via DebugConsole. Purge works on its own and compares only top-level folder
 * names.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Management;


namespace FSLogix_Converter
{
    public class DebugConsole
    {
        public static void WriteLine(string message, ConsoleColor color = ConsoleColor.White)
        {
            Console.ForegroundColor = color;
            Console.WriteLine(message);
            Console.ResetColor();
        }

        /// <summary>
        /// With continueLine set, a carriage return is written first and no newline follows, so
        /// each call overwrites the current console line. DisplayProgress relies on this to redraw
        /// a single progress line.
        /// </summary>
        public static void Write(string message, bool continueLine = false, ConsoleColor color = ConsoleColor.White)
        {
            Console.ForegroundColor = color;

            if (continueLine == true)
            {
                Console.Write("\r" + message);
            }
            else
            {
                Console.WriteLine(message);
            }
            Console.ResetColor();
        }
    }

    internal class Program
    {
        public const bool HideBuiltInAccounts = true;
        public const bool HideUnknownSiDs = true;

        public static User? TargetUser;

        public class User
        {
            public string? Username { get; set; }
            public string? Sid { get; set; }
            public string? ProfilePath { get; set; }
        }

        /// <summary>
        /// Counts every file and folder below directory, but not directory itself. For example, a
        /// folder with 2 files and one subfolder holding 3 files gives 2 + 3 + 1 = 6. An access
        /// error stops counting at that level but keeps what was already added. Each recursive call
        /// catches its own errors.
        /// </summary>
        public static int GetTotalItemCount(DirectoryInfo directory)
        {
            int count = 0;

            try
            {
                count += directory.GetFiles("*", SearchOption.TopDirectoryOnly).Length;

                foreach (DirectoryInfo subDirectory in directory.GetDirectories("*", SearchOption.TopDirectoryOnly))
                {
                    count += GetTotalItemCount(subDirectory);
                    count++;
                }
            }
            catch (Exception)
            {
                // Ignore exceptions for files or directories that cannot be accessed
            }
            return count;
        }

        /// <summary>
        /// Folders are counted after their contents, matching GetTotalItemCount, so a full copy
        /// ends with copiedItems equal to totalItems. A failed file or folder is logged and not
        /// counted, which leaves the counter short. Existing target files are overwritten. An error
        /// listing source itself is not caught here and goes to the caller, or to the parent call's
        /// catch when recursing.
        /// </summary>
        public static void CopyAll(DirectoryInfo source, DirectoryInfo target, ref int copiedItems, int totalItems)
        {
            if (!Directory.Exists(target.FullName))
            {
                Directory.CreateDirectory(target.FullName);
            }

            FileInfo[] files = source.GetFiles();
            foreach (FileInfo file in files)
            {
                try
                {
                    file.CopyTo(Path.Combine(target.FullName, file.Name), true);
                    copiedItems++;
                    DisplayProgress(copiedItems, totalItems);
                }
                catch (Exception e)
                {
                    DebugConsole.WriteLine($"Failed to copy: {e.Message}", ConsoleColor.Red);
                }
            }

            DirectoryInfo[] subDirectories = source.GetDirectories();
            foreach (DirectoryInfo subDirectory in subDirectories)
            {
                try
                {
                    DirectoryInfo nextTargetSubDirectory = target.CreateSubdirectory(subDirectory.Name);
                    CopyAll(subDirectory, nextTargetSubDirectory, ref copiedItems, totalItems);
                    copiedItems++;
                    DisplayProgress(copiedItems, totalItems);
                }
                catch (Exception e)
                {
                    DebugConsole.WriteLine($"Failed to copy folder {subDirectory.FullName}: {e.Message}", ConsoleColor.Red);
                }
            }
        }

        /// <summary>
        /// Deletes, with all their contents, the immediate subfolders of target whose names have no
        /// matching folder in source. Files and deeper levels are not compared. A failed delete is
        /// reported and the loop moves on.
        /// </summary>
        public static void Purge(DirectoryInfo target, DirectoryInfo source)
        {
            foreach (DirectoryInfo directoryInfo in target.GetDirectories())
            {
                bool dirExists = Directory.Exists(Path.Combine(source.FullName, directoryInfo.Name));
                if (!dirExists)
                {
                    try
                    {
                        directoryInfo.Delete(true);
                    }
                    catch (Exception)
                    {
                        // Suppress any other exception type
                        Console.WriteLine($"Folder {target}\\{directoryInfo.Name} exists, but could not be deleted.");
                    }
                }
            }
        }

        public static void DisplayProgress(int copiedItems, int totalItems)
        {
            // Rounds to a whole percent. For example, 7 of 9 gives 77.77…, which rounds to 78.
            decimal progress = Math.Round((decimal)copiedItems / totalItems * 100, 0);
            DebugConsole.Write("[" + copiedItems + "/" + totalItems + "] " + progress + "%" + " - Copy-Paste is in Progress, Please Wait... -", true, ConsoleColor.Cyan);
        }
    }
}
