/*
 * Runs the built program as a child process, one job per test, and checks its console output and
 * the files it leaves in a private copy of the sample machine. xUnit creates a new instance for
 * each test, so the constructor's fresh copy and Dispose's deletion keep one test's changes from
 * reaching another. Run points STUB_MACHINE at that copy and puts the stubs folder first on PATH,
 * so diskpart resolves there.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FSLogixConverter.Tests
{
    /// <summary>
    /// Each job through the built program, started in a scratch folder on a copy of the sample
    /// machine with the stand-in diskpart first on PATH.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The sample account's SID; its ProfileList entry and FSLogix subkey are folders named by
        /// it.
        /// </summary>
        private const string Sid = "S-1-5-21-1004336348-1177238915-682003330-1001";

        /// <summary>
        /// Located once and shared with RuleTests, which needs the same diskpart on PATH.
        /// </summary>
        public static readonly string Stubs = FindStubs();

        private readonly string scratch = Directory.CreateTempSubdirectory("fslogix-job").FullName;

        public JobTests()
        {
            CopyFolder(Path.Combine(Stubs, "machine"), Machine);
        }

        private string Machine => Path.Combine(scratch, "machine");

        /// <summary>
        /// Where FSLogixRegistry.Populate's key lands in the copy; it exists only after a job has
        /// registered something.
        /// </summary>
        private string Profiles => Path.Combine(Machine, "registry", "HKEY_LOCAL_MACHINE", "SOFTWARE", "FSLogix", "Profiles");

        /// <summary>
        /// Trim drops the file's trailing newline, so the argument matches what ValidateCredentials
        /// compares.
        /// </summary>
        private string Password => File.ReadAllText(Path.Combine(Machine, "wmi", "Win32_UserAccount", "alice", "Password")).Trim();

        public void Dispose()
        {
            Directory.Delete(scratch, true);
        }

        [Fact]
        public void WrongArgumentCountPrintsUsageOnly()
        {
            // With three arguments instead of four, the program should print only the usage line,
            // before any parsing or registry write.
            string output = Run(@"FSLTEST\alice", Password, "1");

            Assert.Contains("Format: {[Username] | [SID]} [Password] [Disk Size in (in GB)] [Target Directory]", output);
            Assert.DoesNotContain("Parsing", output);
            Assert.False(Directory.Exists(Profiles));
        }

        [Fact]
        public void FolderTargetIsRegisteredForAccountGivenBySid()
        {
            Directory.CreateDirectory(Path.Combine(scratch, "profiles"));

            // The password is not the account's, yet registration is expected, so a folder job
            // should go ahead without a valid one.
            string output = Run(Sid, "unused", "1", "profiles");

            // The suffix after the underscore comes from drive C's volume serial; with the volume
            // missing it becomes 0, as MissingVolumeGivesWmiHintAndSerialZero shows.
            Assert.Contains(@"Converted profile path configured to C:\Users\alice\Users\alice_5a3c91e0", output);
            Assert.Contains("Migration Complete!", output);
            Assert.Equal("1", Read(Profiles, "Enabled"));
            Assert.Equal("profiles", Read(Profiles, "VHDLocations"));
            Assert.Equal("alice", Read(Profiles, Sid, "Username"));
        }

        [Fact]
        public void AccountWithoutProfileIsNotRegistered()
        {
            // With the SID's entry gone, ProfileList.MatchPath returns null.
            Directory.Delete(Path.Combine(Machine, "registry", "HKEY_LOCAL_MACHINE", "SOFTWARE", "Microsoft", "Windows NT", "CurrentVersion", "ProfileList", Sid), true);
            Directory.CreateDirectory(Path.Combine(scratch, "profiles"));

            string output = Run(@"FSLTEST\alice", Password, "1", "profiles");

            Assert.Contains("No Profile for alice", output);
            Assert.False(Directory.Exists(Profiles));
        }

        [Fact]
        public void MissingVolumeGivesWmiHintAndSerialZero()
        {
            // Drive C's lookup then throws Not found, the WMI handler prints it with a hint, and
            // the serial falls back to 0.
            Directory.Delete(Path.Combine(Machine, "wmi", "Win32_LogicalDisk", "C"), true);
            Directory.CreateDirectory(Path.Combine(scratch, "profiles"));

            string output = Run(@"FSLTEST\alice", Password, "1", "profiles");

            Assert.Contains("Not found (confirm", output);
            Assert.Contains(@"C:\Users\alice\Users\alice_0" + Environment.NewLine, output);
        }

        [Fact]
        public void VhdConversionFillsAndRegistersContainer()
        {
            string work = MakeProfileFolder();

            // DiskSize 1 gives diskpart maximum=1024, so the container should be 1 << 30 bytes.
            string output = Run(@"FSLTEST\alice", Password, "1", "work/alice.vhd");

            Assert.Contains("Migration Complete!", output);
            Assert.Contains("\r[", output);
            Assert.Equal(1L << 30, new FileInfo(Path.Combine(work, "Profile_alice.VHD")).Length);
            // D is the first free letter, so the profile is copied under D:\Profile; where that
            // path is not rooted, Path.Combine puts it inside scratch.
            Assert.Equal("notes", File.ReadAllText(Path.Combine(scratch, @"D:\Profile", "notes.txt")));
            Assert.Equal("doc", File.ReadAllText(Path.Combine(scratch, @"D:\Profile", "docs", "a.txt")));
            Assert.Equal("Profile-Container", Read(Machine, "registry", "HKEY_LOCAL_MACHINE", "SOFTWARE", "Microsoft", "Windows", "CurrentVersion", "Explorer", "DriveIcons", "D", "DefaultLabel", "(Default)"));
            Assert.Equal(work + @"\Profile_alice.VHD", Read(Profiles, "VHDLocations"));
        }

        [Fact]
        public void WrongPasswordRegistersNothing()
        {
            MakeProfileFolder();

            string output = Run(@"FSLTEST\alice", "wrong", "1", "work/alice.vhd");

            Assert.Contains(@"Failed to authenticate FSLTEST\alice!", output);
            Assert.False(Directory.Exists(Profiles));
        }

        private string MakeProfileFolder()
        {
            string work = Path.Combine(scratch, "work");
            Directory.CreateDirectory(Path.Combine(work, "docs"));
            File.WriteAllText(Path.Combine(work, "notes.txt"), "notes");
            File.WriteAllText(Path.Combine(work, "docs", "a.txt"), "doc");
            return work;
        }

        /// <summary>
        /// The scratch folder is the working directory, so relative targets such as profiles
        /// resolve there; stdout comes first, then stderr.
        /// </summary>
        private string Run(params string[] args)
        {
            var startInfo = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = scratch,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FSLogixConverter.dll"));
            foreach (string arg in args)
                startInfo.ArgumentList.Add(arg);
            startInfo.Environment["STUB_MACHINE"] = Machine;
            startInfo.Environment["PATH"] = Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");

            using var process = Process.Start(startInfo);
            // Stderr is drained asynchronously while stdout is read, so neither pipe fills and
            // stalls the child; the job must end within 60 seconds.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            return output + error.Result;
        }

        private static string Read(params string[] path)
        {
            return File.ReadAllText(Path.Combine(path));
        }

        /// <summary>
        /// Walks up from the test binaries to the first ancestor holding a stubs folder.
        /// </summary>
        private static string FindStubs()
        {
            string folder = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
                folder = Path.GetDirectoryName(folder);
            return Path.Combine(folder, "stubs");
        }

        private static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(source))
                CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)));
        }
    }
}
