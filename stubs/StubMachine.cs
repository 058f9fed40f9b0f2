// Part of the stand-in Windows machine (see README): where its folder is, and how a value is read
// from it. The folder is named by STUB_MACHINE, else it is "machine" in the working directory.
using System;
using System.IO;

internal static class StubMachine
{
    public static string Root => Environment.GetEnvironmentVariable("STUB_MACHINE") ?? "machine";

    /// <summary>
    /// A value file holds the value's text; a trailing newline is not part of it.
    /// </summary>
    public static string Read(string file)
    {
        return File.ReadAllText(file).TrimEnd('\r', '\n');
    }
}
