/*
 * Runs WMI queries and fetches management objects, either on the local machine or on a named
 * remote host. Query and GetInstance both ask IsHostThisMachine first. For a local host they use
 * the default local scope; otherwise GetBestManagementScope builds a \\host\root\cimv2 path.
 * Errors from the remote attempt or from building the path go to HandleWmiException, which only
 * writes debug output, so callers get null rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace FSLogix_Converter
{ 
    class WMI
    {
        /// <summary>
        /// Returns null when no scope path could be built or the remote search threw. The scope
        /// list holds at most one entry, so the loop body runs at most once.
        /// </summary>
        public static ManagementObjectCollection Query(string queryString, string host)
        {
            ManagementObjectCollection query = null;
            if (IsHostThisMachine(host))
            {
                // The local search is not wrapped in a try, so its errors reach the caller.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(queryString))
                    query = searcher.Get();
            }
            else
            {
                string scopePath = GetBestManagementScope(host);
                IEnumerable<ManagementScope> scopesToTry = scopePath == null ? new List<ManagementScope>() : new List<ManagementScope> { new ManagementScope(scopePath) };
                if (scopesToTry.Any())
                {
                    foreach (ManagementScope scope in scopesToTry)
                    {
                        try
                        {
                            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(queryString)))
                                query = searcher.Get();
                            break; // success = no more loops!
                        }
                        catch (Exception ex)
                        {
                            HandleWmiException(ex);
                            continue; // failure = lets try the next scope
                        }
                    }
                }      
            }
            return query;
        }

        /// <summary>
        /// Strips double quotes, then compares case-insensitively against loopback addresses, the
        /// machine and DNS host names, and the host name joined with the domain. So "\"LOCALHOST\""
        /// counts as local. When there is no domain, the last entry ends in a bare dot.
        /// </summary>
        public static bool IsHostThisMachine(string host) // Check if host is this machine
        {
            bool isThisMachine = false;
            string[] hostThisMachine = new string[]
            {
                "127.0.0.1",
                "::1",
                "localhost",
                Environment.MachineName,
                Dns.GetHostName(),
                Dns.GetHostName() + "." + IPGlobalProperties.GetIPGlobalProperties().DomainName,
            };

            string hostNoQuotes = host.Replace("\"", "");
            if (hostThisMachine.Contains(hostNoQuotes, StringComparer.OrdinalIgnoreCase))
            {
                isThisMachine = true;
            }
            return isThisMachine;
        }

        public static string GetBestManagementScope(string host)
        {
            try
            {
                // A trailing colon and digits are removed first, so "srv01:5985" becomes
                // \\srv01\root\cimv2. A null host makes Regex.Match throw ArgumentNullException,
                // which is logged and turned into a null return.
                Regex regex = new Regex(@":\d+$");
                Match match = regex.Match(host);
                if (match.Success)
                    return $@"\\{host.Replace(match.Value, "")}\root\cimv2";

                return $@"\\{host}\root\cimv2";
            }
            catch (Exception ex)
            {
                HandleWmiException(ex);

                return null;
            }
        }

        /// <summary>
        /// Locally the path is bound directly as a ManagementObject. Remotely, instancePath is run
        /// as a query and only the first returned object is kept. The result is null when nothing
        /// matches or the search fails.
        /// </summary>
        public static ManagementObject GetInstance(string host, string instancePath)
        {
            ManagementObject managementObject = null;
            if (IsHostThisMachine(host))
            {
                managementObject = new ManagementObject(instancePath);
            }
            else
            {
                string scopePath = GetBestManagementScope(host);
                IEnumerable<ManagementScope> scopesToTry = scopePath == null ? new List<ManagementScope>() : new List<ManagementScope> { new ManagementScope(scopePath) };
                if (scopesToTry.Any())
                {
                    foreach (ManagementScope scope in scopesToTry)
                    {
                        try
                        {
                            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(instancePath)))
                            using (ManagementObjectCollection objectCollection = searcher.Get())
                            {
                                foreach (ManagementObject instance in objectCollection)
                                {
                                    managementObject = instance;
                                    break;
                                }
                            }
                            break; // success = no more loops!
                        }
                        catch (Exception ex)
                        {
                            HandleWmiException(ex);
                            continue; // failure = lets try the next scope
                        }
                    }
                }
            }
            return managementObject;
        }

        /// <summary>
        /// Writes a debug line only for the recognised cases; any other exception is swallowed
        /// without output. Messages must match exactly. Case order matters: ArgumentNullException
        /// is an ArgumentException, so it reaches its own case only when the message guards above
        /// it do not match.
        /// </summary>
        public static void HandleWmiException(Exception ex)
        {
            switch (ex)
            {
                case ArgumentException _ when ex.Message.Equals("Invalid class", StringComparison.Ordinal):
                    Debug.WriteLine("WMI.HandleException: Invalid class");
                    break;
                case ArgumentException _ when ex.Message.Equals("Invalid namespace path", StringComparison.Ordinal):
                    Debug.WriteLine("WMI.HandleException: Invalid namespace path");
                    break;
                case ArgumentNullException _:
                    Debug.WriteLine("WMI.HandleException: Invalid namespace path");
                    break;
                case COMException _ when ex.Message.Equals("Quota violation", StringComparison.OrdinalIgnoreCase):
                    Debug.WriteLine("WMI.HandleException: Quota Violation");
                    break;
                case ManagementException _:
                    Debug.WriteLine("WMI.HandleException: ManagementException: Generic");
                    break;  
            }
        }

    }
}
