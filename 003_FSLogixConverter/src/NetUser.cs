using System;
using System.DirectoryServices.AccountManagement;

namespace FSLogix_Converter
{
    /// <summary>
    /// Checks an account's password.
    /// </summary>
    class NetUser
    {
        /// <summary>
        /// The account's SAM account name when the password is right, else null. name is DOMAIN\name,
        /// name or SID: a DOMAIN\name of another domain is checked against that domain, any other
        /// against this machine.
        /// </summary>
        public static string TestCredentials(string name, string password)
        {
            int separator = name.IndexOf('\\');
            string domain = separator > 0 ? name[..separator] : Environment.MachineName;

            try
            {
                using var context = domain.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                    ? new PrincipalContext(ContextType.Machine)
                    : new PrincipalContext(ContextType.Domain, domain);
                var user = UserPrincipal.FindByIdentity(context, name);
                if (user != null && context.ValidateCredentials(user.SamAccountName, password))
                    return user.SamAccountName;
            }
            catch (Exception e)
            {
                DebugConsole.WriteLine($"Failed to check the credentials of {name}: {e.Message}", ConsoleColor.Red);
            }

            return null;
        }
    }
}
