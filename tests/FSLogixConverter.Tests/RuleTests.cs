/*
 * Calls Program and DiskUtil directly in the test process. It checks that Purge empties a folder
 * tree and that drive letters are chosen from D upward. Program and DiskUtil keep static state, so
 * the drive-letter test sets Program's fields before mounting and unmounts at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FSLogix_Converter;
using Xunit;

namespace FSLogixConverter.Tests
{
    /// <summary>
    /// The rules the conversion rests on, in the program's own process.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void PurgeEmptiesFolderWithNonEmptySubfolder()
        {
            var temp = Directory.CreateTempSubdirectory("fslogix-purge");
            File.WriteAllText(Path.Combine(temp.FullName, "a.txt"), "a");
            Directory.CreateDirectory(Path.Combine(temp.FullName, "sub", "deeper"));
            File.WriteAllText(Path.Combine(temp.FullName, "sub", "deeper", "b.txt"), "b");

            // The root survives but must be empty, because the non-recursive Delete that follows
            // throws otherwise.
            Program.Purge(temp, temp);

            Assert.Empty(temp.GetFileSystemInfos());
            temp.Delete();
        }

        [Fact]
        public void DriveLetterIsFirstFreeFromDOrUnassigned()
        {
            var temp = Directory.CreateTempSubdirectory("fslogix-disk");
            Environment.SetEnvironmentVariable("PATH", JobTests.Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Program.TargetDir = temp.FullName;
            Program.TargetUser = new Program.User { Username = "alice" };
            Program.DiskSize = "1";
            DiskUtil.MountDisk(true);

            DiskUtil.GetDriveLetter(new List<char> { 'C', 'D', 'E' });
            Assert.Equal('F', DiskUtil.DriveLetter);

            // Range('D', 23) is D through Z, so every candidate is taken and DriveLetter stays
            // unassigned.
            DiskUtil.GetDriveLetter(Enumerable.Range('D', 23).Select(letter => (char)letter).ToList());
            Assert.Equal(DiskUtil.DRIVE_UNASSIGNED, DiskUtil.DriveLetter);

            DiskUtil.UnMountDisk();
            temp.Delete(true);
        }
    }
}
