/*
 * Mirrors a source directory tree into a target. GetTotalItemCount sizes the job first; CopyAll
 * then copies files and subfolders, sharing one running counter by ref, and Purge deletes target
 * entries that have no source counterpart. Each copied or failed item advances the counter and
 * redraws a single-line progress bar, with elapsed and remaining time read from a shared timer.
 * Errors are logged per item and the walk continues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;

namespace FSLogix_Converter
{
	internal partial class Program
	{
		public const bool HideBuiltInAccounts = true;
		public const bool HideUnknownSiDs     = true;

		/// <summary>
		/// Plain holder for one profile's name, security identifier string and profile folder path.
		/// </summary>
		public class User
		{
			// Username
			public string Username    { get; set; }
			// Sid
			public string Sid         { get; set; }
			// Content ProfilePath
			public string ProfilePath { get; set; }
		}

		public static bool   CreateDynamicDisk;
		public static bool   IsUNC;
		public static string TempPath;
		public static string FullUserName;
		public static string TargetDir;
		public static string DiskSize;
		public static User   TargetUser;

		/// <summary>
		/// A path counts as UNC when Uri flags it so, or when its local path starts with two
		/// backslashes; the Uri constructor throws on relative paths.
		/// </summary>
		public static bool IsUncPath(string path)
		{
			var uri = new Uri(path);
			return uri.IsUnc || (uri.IsAbsoluteUri && uri.LocalPath.StartsWith(@"\\"));
		}

		#region 2024-02 MOD: Performance Progress Bar

		/// <summary>
		/// Recursively counts every subdirectory and file below the directory, matching how CopyAll
		/// advances its counter; for example, two subfolders of three files each gives 2 + 3 + 3 =
		/// 8. A denied directory logs a warning and keeps only what it counted before the failure.
		/// </summary>
		public static int GetTotalItemCount(DirectoryInfo directory)
		{
			int count = 0;

			try
			{
				count += directory.GetDirectories().Length;
				count += directory.GetFiles().Length;

				foreach (var subdir in directory.GetDirectories())
				{
					count += GetTotalItemCount(subdir);
				}
			}
			catch (UnauthorizedAccessException ex)
			{
				DebugConsole.WriteLine($"Access denied to directory: {directory.FullName}. Exception: {ex.Message}", ConsoleColor.Yellow);
			}

			return count;
		}

		/// <summary>
		/// Copies source into target recursively, overwriting files that already exist and deleting
		/// nothing in target; copiedItems is passed by ref, so nested calls share one running
		/// total.
		/// </summary>
		public static void CopyAll(DirectoryInfo source, DirectoryInfo target, ref int copiedItems, int totalItems)
		{
			// Skip password files undergoing internal I/O operations:
			if (source.ToString() == "*.txt*" || source.ToString() == "*.pwd")
			{
				return;
			}

			if (!Directory.Exists(target.FullName))
			{
				var rs = Directory.CreateDirectory(target.FullName);
				DebugConsole.WriteLine("Creating directory: " + rs.FullName);
			}
			else
			{
				DebugConsole.WriteLine("Directory: " + target.FullName + " already exists, attempting to copy/update...");
			}

			try
			{
				foreach (FileInfo fi in source.GetFiles())
				{
					try
					{
						var path = Path.Combine(target.FullName, fi.Name);
						if(!File.Exists(path))
						{
							DebugConsole.WriteLine("Copying: " + path);
							var fl = fi.CopyTo(path, false);
						}
						else
						{
							DebugConsole.WriteLine("File: " + path + " already exists, attempting to copy/update...");
							var fl = fi.CopyTo(path, true);
						}
					}
					catch (Exception ex)
					{
						DebugConsole.WriteLine($"Error copying file: {fi.FullName}. Exception: {ex.Message}", ConsoleColor.Red);
					}

					// This is counted even when the copy failed, so the counter can still reach
					// the GetTotalItemCount figure.
					copiedItems++;
					DisplayProgress(copiedItems, totalItems);
				}
			}
			catch (Exception ex)
			{
				DebugConsole.WriteLine($"Error enumerating files in {source.FullName}. Exception: {ex.Message}", ConsoleColor.Red);
			}

			try
			{
				foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
				{
					try
					{
						if(!Directory.Exists(target.FullName + "/" + diSourceSubDir.Name))
						{
							DebugConsole.WriteLine("Copying: " + target.FullName + "/" + diSourceSubDir.Name);
							DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
							CopyAll(diSourceSubDir, nextTargetSubDir, ref copiedItems, totalItems);
						}
						else
						{
							DebugConsole.WriteLine("Directory: " + target.FullName + "/" + diSourceSubDir.Name + " already exists, attempting to copy/update...");
							// The subfolder name acts as a search pattern here, and the first
							// match is taken as the existing target folder.
							DirectoryInfo nextTargetSubDir = target.GetDirectories(diSourceSubDir.Name)[0];
							CopyAll(diSourceSubDir, nextTargetSubDir, ref copiedItems, totalItems);							
						}

					}
					catch (Exception ex)
					{
						DebugConsole.WriteLine($"Error copying subdirectory: {diSourceSubDir.FullName}. Exception: {ex.Message}", ConsoleColor.Red);
					}

					copiedItems++;
					DisplayProgress(copiedItems, totalItems);
				}
			}
			catch (Exception ex)
			{
				DebugConsole.WriteLine($"Error enumerating subdirectories in {source.FullName}. Exception: {ex.Message}", ConsoleColor.Red);
			}
		}

		/// <summary>
		/// Note the argument order: the first directory is cleaned and the second is the reference.
		/// Files and folders in target with no same-named entry in source are deleted (folders
		/// recursively), and folders present in both are compared again one level down.
		/// </summary>
		public static void Purge(DirectoryInfo target, DirectoryInfo source)
		{
			// target = dst; source = src;

			if (!Directory.Exists(target.FullName))
			{
				Directory.CreateDirectory(target.FullName);
			}

			try
			{
				foreach (FileInfo fi in target.GetFiles())
				{
					FileInfo dstFile = new FileInfo(Path.Combine(source.FullName, fi.Name));
					if (!dstFile.Exists)
					{
						DebugConsole.WriteLine("Preemptive Delete: " + fi.FullName);
						fi.Delete();		// source file doesn't exist, let's purge destination file.
					}
				}
			}
			catch (Exception ex)
			{
				DebugConsole.WriteLine($"Error enumerating target files: {target.FullName}. Exception: {ex.Message}", ConsoleColor.Red);
			}

			try
			{
				foreach (DirectoryInfo diDstSubDir in target.GetDirectories())
				{
					DirectoryInfo diSrcSubDir = new DirectoryInfo(Path.Combine(source.FullName, diDstSubDir.Name));

					if (!diSrcSubDir.Exists)
					{
						DebugConsole.WriteLine("Preemptive Delete: " + diDstSubDir.FullName);
						diDstSubDir.Delete(true);
						continue;
					}

					// at this point, each of these paths exist in both src and dst
					Purge(diDstSubDir, diSrcSubDir);
				}
			}
			catch (Exception ex)
			{
				DebugConsole.WriteLine($"Error enumerating target subdirectories: {target.FullName}. Exception: {ex.Message}", ConsoleColor.Red);
			}
		}

	#region Mod (user friendly) Progress Bar & Time Remaining Calculator

	/// <summary>
	/// Redraws one console line in place, since the leading carriage return and continueLine true
	/// make each call overwrite the last. With a 60-character bar, 50% fills 30 characters and pads
	/// 30 spaces; zero total items shows 100%.
	/// </summary>
	public static void DisplayProgress(int copiedItems, int totalItems)
		{
			double percentage;
			int barSize = 60;
			char progressChar = '¦';
			if (totalItems == 0) percentage = 100.00;
			else percentage = (double)copiedItems / totalItems * 100.0;

			string progressBar = new string(progressChar, (int)(percentage / (100.0 / barSize))) + new string(' ', barSize - (int)(percentage / (100.0 / barSize)));

			#region Calculate Time Elapsed
			double milliseconds = timer.ElapsedMilliseconds;
			var ts = TimeSpan.FromMilliseconds(milliseconds);
			var diff = (new DateTime() + ts) - (new DateTime());
			#endregion
			#region Calculate Time Remaining
			// Remaining minutes assume a steady rate: elapsed ms divided by percent done, times
			// percent left, converted to minutes. For 120000 ms at 25%, 120000 / 25 * 75 = 360000
			// ms = 6 minutes, shown as [00:06:00].
			double avg = ((percentage > 0) ? ((diff.TotalMilliseconds / percentage) * (100.0 - percentage) / 1000 / 60) : 0.00);
			double hours = Math.Floor(avg / 60);
			double mins = Math.Floor(avg % 60);
			double secs = Math.Floor((avg * 60) % 60);
			string timeRemaining = "[" + $"{hours:00}" + ":" + $"{mins:00}" + ":" + $"{secs:00}" + "]";
			#endregion
			// Build our user-friendly progress bar:
			DebugConsole.Write($"\rProgress: [{progressBar}] {percentage:00.0}% " + string.Format("[Elapsed Time: {0}] [Time Remaining: {1}]", diff.ToString(@"hh\:mm\:ss").PadRight(10, ' '), timeRemaining.PadRight(10, ' ')), true);
		}

		#endregion

		#endregion
	}

}
