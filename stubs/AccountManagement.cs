// Stand-in for System.DirectoryServices.AccountManagement (the sign-in service) on machines that
// have none. The accounts are the stand-in machine's Win32_UserAccount instances, found by name,
// DOMAIN\name or SID; an account's password is the Password file in its instance folder.
using System;
using System.IO;
using System.Linq;
using System.Management;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine, Domain }

    /// <summary>
    /// The stand-in machine holds every account, so a context names nothing it needs.
    /// </summary>
    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name = null)
        {
        }

        public bool ValidateCredentials(string userName, string password)
        {
            string folder = UserPrincipal.FindFolder(userName);
            string file = folder == null ? null : Path.Combine(folder, "Password");
            return file != null && File.Exists(file) && StubMachine.Read(file) == password;
        }

        public void Dispose()
        {
        }
    }

    public class UserPrincipal
    {
        private UserPrincipal(string samAccountName)
        {
            SamAccountName = samAccountName;
        }

        public string SamAccountName { get; }

        /// <summary>
        /// The account, or null when none has that name, DOMAIN\name or SID.
        /// </summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            string folder = FindFolder(identityValue);
            return folder == null ? null : new UserPrincipal(StubMachine.Read(Path.Combine(folder, "Name")));
        }

        internal static string FindFolder(string identity)
        {
            string text = identity.Replace("\\", "\\\\").Replace("'", "\\'");
            var query = new ObjectQuery($"SELECT * FROM Win32_UserAccount WHERE Caption = '{text}' OR SID = '{text}' OR Name = '{text}'");
            return new ManagementObjectSearcher(null, query).Get().FirstOrDefault()?.Folder;
        }
    }
}
