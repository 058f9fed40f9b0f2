/*
 * Runs WQL queries against a host's root\cimv2 namespace and reports the accounts they return.
 * Query resolves the host, gets the scope path from GetBestManagementScope and connects with
 * impersonation, packet privacy and privileges enabled. For each row it prints domain\name, SID
 * and a readable SID type, then overwrites Program.TargetUser. Any exception from the query goes
 * to HandleWmiException and the method returns null. GetBestManagementScope probes the namespace
 * with a short Meta_Class query, but returns the same path whether the probe succeeds, finds
 * nothing or fails.
 */
using System;
using System.Management;
using static FSLogix_Converter.Program;
using static FSLogix_Converter.DebugConsole;
using static FSLogix_Converter.NetUser;

namespace FSLogix_Converter
{
    class WMI
    {
        public static ManagementObjectCollection Query(string queryString, string host)
        {
            try
            {
                // An empty or null host falls back to the local machine name.
                string realHost = string.IsNullOrEmpty(host) ? Environment.MachineName : host;

                string scope = GetBestManagementScope(realHost);
                var options = new ConnectionOptions
                {
                    Impersonation = ImpersonationLevel.Impersonate,
                    Authentication = AuthenticationLevel.PacketPrivacy,
                    EnablePrivileges = true
                };

                var managementScope = new ManagementScope(scope, options);

                using var searcher = new ManagementObjectSearcher(managementScope, new ObjectQuery(queryString));
                var objectCollection = searcher.Get();

                foreach (ManagementObject obj in objectCollection)
                {
                    // Missing properties become "?", except Domain, which falls back to the host
                    // name.
                    var name = obj["Name"]?.ToString() ?? "?";
                    var domain = obj["Domain"]?.ToString() ?? realHost;
                    var sid = obj["SID"]?.ToString() ?? "?";
                    var userType = obj["SIDType"]?.ToString() ?? "?";
                    Console.WriteLine($"SID: {domain}\\{name} ({sid})");
                    
                    if (userType != "?")
                    {
                        // Values 1 to 9 follow the Windows SID_NAME_USE numbering. Any other
                        // value, such as 10, prints "Label".
                        switch (userType) {
                            case "1": userType = "User"; break;
                            case "2": userType = "Group"; break;
                            case "3": userType = "Domain"; break;
                            case "4": userType = "Alias"; break;
                            case "5": userType = "Well-Known Group"; break;
                            case "6": userType = "Deleted account"; break;
                            case "7": userType = "Invalid"; break;
                            case "8": userType = "Unknown category"; break;
                            case "9": userType = "Computer"; break;
                            default: userType = "Label"; break;
                        }
                        WriteLine($"SID Type: ({userType})");
                    }

                    // A fresh User is built for each row, so after the loop TargetUser holds the
                    // last row's name and SID.
                    TargetUser = new User();
                    TargetUser.Username = name;
                    TargetUser.Sid = sid;
                }

                return objectCollection;
            }
            catch (Exception ex)
            {
                HandleWmiException(ex);
                return null;
            }
        }

        public static bool IsHostThisMachine(string host)
        {
            if (string.IsNullOrEmpty(host))
                return true;

            var normalized = host.ToLowerInvariant();

            if (normalized == Environment.MachineName.ToLowerInvariant() ||
                normalized == "localhost" || 
                normalized == ".")
            {
                return true;
            }

            return false;
        }

        public static string GetBestManagementScope(string host)
        {
            // An empty host is replaced by the DNS host name, not Environment.MachineName as in
            // Query.
            if (string.IsNullOrEmpty(host))
                host = System.Net.Dns.GetHostName();

            string baseScope = $@"\\{host}\root\cimv2";
            
            // The 5-second timeout limits how long the probe query can block on an unreachable
            // host.
            var opt = new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(5) };
            try
            {
                // Success, an empty result and a caught error all lead to returning baseScope. The
                // probe's only visible effect is printing an error message.
                using var searcher = new ManagementObjectSearcher(baseScope, "SELECT * FROM Meta_Class WHERE __Class = 'Win32_OperatingSystem'", opt);
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    var className = queryObj["__Class"];
                    if (className != null && !string.IsNullOrEmpty(className.ToString()))
                        return baseScope;
                }
                return baseScope;
            }
            catch (ManagementException ex) 
            {
                WriteLine($"WMI Error: {ex.Message}",ConsoleColor.Red);
            }
            catch (Exception ex) 
            {
                WriteLine($"An unexpected error occurred: {ex.Message}", ConsoleColor.Red);
            }

            return baseScope;
        }

        public static ManagementObject GetInstance(string host, string instancePath)
        {
            var scope = new ManagementScope(GetBestManagementScope(host));
            // Get loads the instance's properties and throws a ManagementException if the path
            // does not exist. This scope uses default connection options, unlike Query.
            var instance = new ManagementObject(scope, new ManagementPath(instancePath), null);
            instance.Get();

            return instance;
        }

        public static void HandleWmiException(Exception ex)
        {
            if (ex is ManagementException)
            {
                // Matching is done on message substrings, so a message in another wording or
                // language falls through to the generic branch.
                if (ex.Message.Contains("Access is denied"))
                {
                    WriteLine("Permission denied (verify that the remote WMI host exists and that you have security permissions)", ConsoleColor.Red);
                }
                else if (ex.Message.Contains("Not found"))
                {
                    WriteLine("Not found (confirm that the username exists by using a split query looking for NETBIOSName and SID", ConsoleColor.Red);
                }
                else
                {
                    WriteLine($"WMI Error: {ex.Message}",ConsoleColor.Red);
                }
            }
            else
            {
                WriteLine("An unexpected error occurred: " + ex.Message, ConsoleColor.Red);
            }
        }
    }
}
